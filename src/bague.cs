/*
 * Plain holder pairing a name with a serial port and a settable flag.
 */
using System.IO.Ports;

namespace ZalveRix
{
    public class bague
    {
        public string Name { get; set; }
        public SerialPort port { get; set; }
        public bool portsConnected { get; set; }

        public bague()
        {

        }
    }
}
