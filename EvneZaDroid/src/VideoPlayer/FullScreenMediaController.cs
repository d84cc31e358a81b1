/*
 * Adds a full-screen toggle button to the Android video media controller. When the controller is
 * anchored, a Forms label showing an icon glyph is rendered to a native view and placed in the
 * top-right corner. Tapping it sets or clears the activity window's full-screen flag, hides or
 * shows the given navigation layout, and swaps the glyph. isFullScreen records which state the
 * next tap switches to.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Widget;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using rallavio.Views;

namespace EvneZa.Droid.VideoPlayer
{
    public class FullScreenMediaController : MediaController
    {
        bool isFullScreen = false;
        Android.Widget.VideoView _videoView;

        /// <summary>
        /// Optional; when null, only the window flag and the icon change.
        /// </summary>
        StackLayout _navi = null;
        public FullScreenMediaController(Android.Content.Context context, Android.Widget.VideoView videoView, StackLayout navi) : base(context)
        {
            _videoView = videoView;
            _navi = navi;
        }


        public override void SetAnchorView(Android.Views.View view)
        {
            base.SetAnchorView(view);

           var fullScreen = new Label
           {
                Text = "\uF065", FontFamily = Fonts.FontAwesome, TextColor = Color.White,
               FontSize = 20
           };

            // Creates a native renderer for the Forms label outside any page, so its TextView can
            // be placed inside this controller.
            var renderer = Platform.CreateRenderer(fullScreen);

            // Margins are in pixels and place the button near the top-right corner of the
            // controller.
            FrameLayout.LayoutParams par = new FrameLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent)
            {
                Gravity = GravityFlags.Right,
                TopMargin = 60,
                RightMargin = 60
            };

            // The label renderer's Control is its native TextView; a renderer of another type
            // yields null.
            var imageView = (renderer.View as LabelRenderer)?.Control;

            // An Android view may have only one parent, so it is detached before AddView.
            var parent = imageView.Parent as ViewGroup;
            if (parent != null)
            {
                parent.RemoveView(imageView);
            }

            AddView(imageView, par);

            imageView.Click += (object sender, EventArgs e) =>
            {

                // Only an Activity context has a window to change; any other context makes the tap
                // do nothing.
                Activity a = Context as Activity;
                if (a != null)
                {
                    if (!isFullScreen)
                    {
                        a.Window.SetFlags(WindowManagerFlags.Fullscreen, WindowManagerFlags.Fullscreen);
                        isFullScreen = true;

                        if (_navi != null)
                            _navi.IsVisible = false;

                        // Changing the Forms label's text updates the native view through its
                        // renderer, swapping between the two glyphs.
                        fullScreen.Text = "\uF066";
                    }
                    else
                    {
                        a.Window.ClearFlags(WindowManagerFlags.Fullscreen);
                        isFullScreen = false;
                        if (_navi != null)
                            _navi.IsVisible = true;

                        fullScreen.Text = "\uF065";
                    }
                }
            };

        }
    }

}
