/*
 * A ScrollView that implements HVScrollView for a schedule grid. It passes touches on to a
 * ScheduleGridPanel, and on Windows it first shifts the y coordinate by the scroll offset of a
 * nested ScrollView. It stores horizontal bounds and a vertical position for callers to set and
 * read back. The ZALRARELScrollX bindable property stores a two-way float offset. The interface's
 * Content maps onto the ScrollView's own Content.
 */
using System;
using Xamarin.Forms;
using rallavio.Util;

namespace rallavio
{
    public class HVScrollViewFromScrollView : ScrollView, HVScrollView
    {

        private ScheduleGridPanel schedulerScreen;
        private Double yPosition;
        private Double minimumX, maximumX;

        public static readonly BindableProperty ZALRARELScrollXProperty =
        BindableProperty.Create(
            "ZALRARELScrollX",
            typeof(float),
            typeof(HVScrollViewFromScrollView),
            0f,
            BindingMode.TwoWay);

        public float ZALRARELScrollX
        {
            get { return (float)GetValue(ZALRARELScrollXProperty); }
            set { SetValue(ZALRARELScrollXProperty, value); }
        }

        public HVScrollViewFromScrollView(ScheduleGridPanel schedulerScreen)
        {
            this.schedulerScreen = schedulerScreen;
        }

        public ScheduleGridPanel GetschedulerScreen()
        {
            return this.schedulerScreen;
        }

        public void TouchedAt(float x, float y)
        {
            // The adjustment runs only on Windows; on other platforms y passes through as given.
            if (AppUtil.IsWindows())
            {
                // The correction applies only when this view's content is itself a ScrollView; any
                // other content leaves y unchanged.
                ScrollView scrollView = this.Content as ScrollView;
                if (scrollView != null)
                {
                    // Adding the inner vertical offset turns a visible-area y into a content y;
                    // for example, a touch at 50 with the inner view scrolled by 200 reaches the
                    // grid as 250.
                    y += (float)scrollView.ScrollY;
                }
            }
            schedulerScreen.TouchedAt(x, y);
        }

        /// <summary>
        /// Both values are stored as given and are not checked against each other.
        /// </summary>
        public void SetBounds(double minimumX, double maximumX)
        {
            this.minimumX = minimumX;
            this.maximumX = maximumX;
        }

        Xamarin.Forms.View HVScrollView.Content
        {
            get
            {
                return this.Content;
            }

            set
            {
                this.Content = value;
            }
        }

        public Double GetMinimumX()
        {
            return minimumX;
        }

        public Double GetMaximumX()
        {
            return maximumX;
        }

        public void SetYPosition(Double yPosition)
        {
            this.yPosition = yPosition;
        }

        public Double GetYposition()
        {
            return this.yPosition;
        }
    }
}
