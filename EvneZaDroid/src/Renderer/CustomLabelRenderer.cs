/*
 * Copies underline and end-truncation settings from a custom label to the native TextView once,
 * when the element attaches and the control exists.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Text;
using Android.Widget;
using rallavio.Util;

namespace EvneZa.Droid.Renderer
{
    public class CustomLabelRenderer : LabelRenderer
    {
        public CustomLabelRenderer(Context context) : base(context)
        {
        }
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);

            // An as-style result is not used here; a null Element casts to null, and UpdateUi
            // skips it.
            var view = (CustomLabel)Element;

            var textview = Control;

            if (Control != null)
            {
                UpdateUi(view, textview);
            }
        }

        private void UpdateUi(CustomLabel view, TextView control)
        {
            if (view != null)
            {
                if (view.IsUnderline)
                {
                    // The OR keeps any paint flags already set and adds underline.
                    control.PaintFlags = control.PaintFlags | PaintFlags.UnderlineText;
                }

                if (view.IsTruncate)
                {
                    control.Ellipsize = TextUtils.TruncateAt.End;
                    // Text longer than TruncateLines lines is cut off with an ellipsis at its end.
                    control.SetMaxLines(view.TruncateLines);
                }
            }
        }

    }
}
