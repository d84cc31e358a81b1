/*
 * A Frame that implements HVScrollView for a schedule grid. It keeps a reference to a
 * ScheduleGridPanel and passes touch coordinates on to it unchanged. It also holds horizontal
 * bounds and a vertical position, which are set and read only through its own getters and setters.
 * The ZALRARELScrollX bindable property stores a two-way float offset. The interface's Content
 * maps straight onto the Frame's Content.
 */
using System;
using Xamarin.Forms;

namespace rallavio
{
    public class HVScrollViewFromFrame : Frame, HVScrollView
    {

        private ScheduleGridPanel schedulerScreen;
        private Double yPosition;
        private Double minimumX, maximumX;


        public HVScrollViewFromFrame(ScheduleGridPanel schedulerScreen)
        {
            this.schedulerScreen = schedulerScreen;
        }

        public ScheduleGridPanel GetschedulerScreen()
        {
            return this.schedulerScreen;
        }

        /// <summary>
        /// Coordinates go to the grid without any scroll adjustment, unlike the ScrollView-based
        /// implementation.
        /// </summary>
        public void TouchedAt(float x, float y)
        {
            schedulerScreen.TouchedAt(x, y);
        }

        /// <summary>
        /// The bounds are only stored here and are not checked against each other.
        /// </summary>
        public void SetBounds(double minimumX, double maximumX)
        {
            this.minimumX = minimumX;
            this.maximumX = maximumX;
        }

        public static readonly BindableProperty ZALRARELScrollXProperty =
        BindableProperty.Create(
            "ZALRARELScrollX",
            typeof(float),
            typeof(HVScrollViewFromFrame),
            0f,
            BindingMode.TwoWay);

        public float ZALRARELScrollX
        {
            get { return (float)GetValue(ZALRARELScrollXProperty); }
            set { SetValue(ZALRARELScrollXProperty, value); }
        }

        /// <summary>
        /// This explicit interface member lets callers that hold an HVScrollView get or replace the
        /// frame's child view.
        /// </summary>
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
