/*
 * Serves several clients on the pipe name "mynamedpipe", up to 10 instances, and broadcasts framed
 * byte messages to the connected ones. While the list is below the limit, each accepted connection
 * writes a framed "Nouvelle connexion" notice to the listed pipes and then adds a new instance
 * waiting for the next client. dataPipesWriter frames a buffer once and writes it to each
 * connected pipe. Both paths dispose and remove a pipe whose write fails, and both change the
 * shared list and the connected count numOpenPipe only while holding the lock on the list, since
 * connection callbacks and writers can run on different threads.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ZalveRix
{
    public class DataPipes
    {
        /// <summary>
        /// Same access list as the single dash pipe: users read and write, network configuration
        /// operators are denied reading permissions, and the owner has full control.
        /// </summary>
        readonly PipeSecurity ps;
        /// <summary>
        /// Every created instance, connected or waiting; its Count is what is compared against
        /// numMaxPipe.
        /// </summary>
        readonly List<NamedPipeServerStream> pipes;
        /// <summary>
        /// Number of accepted clients. It rises on each connection and falls when a failed write
        /// drops a pipe; dataPipesWriter sends nothing while it is 0.
        /// </summary>
        int numOpenPipe;
        /// <summary>
        /// Passed to each instance as the maximum number of server instances for the name, and also
        /// used as the cap on the list.
        /// </summary>
        readonly int numMaxPipe = 10;
        /// <summary>
        /// Marker written at the start of every frame, before the 4-byte length.
        /// </summary>
        readonly byte[] buffHeader = { 0x6E, 0x62, 0x6D, 0x6A };

        public DataPipes()
        {
            Logger.traceIn(this.ToString(), ".ctor");
            // Security sur l'accès des Pipes
            ps = new PipeSecurity();
            SecurityIdentifier usersid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            SecurityIdentifier networkConfigOperatorsSid = new SecurityIdentifier(WellKnownSidType.BuiltinNetworkConfigurationOperatorsSid, null);
            ps.AddAccessRule(new PipeAccessRule(usersid, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(networkConfigOperatorsSid, PipeAccessRights.ReadPermissions, AccessControlType.Deny));
            ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().Owner, PipeAccessRights.FullControl, AccessControlType.Allow));

            pipes = new List<NamedPipeServerStream>();
            try
            {
                // The lock is taken here too because the registered callback may fire at once; it
                // can't reach the list until Add has finished.
                lock (pipes)
                {
                    // Attente d'une première connection
                    NamedPipeServerStream dataPipe = new NamedPipeServerStream("mynamedpipe", PipeDirection.InOut, numMaxPipe, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 128, 128, ps);
                    dataPipe.BeginWaitForConnection(HandleDataPipeConnection, dataPipe);
                    pipes.Add(dataPipe);
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException(ex.Message);
            }

            Logger.writeToLog("First DataPipe open and waiting for a connection", LogCategory.dataPipe, LogLevel.trace);
        }

        /// <summary>
        /// Completes the wait on the instance passed as state, then builds the notice frame before
        /// locking, so the lock covers only the writes and list changes.
        /// </summary>
        void HandleDataPipeConnection(IAsyncResult iar)
        {
            Logger.traceIn(null, "HandleDataPipeConnection");
            Logger.writeToLog("New client connection", LogCategory.dataPipe, LogLevel.trace);
            ((NamedPipeServerStream)iar.AsyncState).EndWaitForConnection(iar);

            // Préparation message
            byte[] payloadBuff = System.Text.Encoding.UTF8.GetBytes("Nouvelle connexion\n");


            byte[] lengthBuff = BitConverter.GetBytes(payloadBuff.Length);

            //Ajout de l'entête
            byte[] dataBuff = new byte[buffHeader.Length + lengthBuff.Length + payloadBuff.Length];
            Array.Copy(buffHeader, 0, dataBuff, 0, buffHeader.Length);
            Array.Copy(lengthBuff, 0, dataBuff, buffHeader.Length, lengthBuff.Length);
            Array.Copy(payloadBuff, 0, dataBuff, buffHeader.Length + lengthBuff.Length, payloadBuff.Length);

            // Held while the list and the count change or are walked, as another connection or the
            // writer method may run at the same time on another thread.
            lock (pipes)
            {
                numOpenPipe++;

                // Worked case with the limit of 10: the constructor lists 1 waiting pipe, and each
                // connection while Count < 10 adds another. The 9th connection brings Count to 10,
                // so the 10th finds the list full and neither sends the notice nor adds a waiting
                // pipe.
                if (pipes.Count() < numMaxPipe)
                {
                    // Envoi "Nouvelle connexion" aux clients désormais actifs
                    foreach (NamedPipeServerStream _dataPipe in pipes.ToList())
                    {
                        try
                        {
                            _dataPipe.Write(dataBuff, 0, dataBuff.Length);
                        }
                        catch
                        {
                            Logger.writeToLog("A client seems to be disconnected. Pipe closed", LogCategory.dataPipe, LogLevel.trace);
                            _dataPipe.Dispose();
                            pipes.Remove(_dataPipe);
                            numOpenPipe--;
                        }
                    }

                    try
                    {
                        // On crée la dataPipe suivante
                        NamedPipeServerStream newDataPipe = new NamedPipeServerStream("mynamedpipe", PipeDirection.InOut, numMaxPipe, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 128, 128, ps);
                        // Registered before the Add; its callback can't touch the list until this
                        // lock is released.
                        newDataPipe.BeginWaitForConnection(HandleDataPipeConnection, newDataPipe);
                        pipes.Add(newDataPipe);
                        // The log counts numOpenPipe connected pipes plus the one just created.
                        Logger.writeToLog((numOpenPipe + 1).ToString() + " dataPipes opened : " + (numOpenPipe).ToString() + " connected and 1 is waiting for a connection", LogCategory.dataPipe, LogLevel.trace);
                    }
                    catch (Exception ex)
                    {
                        Logger.writeToLog("Error during new dataPipe allocation. Exception message : " + ex.Message, LogCategory.dataPipe, LogLevel.error);
                    }
                }
                else
                {
                    Logger.writeToLog("Maximum number of clients reached", LogCategory.dataPipe, LogLevel.warning);
                }
            }
        }

        /// <summary>
        /// Frames buff once as marker, 4-byte length from BitConverter, then the bytes; for
        /// example, 5 bytes give a 13-byte frame. Pipes not yet connected, such as the waiting one,
        /// are skipped.
        /// </summary>
        public void dataPipesWriter(byte[] buff)
        {
            lock (pipes)
            {
                if (numOpenPipe > 0)
                {
                    try
                    {
                        byte[] lengthBuff = BitConverter.GetBytes(buff.Length);

                        //Ajout de l'entête
                        byte[] dataBuff = new byte[buffHeader.Length + lengthBuff.Length + buff.Length];
                        Array.Copy(buffHeader, 0, dataBuff, 0, buffHeader.Length);
                        Array.Copy(lengthBuff, 0, dataBuff, buffHeader.Length, lengthBuff.Length);
                        Array.Copy(buff, 0, dataBuff, buffHeader.Length + lengthBuff.Length, buff.Length);
                        foreach (NamedPipeServerStream _dataPipe in pipes.ToList())
                        {
                            if (_dataPipe.IsConnected)
                            {
                                try
                                {
                                    _dataPipe.Write(dataBuff, 0, dataBuff.Length);
                                }
                                catch
                                {
                                    Logger.writeToLog("A client seems to be disconnected. Pipe closed", LogCategory.dataPipe, LogLevel.trace);
                                    _dataPipe.Dispose();
                                    pipes.Remove(_dataPipe);
                                    // At numOpenPipe == numMaxPipe, every instance was connected
                                    // and none is waiting, so a replacement waiting instance is
                                    // created to accept a new client.
                                    if (numOpenPipe == numMaxPipe)
                                    {
                                        try
                                        {
                                            NamedPipeServerStream newDataPipe = new NamedPipeServerStream("mynamedpipe", PipeDirection.InOut, numMaxPipe, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 128, 128, ps);
                                            newDataPipe.BeginWaitForConnection(HandleDataPipeConnection, newDataPipe);
                                            pipes.Add(newDataPipe);
                                            Logger.writeToLog(numOpenPipe.ToString() + " dataPipes opened. " + (numOpenPipe - 1).ToString() + " connected and 1 is waiting for a connection", LogCategory.dataPipe, LogLevel.trace);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.writeToLog("Error during new dataPipe allocation. Exception message : " + ex.Message, LogCategory.dataPipe, LogLevel.error);
                                        }
                                    }
                                    // Decremented after the check, so the comparison above sees
                                    // the count from before this client is dropped.
                                    numOpenPipe--;
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Catches failures outside the per-pipe writes, such as a null buff
                        // failing at buff.Length.
                        Logger.writeToLog("Should not be there. Exception message : " + ex.Message, LogCategory.dataPipe, LogLevel.warning);
                    }
                }
            }

        }
    }
}
