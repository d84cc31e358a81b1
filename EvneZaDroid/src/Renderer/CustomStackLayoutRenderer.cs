/*
 * Draws a custom stack layout's background as a new GradientDrawable. The drawable has the
 * element's color, a corner radius converted from dp to pixels, and an optional border stroke. The
 * drawable is rebuilt from scratch on attach and after any property change, so the current values
 * always replace the previous background. Child clipping follows IsClippedToBounds.
 */
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using rallavio.Util;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace EvneZa.Droid.Renderer
{
    public class CustomStackLayoutRenderer : VisualElementRenderer<StackLayout>
    {
        public CustomStackLayoutRenderer(Context context) : base(context)
        {

        }


        protected override void OnElementChanged(ElementChangedEventArgs<StackLayout> e)
        {
            base.OnElementChanged(e);
            var customStackLayout = Element as CustomStackLayout;

            if (customStackLayout.HasBottomShadow) { }

            if (e.NewElement != null)
                GenerateRoundedLayout();

        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Every property change, including non-visual ones, allocates and assigns a fresh
            // drawable.
            GenerateRoundedLayout();


        }

        private void GenerateRoundedLayout()
        {
            if (Element is CustomStackLayout customStackLayout)
            {

                // Converts dp to pixels using the display density; for example, radius 8 at
                // density 3 gives 24 px.
                var radius = TypedValue.ApplyDimension(ComplexUnitType.Dip, (float)customStackLayout.CornerRadius, Resources.DisplayMetrics);
                var intColor = customStackLayout.BackgroundColor.ToAndroid();

                GradientDrawable shape = new GradientDrawable();
                shape.SetColor(intColor);
                shape.SetCornerRadius(radius);

                SetClipChildren(customStackLayout.IsClippedToBounds);
                if (customStackLayout.HasBorder)
                {
                    var border = TypedValue.ApplyDimension(ComplexUnitType.Dip, (float)customStackLayout.BorderWidth, Resources.DisplayMetrics);
                    // The stroke width is truncated to whole pixels; for example, 1.5 dp at
                    // density 1.5 is 2.25 px, which becomes 2.
                    shape.SetStroke((int)border, customStackLayout.BorderColor.ToAndroid());
                }

                // Replaces whatever background the view had, including one built by an earlier
                // call.
                SetBackgroundDrawable(shape);
            }

        }
    }


}
