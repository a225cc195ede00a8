using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Mono.Unix;
using Xunit;

namespace ZalveRix.Tests
{
    [Collection("service")]
    public class PipeTests
    {
        readonly Service service;

        public PipeTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void ASecondDataClientMakesBothClientsReceiveTheGreeting()
        {
            byte[] greeting = Service.Frame("Nouvelle connexion\n");
            // The second comes at once, while the service may still be handling the first.
            using (var first = Service.Connect("mynamedpipe"))
            using (var second = Service.Connect("mynamedpipe"))
            {
                // The first client receives the greeting twice, once for its own connection and
                // again when the second connects. The second client receives it only once.
                Assert.Equal(greeting, Service.Receive(first));
                Assert.Equal(greeting, Service.Receive(first));
                Assert.Equal(greeting, Service.Receive(second));
            }
        }

        [Fact]
        public void AControlMessageReachesTheHubWithoutItsHeaderAndAShorterOneIsIgnored()
        {
            // Five bytes are shorter than the eight-byte header ("nbmj" plus a four-byte length),
            // so the service must drop this message.
            service.Control.Send(Service.Bytes("nbmj\x09"));
            service.Control.Send(Service.Frame("hello hub"));

            // HubReads returns whatever a single read brings, so an exact match shows that neither
            // the short message nor the header reached the hub.
            Assert.Equal("hello hub", service.HubReads());
        }
    }

    [Collection("service")]
    public class HubTests
    {
        readonly Service service;

        public HubTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public void AMarkedLineGoesToTheControlClientAndAPlainOneToTheDataClients()
        {
            using (var data = Service.Connect("mynamedpipe"))
            {
                // Takes the greeting off first, so the next receive sees the hub's line.
                Assert.NotNull(Service.Receive(data));

                // HubWrites appends four carriage returns, and the frame that arrives carries none
                // of them.
                service.HubWrites("jeannine\x01\xE9marked");
                Assert.Equal(Service.Frame("jeannine\x01\xE9marked"), Service.Receive(service.Control));

                service.HubWrites("plain");
                Assert.Equal(Service.Frame("plain"), Service.Receive(data));
                // The short wait shows that the plain line went only to the data client and not
                // also to the control client.
                Assert.Null(Service.Receive(service.Control, 300));
            }
        }
    }

    [Collection("service")]
    public class DeviceTests
    {
        const string device = "/dev/ttyACM57", other = "/dev/ttyACM58";
        readonly Service service;

        public DeviceTests(Service service)
        {
            this.service = service;
        }

        // Removes the devices and waits until the service has seen them go.
        static void Remove(params string[] devices)
        {
            Service.Logs("Hub in ring firmware upgrade mode disappeared", () => Array.ForEach(devices, File.Delete));
        }

        [Fact]
        public void AnUnpluggedHubGetsPowerOffAndEachReturnReopensItsPort()
        {
            var hubPort = new UnixSymbolicLinkInfo("COM4");
            string pty = hubPort.ContentsPath;
            // Taken before any unplugging, so the last assertion sees only read errors caused by
            // this test.
            int readErrors = Service.Count("Error when reading serial port");
            using (var data = Service.Connect("mynamedpipe"))
            {
                Assert.NotNull(Service.Receive(data));
                // Two rounds show that every return reopens the port, not only the first one.
                for (int round = 0; round < 2; round++)
                {
                    try
                    {
                        hubPort.Delete();
                        Assert.Equal(Service.Frame("jeannine\x06\0\0\0\x01"), Service.Receive(service.Control));
                        // Lets the service end that event before the hub returns.
                        Thread.Sleep(500);
                    }
                    finally
                    {
                        // The link is restored even when an assertion fails, so later tests on the
                        // shared fixture still find COM4.
                        hubPort.CreateSymbolicLinkTo(pty);
                    }
                    // The same frame as on removal, but ending in 0 instead of 1.
                    Assert.Equal(Service.Frame("jeannine\x06\0\0\0\x00"), Service.Receive(service.Control));

                    service.HubWrites("back " + round);
                    // A hub line reaching the data client proves the service reopened the port.
                    Assert.Equal(Service.Frame("back " + round), Service.Receive(data));
                }
            }
            // A handler subscribed twice would have been left waiting on the closed port.
            Assert.Equal(readErrors, Service.Count("Error when reading serial port"));
        }

        [Fact]
        public void AnAppearingDeviceSendsBothUpgradeFramesWithItsNumber()
        {
            try
            {
                File.WriteAllText(device, "");

                // The last byte, 0x39, is 57, the number at the end of /dev/ttyACM57. Two frames
                // follow, differing only in the byte before it, 0 and then 1.
                Assert.Equal(Service.Frame("jeannine\xFF\0\0\0\x00\x39"), Service.Receive(service.Control));
                Assert.Equal(Service.Frame("jeannine\xFF\0\0\0\x01\x39"), Service.Receive(service.Control));
            }
            finally
            {
                // Removing the device in finally keeps a failed assertion from leaving it in place
                // for the next test.
                Remove(device);
            }
        }

        [Fact]
        public void ASecondDeviceAtOnceSendsNothingAndLogsTheError()
        {
            try
            {
                File.WriteAllText(device, "");
                // Takes off the two upgrade frames for the first device before the second appears.
                Assert.NotNull(Service.Receive(service.Control));
                Assert.NotNull(Service.Receive(service.Control));

                Service.Logs("ERROR:     hubComm    : 2 hub with upgrade firmware connected", () => File.WriteAllText(other, ""));

                // Nothing may reach the control client while two upgrade devices are present.
                Assert.Null(Service.Receive(service.Control, 500));
            }
            finally
            {
                // Deleting both files at once makes one device change, so Remove waits for a
                // single new disappearance line.
                Remove(device, other);
            }
        }
    }
}
