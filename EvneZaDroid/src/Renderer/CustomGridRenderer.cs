/*
 * Gives a custom grid a solid background color and optional rounded corners through one
 * GradientDrawable that is created when the element attaches. Every later property change
 * reapplies the element's BackgroundColor, and a fixed radius when IsRounded is set.
 */
using System;
using System.ComponentModel;
using Android.Content;
using Android.Graphics.Drawables;
using rallavio.Util;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;


namespace EvneZa.Droid.Renderer
{
    public class CustomGridRenderer : ViewRenderer
    {
        /// <summary>
        /// Created in OnElementChanged and reused by every property change.
        /// </summary>
        private GradientDrawable _drawable;

        public CustomGridRenderer(Context context) : base(context)
        {
        }


        protected override void OnElementChanged(ElementChangedEventArgs<View> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                _drawable = new Android.Graphics.Drawables.GradientDrawable();
                Background = _drawable;
                try
                {
                    //Works only on from API 21
                    ClipToOutline = true;
                }
                catch (Exception) { }

            }

        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (Element == null)
            {
                return;
            }

            // A direct cast, so an element that is not a CustomGrid throws here.
            var _customGrid = (CustomGrid)Element;

            _drawable.SetColor(_customGrid.BackgroundColor.ToAndroid().ToArgb());

            if (_customGrid.IsRounded)
            {
                // The value is in raw pixels and is not scaled by screen density.
                _drawable.SetCornerRadius(10);
            }
        }
    }
}
