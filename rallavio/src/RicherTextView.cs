/*
 * A Label subclass whose size request override simply defers to the base Label.
 */
using Xamarin.Forms;

namespace rallavio
{
    public class RicherTextView : Label
    {
        public RicherTextView()
        {
        }

        protected override Xamarin.Forms.SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint)
        {


            return base.OnSizeRequest(widthConstraint, heightConstraint);
        }
    }
}
