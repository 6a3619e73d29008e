// Stand-in for the WatsonWebsocket library, which the package registry does not serve: only the
// members that BrivaLio's WebSocketListener uses, built on System.Net.WebSockets.ClientWebSocket.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WatsonWebsocket
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }

    /// <summary>
    /// One websocket connection. Start connects and raises ServerConnected; each whole message
    /// raises MessageReceived; a close, an error or a lost connection raises ServerDisconnected.
    /// </summary>
    public class WatsonWsClient : IDisposable
    {
        private readonly Uri uri;
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private bool disposed;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event EventHandler ServerConnected;
        public event EventHandler ServerDisconnected;

        public WatsonWsClient(Uri uri)
        {
            this.uri = uri;
        }

        public void Start()
        {
            socket.ConnectAsync(uri, cts.Token).Wait();
            ServerConnected?.Invoke(this, EventArgs.Empty);
            Task.Run(ReceiveLoop);
        }

        public async Task<bool> SendAsync(string data)
        {
            await sendLock.WaitAsync();
            try
            {
                var bytes = Encoding.UTF8.GetBytes(data);
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token);
                return true;
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task ReceiveLoop()
        {
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cts.Token);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                return;
                            }
                            message.Write(buffer, 0, result.Count);
                        }
                        while (!result.EndOfMessage);
                        MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message.ToArray()));
                    }
                }
            }
            catch (Exception)
            {
                // a lost connection ends the loop like a close does
            }
            finally
            {
                if (!disposed)
                {
                    ServerDisconnected?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void Dispose()
        {
            disposed = true;
            cts.Cancel();
            socket.Dispose();
        }
    }
}
