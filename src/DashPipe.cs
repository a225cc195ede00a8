/*
 * Bridges a single named pipe client to a serial port. The server "dashpipe" accepts one client at
 * a time; each message read from it has its first 8 bytes skipped and the rest written to the
 * serial port, while dashPipeWriter sends strings back in frames made of a 4-byte marker, a 4-byte
 * length and the payload. The constructor starts the first asynchronous wait,
 * HandleDashPipeConnection starts a read once a client connects, and dashReceivedHandler handles
 * each finished read and starts the next, so reads chain one after another. When the client is
 * found disconnected, or a read can't be started or a write fails, the stream is disposed and a
 * fresh instance is created and waited on, replacing the dashPipe field.
 */
using System;
using System.IO.Pipes;
using System.IO.Ports;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalveRix
{
    class DashPipe
    {
        /// <summary>
        /// One access list reused for every instance this class creates: built-in users may read
        /// and write, the network configuration operators group is denied reading permissions, and
        /// the current process owner gets full control.
        /// </summary>
        readonly PipeSecurity ps;
        NamedPipeServerStream dashPipe;
        /// <summary>
        /// Marker bytes placed at the start of every outgoing frame, before the payload length.
        /// </summary>
        readonly byte[] buffHeader = { 0x6E, 0x62, 0x6D, 0x6A };
        /// <summary>
        /// Receive buffer that every chained read fills; it is reallocated on each new connection,
        /// and dashReceivedHandler reads the message from here.
        /// </summary>
        byte[] dashInBuff;
        /// <summary>
        /// Destination of incoming payloads; it may be null or closed, and dashReceivedHandler
        /// checks both before each write.
        /// </summary>
        readonly SerialPort mySerialPort;

        public DashPipe(SerialPort serialPort)
        {
            Logger.traceIn(this.ToString(), ".ctor");
            mySerialPort = serialPort;
            // Security sur l'accès des Pipes
            ps = new PipeSecurity();
            SecurityIdentifier usersid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            SecurityIdentifier networkConfigOperatorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, null);
            ps.AddAccessRule(new PipeAccessRule(usersid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(networkConfigOperatorsSid, PipeAccessRights.ReadPermissions, AccessControlType.Deny));
            ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));

            try
            {
                //Pipe dash
                dashPipe = new NamedPipeServerStream("dashpipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 1024, 1024, ps);
                // The stream is passed as state so the callback ends the wait on the instance that
                // started it, even if the field is later replaced.
                dashPipe.BeginWaitForConnection(HandleDashPipeConnection, dashPipe);

            }
            catch (Exception ex)
            {
                // Any failure to create the pipe or start the wait surfaces to the caller as
                // ArgumentException, keeping only the inner message.
                throw new ArgumentException(ex.Message);
            }

            Logger.writeToLog("DashPipe open and waiting for a connection", LogCategory.dashPipe, LogLevel.trace);
        }

        /// <summary>
        /// Completes the wait, then starts the first read into a fresh 1024-byte buffer, the same
        /// size as the pipe's input buffer.
        /// </summary>
        void HandleDashPipeConnection(IAsyncResult iar)
        {
            Logger.traceIn(null, "HandleDashPipeConnection");
            Logger.writeToLog("To get time", LogCategory.dashPipe, LogLevel.debug);
            ((NamedPipeServerStream)iar.AsyncState).EndWaitForConnection(iar);
            
            try
            {
                dashInBuff = new byte[1024];
                dashPipe.BeginRead(dashInBuff, 0, dashInBuff.Length, dashReceivedHandler, dashPipe);
            }
            catch (Exception ex)
            {
                Logger.writeToLog("Error when starting to read asynchronously DashPipe. Exception message : " + ex.Message, LogCategory.dashPipe, LogLevel.error);
            }
        }

        /// <summary>
        /// Runs as each read completes: either it sets up a new waiting instance for a lost client,
        /// or it forwards the message and starts another read, keeping the chain going.
        /// </summary>
        void dashReceivedHandler(IAsyncResult iar)
        {
            Logger.traceIn(null, "dashReceivedHandler");
            NamedPipeServerStream _dashPipe = (NamedPipeServerStream)iar.AsyncState;
            int _bytesRead = 0;
            
            // Test pour connexion perdue. Si perdue alors nouvelle attente de connexion pipe
            if (!_dashPipe.IsConnected)
            {
                dashPipe.Dispose();
                try
                {
                    dashPipe = new NamedPipeServerStream("dashpipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 1024, 1024, ps);
                    dashPipe.BeginWaitForConnection(HandleDashPipeConnection, dashPipe);
                }
                catch (Exception ex)
                {
                    Logger.writeToLog("Error during new dashPipe allocation. Exception message : " + ex.Message, LogCategory.dashPipe, LogLevel.fatal);
                }
            }
            else
            {
                try
                {
                    // If EndRead throws, _bytesRead stays 0, so nothing is forwarded but a new
                    // read is still started below.
                    _bytesRead = _dashPipe.EndRead(iar);
                }
                catch (Exception ex)
                {
                    Logger.writeToLog("Error reading message from dash. Exception message : " + ex.Message, LogCategory.dashPipe, LogLevel.error);
                }

                // The first 8 bytes are skipped, the same size as an outgoing frame's marker plus
                // length, and only what follows is written. For example, 12 bytes read sends bytes
                // 8 to 11, 4 bytes. Messages shorter than 8 bytes are dropped.
                if (_bytesRead >= 8)
                {
                    // On reçoit les données, on les traites
                    if (mySerialPort != null && mySerialPort.IsOpen)
                    {
                        try
                        {
                            mySerialPort.Write(dashInBuff, 8, _bytesRead - 8);
                        }
                        catch (Exception ex)
                        {
                            Logger.writeToLog("Error writing to serial port. Exception message : " + ex.Message, LogCategory.hub, LogLevel.error);
                        }
                    }
                    else
                    {
                        Logger.writeToLog("Message from Dash to Hub but serial port is closed", LogCategory.hub, LogLevel.warning);
                    }
                }
                try
                {
                    // Reuses the same buffer, so the next message overwrites the bytes just
                    // forwarded.
                    dashPipe.BeginRead(dashInBuff, 0, dashInBuff.Length, dashReceivedHandler, dashPipe);
                }
                catch (Exception ex)
                {
                    Logger.writeToLog("Error when re-starting to read asynchronously DashPipe. Exception message : " + ex.Message, LogCategory.dashPipe, LogLevel.error);
                    // When a read can't even start, the stream gets the same recovery as a lost
                    // connection: it is disposed and a new instance waits for a client.
                    dashPipe.Dispose();
                    try
                    {
                        dashPipe = new NamedPipeServerStream("dashpipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 1024, 1024, ps);
                        dashPipe.BeginWaitForConnection(HandleDashPipeConnection, dashPipe);
                    }
                    catch (Exception exep)
                    {
                        Logger.writeToLog("Error during new dashPipe allocation. Exception message : " + exep.Message, LogCategory.dashPipe, LogLevel.fatal);
                    }
                }
            }
        }

        /// <summary>
        /// Reflects only the current instance, so it stays false after a replacement until a new
        /// client connects.
        /// </summary>
        public bool isConnected() { return dashPipe.IsConnected; }

        /// <summary>
        /// Does nothing when no client is connected. The length is the encoded byte count as 4
        /// bytes from BitConverter, in machine byte order; for example "AB" encodes to 2 bytes,
        /// giving a frame of 4+4+2 = 10 bytes.
        /// </summary>
        public void dashPipeWriter(string dataToSend)
        {
            if (dashPipe.IsConnected)
            {
                //Traduction string vers tableau d'octet (avec conservation du codage des valeurs > 7F)
                byte[] payloadBuff = System.Text.Encoding.GetEncoding(28591).GetBytes(dataToSend);
                byte[] lengthBuff = BitConverter.GetBytes(payloadBuff.Length);

                //Ajout de l'entête
                byte[] dataBuff = new byte[buffHeader.Length + lengthBuff.Length + payloadBuff.Length];
                Array.Copy(buffHeader, 0, dataBuff, 0, buffHeader.Length);
                Array.Copy(lengthBuff, 0, dataBuff, buffHeader.Length, lengthBuff.Length);
                Array.Copy(payloadBuff, 0, dataBuff, buffHeader.Length + lengthBuff.Length, payloadBuff.Length);

                try
                {
                    // The write is synchronous, and any exception is treated as a lost client: the
                    // stream is replaced with a new waiting instance and this message is not
                    // resent.
                    dashPipe.Write(dataBuff, 0, dataBuff.Length);
                }
                catch
                {
                    Logger.writeToLog("Error writing to dash. Seems to be disconnected => closing DashPipe", LogCategory.dashPipe, LogLevel.trace);
                    dashPipe.Dispose();
                    try
                    {
                        dashPipe = new NamedPipeServerStream("dashpipe", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 1024, 1024, ps);
                        dashPipe.BeginWaitForConnection(HandleDashPipeConnection, dashPipe);
                    }
                    catch (Exception ex)
                    {
                        Logger.writeToLog("Error during new dashPipe allocation. Exception message : " + ex.Message, LogCategory.dashPipe, LogLevel.fatal);
                    }
                }

            }
        }
    }
}
