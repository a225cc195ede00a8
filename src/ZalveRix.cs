/*
 * Windows service that watches device-change events through WMI, opens the hub's serial port when
 * it appears and relays what it reads. Each event, and one call from OnStart, re-queries
 * Win32_SerialPort and compares the listed hub ports with the bagues list to decide whether to
 * open or close the single shared SerialPort. When DashPipe is connected, that step also sends it
 * power notices. Lines read from the port go to DashPipe as text when they begin with an
 * eight-byte marker, and to DataPipes as bytes otherwise. Other serial ports are counted in two
 * more blocks, and their appearances are reported to the dash. messageMerger builds the
 * marker-prefixed frames used for all these notices.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Management;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ZalveRix
{
    public class ZalveRix : ServiceBase
    {
        /// <summary>
        /// One entry per hub port name seen so far. An entry with a null port stands for an extra
        /// hub that was not opened. The list's count is compared with the listed ports to tell an
        /// appearance from a removal.
        /// </summary>
        readonly List<bague> bagues;
        DataPipes dataPipes;
        DashPipe dashPipe;
        ManagementEventWatcher watcher;
        /// <summary>
        /// The only port object. It is closed, reconfigured and reopened for each hub that appears,
        /// and DataReceivedHandler reads from it.
        /// </summary>
        readonly SerialPort mySerialPort;
        /// <summary>
        /// Set after each successful open, so the next DataReceivedHandler call drains whatever is
        /// already buffered instead of reading one line.
        /// </summary>
        private bool portFirstReading = true;
        /// <summary>
        /// Count of serial ports other than the tracked hubs, from the previous event. Comparing it
        /// with the current count tells an appearance from a disappearance.
        /// </summary>
        private int hubUpgradeCount = 0;
        /// <summary>
        /// Same role as hubUpgradeCount, for the second counting block in watcher_EventArrived.
        /// </summary>
        private int neovaUpgradeCount = 0;
        private IContainer components;

        /// <summary>
        /// Values for the state byte of a frame built by messageMerger with control word 0x06.
        /// </summary>
        const byte POWER_ON = 0;
        const byte POWER_OFF = 1;
        const byte POWER_PAUSE = 2;
        /// <summary>
        /// Codes for the state byte of frames with control word 0xFF. Each of these frames is
        /// followed by one byte holding the COM port number.
        /// </summary>
        const byte UPGR_FIRM_HUB = 0;
        const byte UPGR_FIRM_RING = 1;
        const byte ERR_TWO_HUB = 10;


        public ZalveRix()
        {
            bagues = new List<bague>();
            mySerialPort = new SerialPort();
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal;
        }

        protected override void OnStart(string[] args)
        {
            // Logging is started first so that any failure below can be recorded.
            Logger.startLog();
            Logger.traceIn();
            try
            {
                dataPipes = new DataPipes();
            }
            catch (Exception e)
            {
                // The failure is logged as fatal but does not end OnStart. The watcher below is
                // still set up.
                Logger.writeToLog("Error during dataPipes allocation. Exception thrown with message : " + e.Message, LogCategory.general, LogLevel.fatal);
            }

            try
            {
                // The pipe receives the same serial port object that watcher_EventArrived opens
                // and closes.
                dashPipe = new DashPipe(mySerialPort);
            }
            catch (Exception e)
            {
                Logger.writeToLog("Error during dashPipe allocation. Exception thrown with message : " + e.Message, LogCategory.general, LogLevel.fatal);
            }

            watcher = new ManagementEventWatcher();
            // Win32_DeviceChangeEvent fires for any device arrival or removal, so the handler
            // re-queries serial ports each time to find what changed.
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
            watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
            watcher.Query = query;
            watcher.Start();
            Logger.writeToLog("USB device watcher begins to wait for Neova connection", LogCategory.general, LogLevel.trace);

            Logger.writeToLog("Also, Run enumeration right away for all serial ports", LogCategory.general, LogLevel.trace);
            // Picks up ports that were present before the service started. The handler never reads
            // its arguments, so nulls are accepted here.
            watcher_EventArrived(null, null);
        }

        protected override void OnStop()
        {
            watcher.Stop();
            mySerialPort.Close();
            Logger.writeToLog("ZalveRix Stopped", LogCategory.general, LogLevel.trace);
        }

        /// <summary>
        /// Runs on WMI event threads and once from OnStart. It handles the tracked hub first, then
        /// the two upgrade-mode counters, each from a fresh Win32_SerialPort query. Synchronized, so
        /// an event that comes during another call waits for it to end.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void watcher_EventArrived(object sender, EventArrivedEventArgs args)
        {
            Logger.traceIn();
            Logger.writeToLog("A USB event occurred", LogCategory.hub, LogLevel.debug);

            Logger.writeToLog("About to fetch Win32_SerialPort", LogCategory.hub, LogLevel.debug);
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                Logger.writeToLog("Fetched Win32_SerialPort", LogCategory.hub, LogLevel.debug);
                // DeviceID gives port names such as COM4. The Select is lazy over the materialised
                // list, so each Count() below re-runs it over the same snapshot.
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList().Select(p => p["DeviceID"].ToString());
                Logger.writeToLog("Number of entries: " + ports.Count(), LogCategory.hub, LogLevel.debug);

                //HACK : Neova sometimes connected to COM4 Hard-coded for the 1st demo
                // Only COM4 is taken as the hub, as listed, so that its removal is seen.
                ports = ports.Where(p => p == "COM4");
                // More listed hub ports than tracked entries means a hub appeared. Fewer means one
                // was removed. Equal counts mean the event concerned some other device.
                if (ports.Count() > bagues.Count())
                {
                    foreach (string p in ports)
                    {
                        Logger.writeToLog("Checking port " + p, LogCategory.hub, LogLevel.trace);
                        // check to avoid race condition
                        if (bagues.Exists(b => b.Name == p)) continue;

                        Logger.writeToLog("Neova appeared on port " + p, LogCategory.hub, LogLevel.trace);

                        // Only one hub is ever opened. A later one is tracked with a null port so
                        // the counts stay matched, and the dash is told that hub's port number.
                        if (bagues.Count() > 0)
                        {
                            bagues.Add(new bague { Name = p, port = null, portsConnected = false });
                            Logger.writeToLog("Another Neova already connected, we don't open this one", LogCategory.hub, LogLevel.warning);

                            if(dashPipe.isConnected())
                            {
                                //we don't write\send POWER_ON, there is already one Neova connected. So the number of connected
                                //Neova must stay equale to 1. But we notify dash of present Neova
                                string portNumber = Regex.Match(p, @"\d+").Value;
                                string messageToSend = "";
                                byte[] buffToSend = { byte.Parse(portNumber) };
                                messageMerger(ref messageToSend, 0xFFu, ERR_TWO_HUB, buffToSend);

                                dashPipe.dashPipeWriter(messageToSend);
                            }

                        }
                        else
                        {
                            Logger.writeToLog("Opening port " + p, LogCategory.hub, LogLevel.trace);
                            // PortName cannot be changed while a SerialPort is open, so the shared
                            // instance is closed before it is reconfigured.
                            mySerialPort.Close();
                            mySerialPort.PortName = p;
                            mySerialPort.BaudRate = 115200;
                            mySerialPort.Parity = Parity.None;
                            mySerialPort.StopBits = StopBits.One;
                            mySerialPort.DataBits = 8;
                            // Code page 28591 (ISO-8859-1) maps each byte 0 to 255 to the char of
                            // the same value. Strings read from the port therefore convert back to
                            // the exact bytes received.
                            mySerialPort.Encoding = Encoding.GetEncoding(28591);
                            mySerialPort.Handshake = Handshake.None;    //xon xoff desactivated
                            mySerialPort.RtsEnable = false;             //ready to send desactivated
                            mySerialPort.DtrEnable = true;             //Data Terminal Ready activated
                            // ReadLine in DataReceivedHandler returns only once four carriage
                            // returns arrive, and leaves them out of the result.
                            mySerialPort.NewLine = "\r\r\r\r";

                            // Removed first, as this one instance is opened again after each removal.
                            mySerialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                            mySerialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                            // Added before Open, so a failed open still leaves a tracked entry
                            // with portsConnected false and the counts stay in step.
                            bague b = new bague { Name = p, port = mySerialPort, portsConnected = false };
                            bagues.Add(b);

                            try
                            {
                                mySerialPort.Open();
                                b.portsConnected = true;
                                // Makes the next DataReceivedHandler call drain old buffered
                                // lines.
                                portFirstReading = true;
                                Logger.writeToLog("Port opened", LogCategory.hub, LogLevel.trace);
                            }
                            catch
                            {
                                // Retries up to ten more times, 100 ms apart: at most eleven opens
                                // within about one second. After the first failed retry, remaining
                                // is 10 and the log reads "1 times, 9 attempts remain".
                                uint remainingOpenAttempt = 10;
                                while(remainingOpenAttempt > 0)
                                {
                                    try
                                    {
                                        Thread.Sleep(100);
                                        mySerialPort.Open();
                                        b.portsConnected = true;
                                        portFirstReading = true;
                                        // Zero ends the loop after a successful open.
                                        remainingOpenAttempt = 0;
                                        Logger.writeToLog("Port opened", LogCategory.hub, LogLevel.trace);
                                    }
                                    catch
                                    {
                                        b.portsConnected = false;
                                        Logger.writeToLog($"Port doesn't respond {11-remainingOpenAttempt} times, {remainingOpenAttempt-1} attempts remain", LogCategory.hub, LogLevel.warning);
                                        remainingOpenAttempt--;
                                    }
                                }
                            }

                            // Sent only once the port is open. Nothing is queued. A dash that
                            // connects later does not get this notification from here.
                            if(b.portsConnected && dashPipe.isConnected())
                            {
                                string messageToSend = "";
                                // The frame is the marker, 0x06 as four bytes in machine byte
                                // order, then state 0: 13 bytes with no payload.
                                messageMerger(ref messageToSend, 0x06u, POWER_ON);
                                dashPipe.dashPipeWriter(messageToSend);
                            }

                        }
                    }
                }
                else if (ports.Count() < bagues.Count())
                {
                    // A copy is walked because an entry is removed inside the loop. The break
                    // means at most one entry is removed per event.
                    foreach (bague b in bagues.ToList())
                    {
                        if (ports.ToList().Exists(p => p == b.Name)) continue;
                        Logger.writeToLog("Neova unplugged", LogCategory.hub, LogLevel.trace);
                        // Entries with a null port are the unopened extra hubs. They are only
                        // dropped from the list, with no close and no notice.
                        if (b.port != null)
                        {
                            if (b.port.IsOpen)
                            {
                                try
                                {
                                    Logger.writeToLog("Closing port " + b.port, LogCategory.hub, LogLevel.trace);
                                    b.port.Close();
                                }
                                catch (Exception ex)
                                {
                                    Logger.writeToLog("Error closing port. Exception message : " + ex.Message, LogCategory.hub, LogLevel.error);
                                }
                            }
                        
                            // POWER_OFF is sent whenever the dash is connected, even if Close
                            // threw.
                            if(dashPipe.isConnected())
                            {
                                string messageToSend = "";
                                messageMerger(ref messageToSend, 0x06u, POWER_OFF);
                                dashPipe.dashPipeWriter(messageToSend);
                            }
                        }

                        bagues.Remove(b);
                        break;
                    }
                }
                else
                {
                    Logger.writeToLog("Not a Neova event", LogCategory.hub, LogLevel.debug);
                }
            }

            // Each of the next two blocks compares the count of serial ports that are not a tracked
            // hub with its own stored count. With two or more ports it only logs, but it still
            // stores the count, so a later drop to one is reported as a disappearance.
            Logger.writeToLog("About to fetch Win32_SerialPort Again", LogCategory.hub, LogLevel.debug);
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                // Names already in bagues are filtered out, so this counts every other serial port
                // on the machine.
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList().Select(p => p["DeviceID"].ToString()).Where(p => !bagues.Exists(b => b.Name == p));
                Logger.writeToLog("Number of entries: " + ports.Count(), LogCategory.hub, LogLevel.debug);

                if (ports.Count() >= 2)
                {
                    Logger.writeToLog("2 hub with upgrade firmware connected", LogCategory.hub, LogLevel.error);
                }
                else if (ports.Count() > hubUpgradeCount)
                {
                    Logger.writeToLog("Hub in upgrade firmware mode appeared on port : " + ports.First(), LogCategory.hub, LogLevel.trace);
                    if (dashPipe.isConnected())
                    {
                        // The digits of the first remaining port name become the single payload
                        // byte.
                        string portNumber = Regex.Match(ports.First(), @"\d+").Value;
                        string messageToSend = "";
                        byte[] buffToSend = { byte.Parse(portNumber) };
                        messageMerger(ref messageToSend, 0xFFu, UPGR_FIRM_HUB, buffToSend);

                        dashPipe.dashPipeWriter(messageToSend);
                    }

                }
                else if (ports.Count() < hubUpgradeCount)
                {
                    Logger.writeToLog("Hub in upgrade firmware disappeared", LogCategory.hub, LogLevel.trace);

                }

                hubUpgradeCount = ports.Count();
            }

            // Manage all the hubs with ring upgrade firmware
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort"))
            {
                // Same query and filter as the previous block, compared against its own counter
                // and reported with code UPGR_FIRM_RING.
                var ports = searcher.Get().Cast<ManagementBaseObject>().ToList().Select(p => p["DeviceID"].ToString()).Where(p => !bagues.Exists(b => b.Name == p));

                if (ports.Count() >= 2)
                {
                    Logger.writeToLog("2 hub with ring upgrade firmware connected", LogCategory.hub, LogLevel.error);
                }
                else if (ports.Count() > neovaUpgradeCount)
                {
                    Logger.writeToLog("Hub in ring firmware upgrade mode appeared on port : " + ports.First(), LogCategory.hub, LogLevel.trace);
                    if (dashPipe.isConnected())
                    {
                        string portNumber = Regex.Match(ports.First(), @"\d+").Value;
                        string messageToSend = "";
                        byte[] buffToSend = { byte.Parse(portNumber) };
                        messageMerger(ref messageToSend, 0xFFu, UPGR_FIRM_RING, buffToSend);

                        dashPipe.dashPipeWriter(messageToSend);
                    }
                }
                else if (ports.Count() < neovaUpgradeCount)
                {
                    Logger.writeToLog("Hub in ring firmware upgrade mode disappeared", LogCategory.hub, LogLevel.trace);
                }

                neovaUpgradeCount = ports.Count();
            }
        }

        /// <summary>
        /// Counts consecutive reads that left bytes in the buffer. Any read that empties the buffer
        /// resets it, and so does a flush.
        /// </summary>
        int NbTimesBuffNotEmpty = 0;

        /// <summary>
        /// Runs on a serial-port event thread for the shared port. It reads one line, or drains all
        /// buffered lines on the first call after an open, and forwards the last text it obtained.
        /// </summary>
        private void DataReceivedHandler(Object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;

            // watcher_EventArrived can close the port between the event and this call.
            if (!sp.IsOpen)
            {
                Logger.writeToLog("Data received but port closed before reading", LogCategory.hub, LogLevel.warning);
                return;
            }

            string s = null;
            if (portFirstReading)
            {
                // Each ReadLine overwrites s, so only the last complete line read here is
                // forwarded below. Earlier lines are discarded.
                while (sp.BytesToRead > 0)
                {
                    try
                    {
                        s = sp.ReadLine();
                    }
                    catch (Exception ex)
                    {
                        Logger.writeToLog("Error when first reading the port. Exception message : " + ex.Message, LogCategory.hub, LogLevel.error);
                        break;
                    }
                }
                // Cleared even when a read failed, so draining happens once per open.
                portFirstReading = false;
            }
            else
            {
                try
                {
                    s = sp.ReadLine();
                    
                    // Bytes left after a line mean more than one line arrived for this event.
                    if(sp.BytesToRead > 0)
                    {
                        NbTimesBuffNotEmpty++;
                        Logger.writeToLog("Serial port buffer not empty after reading " + NbTimesBuffNotEmpty.ToString() + " times", LogCategory.hub, LogLevel.debug);
                    }
                    else
                    {
                        NbTimesBuffNotEmpty = 0;
                    }

                    // Example: six reads in a row with leftover bytes bring the counter to 6. The
                    // sixth read then calls ReadExisting, whose text replaces s and is forwarded
                    // as one block.
                    if (NbTimesBuffNotEmpty > 5)
                    {
                        Logger.writeToLog("Serial port buffer not empty more than 5 times in a row. We flush it.", LogCategory.hub, LogLevel.warning);
                        try
                        {
                            s = sp.ReadExisting();
                        }
                        catch (Exception ex)
                        {
                            Logger.writeToLog("Error flushing serial port. Exception message : " + ex.Message, LogCategory.hub, LogLevel.error);
                        }
                        NbTimesBuffNotEmpty = 0;
                    }
                }
                catch (Exception ex)
                {
                    // A ReadLine that throws leaves s null, so nothing is forwarded for this
                    // event.
                    Logger.writeToLog("Error when reading serial port. Exception message : " + ex.Message, LogCategory.hub, LogLevel.warning);
                }


            }

            if (s != null)
            {
                // Same code page as the port, so buff holds the received bytes unchanged.
                byte[] buff = Encoding.GetEncoding(28591).GetBytes(s);
                // Text starting with the eight marker bytes is a frame for the dash and is sent as
                // a string; it is not sent anywhere while the dash is disconnected. Anything else,
                // including lines shorter than eight bytes, goes to DataPipes as raw bytes.
                if (buff.Length >= 8 && BitConverter.ToUInt64(buff, 0) == 0x656E696E6E61656Aul) // "jeannine" read as a little-endian UInt64
                {
                    if (dashPipe.isConnected())
                    {
                        Logger.writeToLog("Data from Hub to Dash dash received : " + s.Length.ToString() + " (bytes)", LogCategory.dashPipe, LogLevel.trace);
                        dashPipe.dashPipeWriter(s);
                    }

                }
                else
                {
                    dataPipes.dataPipesWriter(buff);
                }
            }
        }

        /// <summary>
        /// Builds a frame from the marker, ctrl as four bytes from BitConverter in machine byte
        /// order, the state byte, and the UTF-8 bytes of stringToSend. The result comes back
        /// through mergedMessage as a Latin-1 string, one char per byte. Example with ctrl 0x06 on
        /// a little-endian machine: 8 marker bytes, then 06 00 00 00, then the state byte, then the
        /// payload.
        /// </summary>
        void messageMerger(ref string mergedMessage, uint ctrl, byte hubPowerState, string stringToSend)
        {
            Logger.traceIn();
            byte[] marker = UTF8Encoding.UTF8.GetBytes("jeannine");
            byte[] ctrlBin = BitConverter.GetBytes(ctrl);
            byte[] hubPowerState_binArray = { hubPowerState };
            byte[] payloadBin = UTF8Encoding.UTF8.GetBytes(stringToSend);

            var mergeBin = new byte[marker.Length + ctrlBin.Length + hubPowerState_binArray.Length + payloadBin.Length];
            Array.Copy(marker, 0, mergeBin, 0, marker.Length);
            Array.Copy(ctrlBin, 0, mergeBin, marker.Length, ctrlBin.Length);
            Array.Copy(hubPowerState_binArray, 0, mergeBin, marker.Length + ctrlBin.Length, hubPowerState_binArray.Length);
            Array.Copy(payloadBin, 0, mergeBin, marker.Length + ctrlBin.Length + hubPowerState_binArray.Length, payloadBin.Length);

            mergedMessage = Encoding.GetEncoding(28591).GetString(mergeBin);    //upper ascii characters (>= 128). We avoid unicode, but there's no exception either, data is same characters are same as in mergeBin
        }

        /// <summary>
        /// Same layout as the string overload, but buffToSend is appended unchanged. Used for the
        /// 0xFF frames that carry one port-number byte.
        /// </summary>
        void messageMerger(ref string mergedMessage, uint ctrl, byte hubPowerState, byte[] buffToSend)
        {
            Logger.traceIn();
            byte[] marker = UTF8Encoding.UTF8.GetBytes("jeannine");
            byte[] ctrlBin = BitConverter.GetBytes(ctrl);
            byte[] hubPowerState_binArray = { hubPowerState };

            var mergeBin = new byte[marker.Length + ctrlBin.Length + hubPowerState_binArray.Length + buffToSend.Length];
            Array.Copy(marker, 0, mergeBin, 0, marker.Length);
            Array.Copy(ctrlBin, 0, mergeBin, marker.Length, ctrlBin.Length);
            Array.Copy(hubPowerState_binArray, 0, mergeBin, marker.Length + ctrlBin.Length, hubPowerState_binArray.Length);
            Array.Copy(buffToSend, 0, mergeBin, marker.Length + ctrlBin.Length + hubPowerState_binArray.Length, buffToSend.Length);

            mergedMessage = Encoding.GetEncoding(28591).GetString(mergeBin);    //upper ascii characters (>= 128). We avoid unicode, but there's no exception either, data is same characters are same as in mergeBin
        }

        /// <summary>
        /// Same layout with no payload, giving a 13-byte frame. Used for POWER_ON and POWER_OFF.
        /// </summary>
        void messageMerger(ref string mergedMessage, uint ctrl, byte hubPowerState)
        {
            Logger.traceIn();
            byte[] marker = UTF8Encoding.UTF8.GetBytes("jeannine");
            byte[] ctrlBin = BitConverter.GetBytes(ctrl);
            byte[] hubPowerState_binArray = { hubPowerState };

            var mergeBin = new byte[marker.Length + ctrlBin.Length + hubPowerState_binArray.Length];
            Array.Copy(marker, 0, mergeBin, 0, marker.Length);
            Array.Copy(ctrlBin, 0, mergeBin, marker.Length, ctrlBin.Length);
            Array.Copy(hubPowerState_binArray, 0, mergeBin, marker.Length + ctrlBin.Length, hubPowerState_binArray.Length);

            mergedMessage = Encoding.GetEncoding(28591).GetString(mergeBin);    //upper ascii characters (>= 128). We avoid unicode, but there's no exception either, data is same characters are same as in mergeBin
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private enum EventType
        {
            Inserted = 2,
            Removed = 3
        }
    }
}
