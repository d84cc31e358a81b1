/*
 * An Entry whose constructor makes it fill horizontal space, use the text keyboard, show a blank
 * placeholder and optionally mask input.
 */
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace rallavio
{
    public class ErrorShowingEntry : Entry
    {
        public ErrorShowingEntry(bool isPassword)
        {
            this.HorizontalOptions = LayoutOptions.FillAndExpand;
            this.Keyboard = Keyboard.Text;
            this.IsPassword = isPassword;
            this.Placeholder = "";
        }
    }
}
