/*
 * Page whose constructor builds a ListView whose items are a fixed array of nine strings.
 */
using Microsoft.Maui.Controls;

namespace rallavio.Views
{
    public class EventsList : ZALRARELContentPage
    {
        public EventsList()
        {

            new ListView
            {
                ItemsSource = new[]
                {
                "mono", "monodroid", "monotouch", "monorail",
                "monodevelop", "monotone", "monopoly", "monomodal", "mononucleosis"
            },
            };
        }
    }
}
