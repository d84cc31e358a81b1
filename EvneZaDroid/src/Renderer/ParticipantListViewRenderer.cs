/*
 * Lets a participant list ask its native Android list view to scroll back to the top. On attach,
 * it stores the native list and installs ScrollToTopAction, which posts Run to the list's UI
 * queue. Run does nothing while no element is attached or a refresh is in progress.
 */
using System;
using Android.Content;
using Android.Widget;
using rallavio;
using Cet = Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Xamarin.Forms.ListView>;

namespace EvneZa.Droid.Renderer
{
    public class ParticipantListViewRenderer : SwipeContextMenuRenderer_Droid
    {
        /// <summary>
        /// The native list captured on attach and used later by Run.
        /// </summary>
        ListView _listView;

        public ParticipantListViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(Cet e)
        {
            base.OnElementChanged(e);

            if (Element == null)
                return;
            
            _listView = base.Control;


            var newElement = Element as ParticipantList;
            newElement.ScrollToTopAction = () =>
            {
                try
                {
                    // Post queues Run on the view's UI thread, so the action can be invoked from
                    // any thread. Exceptions from posting are swallowed.
                    _listView.Post(new Action(Run));
                }
                catch (Exception)
                {
                }
            };

        }

        public void Run()
        {
            if (Element == null||Element.IsRefreshing)
                return;

            // API 11 and later scroll smoothly to the first item with zero top offset; older
            // versions jump there by selecting it.
            if ((int)global::Android.OS.Build.VERSION.SdkInt >= 11)
            {
                _listView.SmoothScrollToPositionFromTop(0, 0);
            }
            else
            {
                _listView.SetSelection(0);
            }
        }
    }
}
