/*
 * Plain data holders: an EventArgs that carries an Exception to handlers, and AppleCredentials
 * with name, email, user identifier, token and auth code strings.
 */
using Acr.UserDialogs;
using rallavio.Helpers;

namespace rallavio.Views.Components
{
    public class ExceptionEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
    };

    public class AppleCredentials
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string UserIdentifier { get; set; }
        public string Token { get; set; }
        public string AuthCode { get; set; }
    }
}
