/*
 * Rounds the corners of a frame's Android background by converting the Forms frame's CornerRadius
 * to pixels and writing it into the background GradientDrawable. It runs once the element and
 * native control exist, and again whenever CornerRadius or the frame geometry changes. If the
 * background is not a GradientDrawable, nothing is changed.
 */
using System.ComponentModel;
using Android.Content;


using Android.Graphics.Drawables;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Platform.Android.AppCompat;

namespace EvneZa.Droid.Renderer
{
    public class CustomFrameRenderer : Xamarin.Forms.Platform.Android.AppCompat.FrameRenderer
    {
        public CustomFrameRenderer(Context context) : base(context)
        { }

        protected override void OnElementChanged(ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);

            // Control can be null before the native view exists, and UpdateCornerRadius
            // dereferences it.
            if (e.NewElement != null && Control != null) 
            {
                UpdateCornerRadius();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == "CornerRadius" || e.PropertyName == "Frame")
            {
                UpdateCornerRadius();
            }
        }

        private void UpdateCornerRadius()
        {
            if (Control.Background is GradientDrawable gradientDrawable)
            {
                var cornerRadius = Element?.CornerRadius; ;
                // Element is null after the renderer is detached, which makes the lifted radius
                // null, so nothing is applied.
                if (cornerRadius == null)
                    return;

                var cornerRadiusInPixels = Context.ToPixels(cornerRadius.Value);
                var cornerRadiusInPixels2 = Context.ToPixels(cornerRadius.Value);
                var cornerRadiusInPixels3 = Context.ToPixels(cornerRadius.Value);
                var cornerRadiusInPixels4 = Context.ToPixels(cornerRadius.Value);

                // SetCornerRadii takes eight pixel values, an x and y radius per corner (top-left,
                // top-right, bottom-right, bottom-left). All four conversions are the same, so
                // every corner gets the same radius; for example, 10 dp at density 2 gives 20 px
                // each.
                gradientDrawable.SetCornerRadii(new[] { cornerRadiusInPixels, cornerRadiusInPixels, cornerRadiusInPixels2, cornerRadiusInPixels2, cornerRadiusInPixels4, cornerRadiusInPixels4, cornerRadiusInPixels3, cornerRadiusInPixels3 });
            }
        }
    }
}
