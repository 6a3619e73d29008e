using System;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace BrivaLio.Helper.IPC
{
    /// <summary>
    /// Messages over a named pipe: each is its UTF-8 length as 4 bytes, then the bytes, so one
    /// WriteString is one ReadString on the other side. A read or write that takes longer than
    /// readWriteTimeout milliseconds throws TimeoutException.
    /// </summary>
    public abstract class PipeBase : IDisposable
    {
        /// <summary>
        /// Set by the derived constructors. Every read and write uses token and readWriteTimeout.
        /// </summary>
        protected System.IO.Pipes.PipeStream stream;
        protected CancellationToken token;
        protected int readWriteTimeout;

        public string ReadString()
        {
            // The length prefix uses BitConverter in the machine byte order, so both ends must use
            // the same order.
            var length = BitConverter.ToInt32(Read(4), 0);
            // A zero length gives an empty string without reading the stream.
            return Encoding.UTF8.GetString(Read(length));
        }

        public void WriteString(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);
            var message = new byte[bytes.Length + 4];
            BitConverter.GetBytes(bytes.Length).CopyTo(message, 0);
            bytes.CopyTo(message, 4);
            // A canceled token makes Wait throw OperationCanceledException instead of returning
            // false.
            if (!stream.WriteAsync(message, 0, message.Length, token).Wait(readWriteTimeout, token))
            {
                throw new TimeoutException("pipe write timed out");
            }
            stream.Flush();
        }

        /// <summary>
        /// Loops because ReadAsync may return fewer bytes than asked. For example, asking 4 and
        /// getting 3 leads to one more read for the last byte.
        /// </summary>
        byte[] Read(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var task = stream.ReadAsync(buffer, read, count - read, token);
                if (!task.Wait(readWriteTimeout, token))
                {
                    throw new TimeoutException("pipe read timed out");
                }
                // Zero bytes means the other end closed the pipe.
                if (task.Result == 0)
                {
                    throw new System.IO.EndOfStreamException("pipe closed");
                }
                read += task.Result;
            }
            return buffer;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    /// <summary>
    /// One server end of the pipe name. Up to maxInstanceCount servers may share the name, so
    /// several clients can be served at once.
    /// </summary>
    public class PipeServer : PipeBase
    {
        private readonly int pingStart;

        /// <param name="pingStart">How long WaitForConnection waits for a client, in milliseconds.</param>
        public PipeServer(string pipeName, CancellationToken token, int pingStart = 2000, int readWriteTimeout = 1000,
            int maxInstanceCount = NamedPipeServerStream.MaxAllowedServerInstances)
        {
            this.token = token;
            this.pingStart = pingStart;
            this.readWriteTimeout = readWriteTimeout;
            stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, maxInstanceCount,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        public void WaitForConnection()
        {
            // Waits at most pingStart milliseconds. A canceled token throws
            // OperationCanceledException.
            if (!((NamedPipeServerStream)stream).WaitForConnectionAsync(token).Wait(pingStart, token))
            {
                throw new TimeoutException("no pipe client connected");
            }
        }
    }

    /// <summary>
    /// Connects in the constructor, which throws TimeoutException if no server answers within
    /// connectTimeout.
    /// </summary>
    public class PipeClient : PipeBase
    {
        public PipeClient(string pipeName, CancellationToken token, string server = ".", int connectTimeout = 1000,
            int readWriteTimeout = 1000)
        {
            this.token = token;
            this.readWriteTimeout = readWriteTimeout;
            var client = new NamedPipeClientStream(server, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            stream = client;
            try
            {
                client.Connect(connectTimeout);
            }
            catch (Exception)
            {
                // The stream is disposed before rethrowing because the caller never receives this
                // object.
                client.Dispose();
                throw;
            }
        }
    }
}
