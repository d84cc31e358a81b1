/*
 * Builds a horizontal time scale for a schedule grid, with one label for each half hour of the
 * day. The constructor creates 48 labels and an empty AbsoluteLayout. GetTimeScroll then places
 * each label at the x position that ScheduleGridPanel.TimeToPixels gives for its time, and sets
 * this control up as a horizontal scroll view holding that layout. GetTimeScroll must run after
 * the constructor, or the scale stays empty.
 */
using System.Runtime.CompilerServices;
using rallavio.Util;
using Xamarin.Forms;

namespace rallavio
{
    public class HScroll : ScrollView
    {
        readonly AbsoluteLayout _parentlayout;
        readonly Label[] _timeLabels;
        /// <summary>
        /// One size per platform is used for each label's width and height and for the strip's
        /// height, so the labels are square.
        /// </summary>
        private static readonly int LabelSize = PlatformHelper.OnPlatform(30, 30, 45);
        /// <summary>
        /// This is a two-way float property that defaults to 0, so a binding can keep the
        /// horizontal offset in step with another view.
        /// </summary>
        public static readonly BindableProperty ZALRARELScrollXProperty = BindableProperty.Create(
             "ZALRARELScrollX",
             typeof(float),
             typeof(HScroll),
             0f,
             BindingMode.TwoWay);

        public float ZALRARELScrollX
        {
            get { return (float)GetValue(ZALRARELScrollXProperty); }
            set { SetValue(ZALRARELScrollXProperty, value); }
        }

        public HScroll(float x)
        {
            ZALRARELScrollX = x;
            // This neat little trick nudges your TimeScale to the left 
            // just enough to make sure your times align with the leftedge of your grid.
            var nudge = PlatformHelper.OnPlatform(-14.0, -14.0, -22.5);

            // The 48 labels are 24 hours times two half-hour marks, indexed in the order
            // GetTimeScroll fills them.
            _timeLabels = new Label[48];
            for (int i = 0; i < 48; i++)
            {
                _timeLabels[i] = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Util.AppUtil.FontSizeSmall,
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = LabelSize,
                    WidthRequest = LabelSize,
                    TranslationX = nudge,
                    TranslationY = PlatformHelper.OnPlatform(0, -7, 0)
                };
            }

            _parentlayout = new AbsoluteLayout
            {
                HeightRequest = LabelSize,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
        }

        public ScrollView GetTimeScroll()
        {
            int labelIndex = 0;
            // The two calls per hour fill the label indexes in pairs, so hour h uses labels 2h (at
            // :00) and 2h+1 (at :30).
            for (int hour = 0; hour < 24; hour++)
            {
                PlaceLabelInLayout(labelIndex, hour, 00);
                labelIndex++;
                PlaceLabelInLayout(labelIndex, hour, 30);
                labelIndex++;
            }

            HorizontalOptions = LayoutOptions.FillAndExpand;
            HeightRequest = LabelSize;
            Orientation = ScrollOrientation.Horizontal;
            Content = _parentlayout;

            return this;
        }
        private void PlaceLabelInLayout(int index, int hour, int minutes)
        {
            // Minutes are padded to two digits but hours are not, so hour 9 with minutes 0 shows
            // "9:00".
            _timeLabels[index].Text = hour + ":" + minutes.ToString("D2");
            // The x position comes from the grid's own conversion, which keeps each label over the
            // matching grid column; every label sits at y 0.
            var x = ScheduleGridPanel.TimeToPixels(hour, minutes);
            _parentlayout.Children.Add(_timeLabels[index], new Point(x, 0));
        }
    }
}
