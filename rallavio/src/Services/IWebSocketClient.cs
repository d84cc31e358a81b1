using System;

using System.Threading.Tasks;

namespace rallavio.Services
{
    /// <summary>
    /// Implements a websocket client.
    /// It is the consumer in the Pub/Sub model.
    /// </summary>
    public interface IWebSocketClient
    {
        /// <summary>IWebSocketClient ConnectAsync joins the websocket server
        /// </summary>
        /// <param name="url">url to the server</param>
        /// <param name="path">optionally specify path e.g. /end or /ios </param>
        /// <returns>A task of joining the websocket service</returns>
        Task ConnectAsync(string url, string path="/");

        /// <summary>IWebSocketClient CloseAsync Disconnects
        /// </summary>
        Task CloseAsync(bool failure=false);

        /// <summary>
        /// Each callback is a nullable property, so an unset handler is null and must be invoked
        /// null-checked.
        /// </summary>
        Action? OnOpen { get; set; }
        Action<bool>? OnClose { get; set; }
        Action<Exception>? OnError { get; set; }
        /// <summary>
        /// OnMessage may receive a null string.
        /// </summary>
        Action<string?>? OnMessage { get; set; }

        /// <summary>
        /// Unlike the string overload, this one takes an emit name and data and returns an int.
        /// </summary>
        Task<int> SendAsync(string emit, object data);

        /// <summary> 
        /// Returns the message and an Id in a tuple, so send is possible
        /// </summary>
        Tuple<string, int> PrepareSendAsync(string emit, object data);

        /// <summary>IWebSocketClient SendAsync
        /// Sends a message to the websocket.
        /// </summary>
        Task SendAsync(string message);

        /// <summary>
        /// IsOpen has no setter and reports the current connection state.
        /// </summary>
        bool IsOpen { get; }
    }
}
