using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Unix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRix.Tests
{
    /// <summary>
    /// The service as OnStart starts it, in a folder where a socat pseudo-terminal pair plays the
    /// hub (COM4 for the service, hub for the test), with one control client connected.
    /// </summary>
    public sealed class Service : IDisposable
    {
        class Host : global::ZalveRix.ZalveRix
        {
            public void Start() => OnStart(null);
        }

        // Where MONO_IOMAP=all puts the Logger's file.
        public static readonly string LogPath = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "/ZalveRix_Reader_Log.txt";
        static readonly Encoding latin1 = Encoding.GetEncoding(28591);

        readonly Process hubPair;
        readonly FileStream hub;
        public readonly Socket Control;

        public Service()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zalverix-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dir);
            hubPair = Process.Start(new ProcessStartInfo("socat", $"pty,link={dir}/COM4,raw,echo=0 pty,link={dir}/hub,raw,echo=0") { UseShellExecute = false });
            Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "/COM4") && File.Exists(dir + "/hub"), 5000), "socat made no pseudo-terminals");
            hub = new FileStream(dir + "/hub", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Environment.CurrentDirectory = dir;
            new Host().Start();
            Control = Connect("dashpipe");
            Assert.True(LogHas("To get time"), "the control client was not taken");
        }

        public static Socket Connect(string pipeName)
        {
            var client = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.Unspecified);
            client.Connect(new UnixEndPoint(Path.GetTempPath() + pipeName));
            return client;
        }

        /// <summary>The next message a client receives, or null when none comes within the wait.</summary>
        public static byte[] Receive(Socket client, int waitMs = 3000)
        {
            if (!client.Poll(waitMs * 1000, SelectMode.SelectRead)) return null;
            var buffer = new byte[2048];
            return buffer.Take(client.Receive(buffer)).ToArray();
        }

        /// <summary>"nbmj", the little-endian length, then the payload, as both pipes frame it.</summary>
        public static byte[] Frame(string payload)
        {
            byte[] bytes = latin1.GetBytes(payload);
            return Encoding.ASCII.GetBytes("nbmj").Concat(BitConverter.GetBytes(bytes.Length)).Concat(bytes).ToArray();
        }

        public static byte[] Bytes(string text) => latin1.GetBytes(text);

        public void HubWrites(string line)
        {
            byte[] bytes = latin1.GetBytes(line + "\r\r\r\r");
            hub.Write(bytes, 0, bytes.Length);
        }

        public string HubReads()
        {
            var buffer = new byte[1024];
            var read = hub.ReadAsync(buffer, 0, buffer.Length);
            Assert.True(read.Wait(3000), "nothing reached the hub");
            return latin1.GetString(buffer, 0, read.Result);
        }

        // Read past Mono's in-process share checks, which would make the Logger's next append fail.
        public static string Log()
        {
            using (var reader = new StreamReader(new UnixFileInfo(LogPath).OpenRead()))
                return reader.ReadToEnd();
        }

        public static bool LogHas(string text) => SpinWait.SpinUntil(() => Log().Contains(text), 3000);

        public static int Count(string line) => Regex.Matches(Log(), Regex.Escape(line)).Count;

        /// <summary>Runs the action and waits until the log holds one more of the line.</summary>
        public static void Logs(string line, Action action)
        {
            int before = Count(line);
            action();
            Assert.True(SpinWait.SpinUntil(() => Count(line) > before, 3000), "not logged: " + line);
        }

        public void Dispose()
        {
            Control.Close();
            hub.Close();
            if (!hubPair.HasExited) hubPair.Kill();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<Service>
    {
    }
}
