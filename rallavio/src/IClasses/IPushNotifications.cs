/*
 * Contract with paired Register and Unregister calls for push notifications.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace rallavio.IClasses
{
    public interface IPushNotifications
    {
        void Register();
        void Unregister();
    }
}
