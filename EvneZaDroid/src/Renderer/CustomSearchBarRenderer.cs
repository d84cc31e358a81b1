/*
 * Colors an inner part of the native Android search view with the custom search bar's
 * BackgroundColor. It walks a fixed chain of children (first child, then its third child, then
 * that view's second child), and each must be a LinearLayout. If any step is missing, it returns
 * silently. This runs once, on element attach.
 */
using System;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Widget;
using rallavio.Util;

namespace EvneZa.Droid.Renderer
{
    public class CustomSearchBarRenderer : SearchBarRenderer
    {
        public CustomSearchBarRenderer(Context context) : base(context)
        { }


        protected override void OnElementChanged(ElementChangedEventArgs<SearchBar> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                var customStackLayout = Element as CustomSearchBar;

                if (customStackLayout == null || Control.ChildCount <= 0)
                    return;

                var root = Control.GetChildAt(0) as LinearLayout;

                if (root == null)
                    return;

                // Index 2 needs at least three children; the count check avoids an out-of-range
                // lookup.
                root = root.ChildCount > 2 ? root.GetChildAt(2) as LinearLayout : null;

                if (root == null)
                    return;

                root = root.ChildCount > 1 ? root.GetChildAt(1) as LinearLayout : null;

                if (root == null)
                    return;

                Console.Write(Build.VERSION.Sdk);


                // Build.VERSION.Sdk is the API level as a string. Level 16 and below uses
                // SetBackground, while newer levels assign the Background property.
                if (Convert.ToInt32(Build.VERSION.Sdk) <= 16)
                {
                    root.SetBackground(new ColorDrawable(customStackLayout.BackgroundColor.ToAndroid()));
                }
                else
                {
                    root.Background = new ColorDrawable(customStackLayout.BackgroundColor.ToAndroid());
                }
            }
        }
    }
}
