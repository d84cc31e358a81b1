using Newtonsoft.Json;

namespace rallavio.Services;

/// <summary>
/// socket.io (Engine.IO 4) client for one namespace over the platform's IWebSocketClient, which
/// frames "40{ns}," and "42{ns},{id}[emit,data]". The server's "0{json}" handshake is kept, pings
/// ("2") are answered with "3", and an ack "43{ns},{id}[data]" goes to the callback given for that
/// id. Emits made before the namespace is open wait in a queue. IsOpen follows the namespace
/// connection; _event is set when it opens, so a waiting reconnect loop in OnClose ends.
/// </summary>
public class SocketIOClient : BindableBase, IDisposable
{
    protected IWebSocketClient _clientWebSocket;
    protected readonly ManualResetEvent _event = new ManualResetEvent(false);
    protected string _pathUrl;
    protected string _sioNamespace;
    protected SocketIOPing _handshake;

    readonly Dictionary<int, Action<string>> _callbacks = new Dictionary<int, Action<string>>();
    readonly Queue<Tuple<string, string, Action<string>>> _queue = new Queue<Tuple<string, string, Action<string>>>();
    bool _isOpen;

    public SocketIOClient(string pathUrl, string sioNamespace)
    {
        _pathUrl = pathUrl;
        _sioNamespace = sioNamespace;
        _clientWebSocket = DependencyService.Get<IWebSocketClient>(DependencyFetchTarget.NewInstance);
        _clientWebSocket.OnMessage = message => OnMessage(message);
        _clientWebSocket.OnClose = failure =>
        {
            SetOpen(false);
            OnClose(failure);
        };
        _clientWebSocket.ConnectAsync(_pathUrl, _sioNamespace);
    }

    public bool IsOpen => _isOpen;

    void SetOpen(bool open)
    {
        _isOpen = open;
        OnPropertyChanged(nameof(IsOpen));
    }

    protected virtual void OnOpen()
    {
        _event.Set();
        lock (_queue)
        {
            while (_queue.Count > 0)
            {
                var item = _queue.Dequeue();
                Send(item.Item1, item.Item2, item.Item3);
            }
        }
    }

    protected virtual void OnMessage(string message)
    {
        if (message == null)
            return;
        if (message.StartsWith("0{"))
        {
            _handshake = JsonConvert.DeserializeObject<SocketIOPing>(message.Substring(1));
        }
        else if (message == "2")
        {
            _clientWebSocket?.SendAsync("3");
        }
        else if (message.StartsWith("40"))
        {
            SetOpen(true);
            OnOpen();
        }
        else if (message.StartsWith("43"))
        {
            var start = message.IndexOf(',') + 1;
            var bracket = message.IndexOf('[', start);
            var id = int.Parse(message.Substring(start, bracket - start));
            Action<string> callback;
            lock (_callbacks)
            {
                if (_callbacks.TryGetValue(id, out callback))
                    _callbacks.Remove(id);
            }
            callback?.Invoke(RemoveDoubleJsonEncoding(message.Substring(bracket + 1, message.LastIndexOf(']') - bracket - 1)));
        }
    }

    protected virtual void OnClose(bool failure) { }

    /// <summary>
    /// Emits at once while the namespace is open, otherwise once it opens. The ack reply is passed
    /// to callback.
    /// </summary>
    protected void SendOrQueue(string emit, string data, Action<string> callback)
    {
        lock (_queue)
        {
            if (!IsOpen)
            {
                _queue.Enqueue(Tuple.Create(emit, data, callback));
                return;
            }
        }
        Send(emit, data, callback);
    }

    void Send(string emit, string data, Action<string> callback)
    {
        var frame = _clientWebSocket?.PrepareSendAsync(emit, data);
        if (frame == null)
            return;
        if (callback != null)
        {
            lock (_callbacks)
                _callbacks[frame.Item2] = callback;
        }
        _clientWebSocket.SendAsync(frame.Item1);
    }

    /// <summary>
    /// Undoes a JSON string around a payload: "success" gives success, and {\"a\":1}" (the opening
    /// quote already cut off) gives {"a":1}. Text that is not quoted is returned as it is.
    /// </summary>
    protected string RemoveDoubleJsonEncoding(string message)
    {
        var text = message.Trim();
        var quoted = false;
        if (text.StartsWith("\""))
        {
            text = text.Substring(1);
            quoted = true;
        }
        if (text.EndsWith("\"") && !text.EndsWith("\\\""))
        {
            text = text.Substring(0, text.Length - 1);
            quoted = true;
        }
        return quoted ? JsonConvert.DeserializeObject<string>("\"" + text + "\"") : text;
    }

    /// <summary>
    /// Closes the connection for good: the client is dropped first, so OnClose does not reconnect.
    /// </summary>
    public void Dispose()
    {
        var client = _clientWebSocket;
        _clientWebSocket = null;
        _event.Set();
        SetOpen(false);
        client?.CloseAsync();
    }
}
