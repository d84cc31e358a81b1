/*
 * Wraps a ClientWebSocket and frames text in the Socket.IO packet format. Connecting opens the
 * socket, joins a namespace when path is not "/", raises OnOpen and starts a background read loop.
 * The loop assembles each message for OnMessage; when the loop ends, it clears the shared socket
 * field, disposes the socket and raises OnClose with a failure flag. Outgoing events carry an
 * incrementing ack id shared by PrepareSendAsync and SendAsync.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android;
using Android.Widget;
using rallavio.Services;
using Newtonsoft.Json;

namespace EvneZa.Droid
{
    public class WebSocketClientService : IWebSocketClient
    {
        /// <summary>
        /// The current socket. It is replaced on each connect and set to null by the read loop or
        /// by IsOpen when they end.
        /// </summary>
        private ClientWebSocket _clientSocket;

        /// <summary>
        /// The next ack id. It starts at 1 and grows by one for every event packet built.
        /// </summary>
        private int sendId = 1;

        /// <summary>
        /// The namespace from the last ConnectAsync, written into every event packet.
        /// </summary>
        private string path;

        public bool IsOpen
        {
            get
            {
                bool result = false;
                try
                {
                    result = _clientSocket?.State == WebSocketState.Open;
                }
                catch (Exception err)
                {
                    // Any failure reading the state is reported, and the socket is forgotten so
                    // the next connect builds a new one.
                    OnError?.Invoke(err);
                    Console.WriteLine("IsOpen Exception: {0}", err);
                    _clientSocket = null;
                }

                return result;
            }
        }
        public Action OnOpen { get; set; }
        public Action<bool> OnClose { get ; set ; }
        public Action<Exception> OnError { get; set; }
        public Action<string> OnMessage { get; set; }

        public async Task ConnectAsync(string url, string path = "/")
        {
            this.path = path;

            try
            {

                // The old socket is aborted and disposed first. Its read loop compares its socket
                // with the field before clearing it, so the replacement is not cleared.
                if (_clientSocket != null)
                {
                    _clientSocket?.Abort();
                    _clientSocket?.Dispose();
                    _clientSocket = null;
                }


                if (_clientSocket == null)
                {
                    _clientSocket = new ClientWebSocket();
                }



                // Connect to the remote WebSocket
                await _clientSocket.ConnectAsync(new Uri(url), CancellationToken.None);

                if (path != "/")
                {
                    // This is the namespace connect packet; for example, path "/chat" sends
                    // 40/chat,.
                    await _clientSocket?.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes($"40{path},")), WebSocketMessageType.Text, true, CancellationToken.None);
                }

                OnOpen?.Invoke();

                // Get messages
                RunReadWebSocket(_clientSocket);
            }
            catch (Exception err)
            {
                // Connect errors are reported through OnError and the console, not rethrown, so
                // the returned task still completes normally.
                OnError?.Invoke(err);
                Console.WriteLine("Exception: {0}", err);
            }
        }

        public Task CloseAsync(bool failure = false)
        {
            try
            {
                // A null socket gives a null state, so this check does not catch it; the call
                // below then falls back to a completed Task.
                if (_clientSocket?.State == WebSocketState.Closed)
                {
                    return Task.CompletedTask;
                }

                // With failure set, the close uses InternalServerError and the socket is then
                // aborted without waiting for the close handshake. With no socket, a completed
                // task is returned.
                Task result = _clientSocket?.CloseAsync(failure ? WebSocketCloseStatus.InternalServerError : WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None) ?? Task.CompletedTask;

                if (failure)
                {
                    _clientSocket?.Abort();
                }

                return result;
            }
            catch (Exception err)
            {
                Console.WriteLine("Exception CloseAsync: {0}", err);
                // Errors are logged, and the caller gets a completed task instead of an exception.
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Builds the same packet as SendAsync and uses up an ack id, but sends nothing. It returns
        /// the text and its id, or null for a blank emit or blank data.
        /// </summary>
        public Tuple<string, int> PrepareSendAsync(string emit, object data)
        {
            if (string.IsNullOrWhiteSpace(emit) ||
                string.IsNullOrWhiteSpace(data?.ToString()))
            {
                return null;
            }

            // Non-string data is serialized to JSON, while a string is inserted as-is. For
            // example, path "/", sendId 5, emit "join" and data new { a = 1 } give
            // 42/,5["join",{"a":1}].
            string json = $"42{path},{sendId}[\"{emit}\",{((data.GetType() != typeof(string))
                            ? JsonConvert.SerializeObject(data)
                            : data)}]";

            sendId++;

            // sendId - 1 is the id that was just written into the packet.
            return Tuple.Create(json, sendId - 1);
        }

        // Send using Ack
        public async Task<int> SendAsync(string emit, object data)
        {
            if (string.IsNullOrWhiteSpace(emit) ||
                string.IsNullOrWhiteSpace(data?.ToString()))
            {
                // 0 means nothing was built, since real ack ids start at 1.
                return 0;
            }

            string json = $"42{path},{sendId}[\"{emit}\",{((data.GetType() != typeof(string))
                            ? JsonConvert.SerializeObject(data)
                            : data)}]";

            sendId++;
            // With no socket, the id is still used up and returned even though nothing is sent.
            await (_clientSocket?.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(json)), WebSocketMessageType.Text, true, CancellationToken.None) ?? Task.CompletedTask);

            return sendId - 1;
        }

        public Task SendAsync(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                // Blank messages are dropped with an already completed task.
                return Task.Delay(0) ;
            }


            return  _clientSocket?.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None) ?? Task.CompletedTask;
        }

        private void RunReadWebSocket(ClientWebSocket socket)
        {
            Task.Run(async () =>
            {
                bool failure = false;
                // A 4096-byte receive buffer; a longer message arrives over several reads and is
                // joined by the inner loop.
                byte[] buffer = new byte[4096];

                try
                {
                    while (socket?.State == WebSocketState.Open)
                    {
                        // The buffer is cleared before each read; only result.Count bytes are
                        // decoded, and any NUL characters are stripped before OnMessage.
                        Array.Clear(buffer, 0, 4096);
                        WebSocketReceiveResult result = await socket?.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // Any close status other than NormalClosure is passed to OnClose as a
                            // failure.
                            failure = result.CloseStatus != WebSocketCloseStatus.NormalClosure;
                            await socket?.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                            break;
                        }
                        else
                        {
                            // handel messages
                            Decoder decoder = Encoding.UTF8.GetDecoder();
                            // One Decoder per message keeps a UTF-8 sequence that is split across
                            // reads intact. chars is sized for the most characters one 4096-byte
                            // read can produce.
                            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(4096)];
                            // The decoder flushes only when EndOfMessage is set, so a partial
                            // character waits for the next fragment.
                            string msg = new string(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));

                            while (!result.EndOfMessage)
                            {
                                Array.Clear(buffer, 0, 4096);
                                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                                msg += new string(chars, 0, decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage));
                            }

                            OnMessage?.Invoke(msg?.Replace("\0", string.Empty));
                        }
                    }
                }
                catch (Exception err)
                {
                    failure = true;

                    OnError?.Invoke(err);
                    Console.WriteLine("Exception: {0}", err);
                }
                finally
                {
                    // The field is cleared only if it still refers to this loop's socket, so a
                    // newer connection is left alone.
                    if (socket == _clientSocket)
                    {
                        _clientSocket = null;
                    }

                    socket?.Dispose();
                    Console.WriteLine("WebSocket closed.");
                    // Raised however the loop ends: a close frame, an exception, or the socket
                    // leaving the Open state.
                    OnClose?.Invoke(failure);
                }
            });
        }
    }
}
