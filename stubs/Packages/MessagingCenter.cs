// Stand-in for MAUI 8's MessagingCenter, which MAUI 10 made internal. Same name and namespace:
// the compiler binds the accessible (this) one. Subscribers are held until they unsubscribe.
namespace Microsoft.Maui.Controls;

public static class MessagingCenter
{
    record Subscription(object Subscriber, string Message, Type Sender, Type Args, object Source, Action<object, object> Callback);

    static readonly List<Subscription> subscriptions = new();

    public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class =>
        Deliver(typeof(TSender), typeof(TArgs), sender, message, args);

    public static void Send<TSender>(TSender sender, string message) where TSender : class =>
        Deliver(typeof(TSender), null, sender, message, null);

    public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class =>
        Add(new Subscription(subscriber, message, typeof(TSender), typeof(TArgs), source, (s, a) => callback((TSender)s, (TArgs)a)));

    public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class =>
        Add(new Subscription(subscriber, message, typeof(TSender), null, source, (s, a) => callback((TSender)s)));

    public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class =>
        Remove(subscriber, message, typeof(TSender), typeof(TArgs));

    public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class =>
        Remove(subscriber, message, typeof(TSender), null);

    /// <summary>
    /// Only the subscriber is checked here; a null callback, which MAUI rejects, is accepted and
    /// fails only when a matching message is sent.
    /// </summary>
    static void Add(Subscription subscription)
    {
        ArgumentNullException.ThrowIfNull(subscription.Subscriber);
        lock (subscriptions) subscriptions.Add(subscription);
    }

    static void Remove(object subscriber, string message, Type sender, Type args)
    {
        lock (subscriptions)
            subscriptions.RemoveAll(s => s.Subscriber == subscriber && s.Message == message && s.Sender == sender && s.Args == args);
    }

    static void Deliver(Type sender, Type args, object source, string message, object value)
    {
        List<Subscription> matching;
        lock (subscriptions)
            matching = subscriptions.Where(s => s.Message == message && s.Sender == sender && s.Args == args
                && (s.Source == null || s.Source == source)).ToList();
        foreach (var s in matching)
        {
            lock (subscriptions)
                if (!subscriptions.Contains(s)) continue;   // unsubscribed by an earlier callback
            s.Callback(source, value);
        }
    }
}
