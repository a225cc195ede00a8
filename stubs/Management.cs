// Stand-in for the parts of System.Management (WMI) that ZalveRix.cs calls, built only off
// Windows: Mono has no WMI. Win32_SerialPort answers with the COM ports of the working folder
// and this machine's USB serial devices (/dev/ttyUSB*, /dev/ttyACM*), and
// Win32_DeviceChangeEvent fires when that set changes.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public class WqlEventQuery
    {
        internal readonly string ClassName;

        public WqlEventQuery(string queryOrEventClassName)
        {
            ClassName = ManagementObjectSearcher.ClassOf(queryOrEventClassName);
        }
    }

    public class ManagementBaseObject
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName] => properties[propertyName];
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string className;

        public ManagementObjectSearcher(string queryString)
        {
            className = ClassOf(queryString);
        }

        public IEnumerable<ManagementBaseObject> Get()
        {
            if (className != "Win32_SerialPort")
                throw new NotSupportedException("No stand-in for WMI class " + className);
            return SerialDevices().Select(d => new ManagementBaseObject(new Dictionary<string, object> { { "DeviceID", d } })).ToList();
        }

        public void Dispose()
        {
        }

        internal static string ClassOf(string query)
        {
            Match m = Regex.Match(query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : query;
        }

        // The COM ports of the working folder (a port named as on Windows, such as the hub's
        // COM4 that stubs/start makes there) come first, then the USB serial devices. Fixed
        // ports (/dev/ttyS*) are left out: every machine has them.
        internal static List<string> SerialDevices()
        {
            return Directory.GetFiles(".", "COM*").Select(Path.GetFileName).OrderBy(d => d)
                .Concat(Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*")).OrderBy(d => d)).ToList();
        }
    }

    public class ManagementEventWatcher
    {
        volatile bool stopped;

        public WqlEventQuery Query { get; set; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            if (Query?.ClassName != "Win32_DeviceChangeEvent")
                throw new NotSupportedException("No stand-in for WMI event " + Query?.ClassName);
            var thread = new Thread(Poll) { IsBackground = true, Name = "ManagementEventWatcher" };
            thread.Start(ManagementObjectSearcher.SerialDevices());
        }

        public void Stop()
        {
            stopped = true;
        }

        // Compares the device set every 200 ms until Stop; nothing may escape this thread.
        void Poll(object first)
        {
            var seen = (List<string>)first;
            while (!stopped)
            {
                try
                {
                    Thread.Sleep(200);
                    List<string> now = ManagementObjectSearcher.SerialDevices();
                    if (now.SequenceEqual(seen)) continue;
                    seen = now;
                    EventArrived?.Invoke(this, new EventArrivedEventArgs());
                }
                catch
                {
                }
            }
        }
    }
}
