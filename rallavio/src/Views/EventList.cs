/*
 * Declares an empty class whose constructor takes a session user and does nothing.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Views
{
    public class EventList
    {
        public EventList(SessionUser user)
        {
        }
    }
}
