/*
 * Horizontal scroll view that can page through its content automatically. The bool constructor
 * sets horizontal orientation, hides the scroll bar and creates a 4-second dispatcher timer. Each
 * tick of that timer scrolls one view-width further and wraps to the start at the end.
 * SetScreenStatus starts the timer only when the screen is marked loaded and auto-slide is on, and
 * stops it otherwise. IsPaging defaults to true, and ZALRARELScrollX is a bindable float that
 * defaults to 0.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace rallavio
{
    public class ImageSlider : ScrollView
    {
        protected StackLayout bubbleLayout;
        protected StackLayout messageLayout;
        protected AbsoluteLayout parentlayout;
        protected Label[] descriptionLabel;
        protected Label[] dateLabel;
        protected Image[] sliderImage;
        protected Image[] bubbleImage;
        protected StackLayout[] oneEventDescription;
        protected StackLayout[] twoEventPair;
        protected StackLayout[] threeEventPair;
        protected int listCount;
        protected int pageCount;
        protected int oneThirdOfListcount;
        protected int pageWidth;
        protected TapGestureRecognizer[] tapGestureRecognizer;
        protected bool Ischeck = default;
        protected bool IstwoImageOnSlider = default;
        protected string[] descriptionOfimage;
        protected int numberOfScreen = 0;
        protected int imagesOnSlider;   // number of images shown in a slider
        protected string urlOfImage;
        protected bool isAutoSlide;
        protected bool isScreenLoaded;

        private IDispatcherTimer timer;

        public bool IsPaging { get; set; }

        public static readonly BindableProperty ZALRARELScrollXProperty =
           BindableProperty.Create(nameof(ZALRARELScrollX), typeof(float), typeof(ImageSlider), 0.0f, BindingMode.OneWay);
        
        public float ZALRARELScrollX
        {
            get => (float)GetValue(ZALRARELScrollXProperty);
            set => SetValue(ZALRARELScrollXProperty, value);
        }   

        public ImageSlider()
        {
            // Only sets flags: orientation stays at its default and no timer is created here.
            isAutoSlide = false;
            IsPaging = true;
        }

        public ImageSlider(bool isAutoSlide)
        {
            this.isAutoSlide = isAutoSlide;
            isScreenLoaded = false;
            IsPaging = true;

            this.HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
            this.Orientation = this.Orientation = ScrollOrientation.Horizontal;


            timer = Application.Current.Dispatcher.CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(4.0);
            timer.Tick += async (s, args) =>
            {
                // Sizes are read on the tick, then the scroll runs on the main thread. Example:
                // with width 300 and content 900, from ScrollX 300 newX is 600, which is not above
                // 600, so it animates to 600; from ScrollX 600 newX is 900, above 600, so it jumps
                // back to 0 without animation.
                double selfWidth = this.Bounds.Width;
                double newX = this.ScrollX + selfWidth;
                double totalWidth = this.Content.Bounds.Width;

                MainThread.BeginInvokeOnMainThread(async () => 
                {
                    if (newX > (totalWidth - selfWidth))
                        await this.ScrollToAsync(0, 0, false);
                    else
                        await this.ScrollToAsync(newX, 0, true);
                });
            };
        }

        public bool GetSlideStatus()
        {
            return isAutoSlide;
        }

        public void SetScreenStatus(bool status)
        {
            isScreenLoaded = status;
            // Any call with either flag false stops the timer, so marking the screen unloaded
            // halts auto-sliding.
            if (status == true && isAutoSlide == true)
                timer.Start();
            else
                timer.Stop();
        }

        public bool GetScreenStatus()
        {
            return isScreenLoaded;
        }

        private async void enu(object s, System.EventArgs args)
        {
            double selfWidth = Bounds.Width;
            double newX = ScrollX + selfWidth;
            double totalWidth = Content.Bounds.Width;

            MainThread.BeginInvokeOnMainThread(async () =>
            {
                if (newX > (totalWidth - selfWidth))
                    await ScrollToAsync(0, 0, false);
                else
                    await ScrollToAsync(newX, 0, true);
            });
        }
    }
}
