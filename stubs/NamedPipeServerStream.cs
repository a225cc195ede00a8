// Stand-in for System.IO.Pipes.NamedPipeServerStream, built only off Windows: Mono refuses
// message mode there. A pipe is a SOCK_SEQPACKET Unix socket, which keeps message boundaries,
// bound at Path.GetTempPath() + the pipe's name. All instances of one name share its listening
// socket, and each instance serves one client.
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Mono.Unix;

namespace System.IO.Pipes
{
    public sealed class NamedPipeServerStream : IDisposable
    {
        static readonly Dictionary<string, Socket> listeners = new Dictionary<string, Socket>();
        static readonly Dictionary<string, int> instances = new Dictionary<string, int>();

        readonly string path;
        readonly Socket listener;
        Socket client;
        volatile bool connected;
        bool disposed;

        /// <summary>
        /// Direction, transmission mode, options, buffer sizes and pipeSecurity are ignored here.
        /// maxNumberOfServerInstances only sets the listen backlog, so going over it raises no
        /// IOException, unlike .NET.
        /// </summary>
        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            path = Path.GetTempPath() + pipeName;
            lock (listeners)
            {
                if (!listeners.TryGetValue(path, out listener))
                {
                    File.Delete(path);
                    listener = new Socket(AddressFamily.Unix, SocketType.Seqpacket, ProtocolType.Unspecified);
                    listener.Bind(new UnixEndPoint(path));
                    listener.Listen(maxNumberOfServerInstances);
                    listeners[path] = listener;
                    instances[path] = 0;
                }
                instances[path]++;
            }
        }

        public bool IsConnected => connected;

        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            return Run(s =>
            {
                client = listener.Accept();
                connected = true;
                return 0;
            }, callback, state);
        }

        public void EndWaitForConnection(IAsyncResult asyncResult)
        {
            ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            Socket reading = client ?? throw new InvalidOperationException("Pipe hasn't been connected yet.");
            return Run(s =>
            {
                try
                {
                    int read = reading.Receive(buffer, offset, count, SocketFlags.None);
                    // A departed client reads as 0 bytes; it is no longer connected.
                    if (read == 0) connected = false;
                    return read;
                }
                catch
                {
                    connected = false;
                    throw;
                }
            }, callback, state);
        }

        public int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!connected) throw new InvalidOperationException("Pipe is not connected.");
            try
            {
                client.Send(buffer, offset, count, SocketFlags.None);
            }
            catch
            {
                connected = false;
                throw;
            }
        }

        public void Dispose()
        {
            lock (listeners)
            {
                if (disposed) return;
                disposed = true;
                connected = false;
                client?.Close();
                if (--instances[path] == 0)
                {
                    listener.Close();
                    listeners.Remove(path);
                    File.Delete(path);
                }
            }
        }

        // The work runs on its own thread; the callback gets the task, whose AsyncState is state.
        static Task<int> Run(Func<object, int> work, AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(work, state, TaskCreationOptions.LongRunning);
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }
    }
}
