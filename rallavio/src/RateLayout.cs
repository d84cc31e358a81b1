/*
 * Draws a horizontal row of tappable rate images, one per step from 1 to maxScale, each in its own
 * small stack with an optional number label under it. Tapping a step sends its number to
 * OnRateFuncAsync, and only a true result recolors the row through DisplayRating. The constructor
 * assigns no colors, so a caller sets PrimaryColor and SecondColor and calls DisplayRating to show
 * an initial state.
 */
namespace rallavio
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Graphics;
    using Microsoft.Maui.Layouts;
    using Microsoft.Maui;
    using rallavio.Util;

    public class RateLayout : StackLayout
    {
        /// <summary>
        /// One image per step in step order: step i is at index i - 1. DisplayRating recolors these
        /// images, not their wrapping stacks.
        /// </summary>
        private List<ColorizedImage> rateImages;
        private int maxScale = 5;

        public int? Rating { get; set; }

        public Func<int, Task<bool>> OnRateFuncAsync { get; set; }

        public Color PrimaryColor { get; set; }
        public Color SecondColor { get; set; }


        public RateLayout(int maxScale = 5, int size = 30,  bool showNumbers = false)
        {
            this.maxScale = maxScale;
            this.Orientation = StackOrientation.Horizontal;
            rateImages = new List<ColorizedImage>();

            // The third platform value is five thirds of size in integer arithmetic, so size 30
            // gives 50 and size 31 gives 51.
            int finalSize = PlatformHelper.OnPlatform(size, size, size*5/3);
            for (int i = 1; i <= maxScale; i++)
            {
                ColorizedImage image = new ColorizedImage()
                {
                    Source = "rate.png",
                    HeightRequest = finalSize,
                    WidthRequest = finalSize,
                };

                // The for loop shares one variable i across iterations, so without this
                // per-iteration copy every tap handler would read maxScale + 1 once the loop ends.
                int idx = i;
                var tgr = new TapGestureRecognizer();
                tgr.Command = new Util.DebounceCommand(async () =>
                {
                    // Taps do nothing while the layout is disabled or no handler is set.
                    if (IsEnabled && OnRateFuncAsync != null)
                    {
                        // A false result or a throwing handler leaves both Rating and the colors
                        // unchanged.
                        if(await OnRateFuncAsync(idx))
                            DisplayRating(idx);
                    }
                });

                var sl = new StackLayout { HeightRequest = finalSize, WidthRequest = finalSize };
                sl.Children.Add(image);
                sl.GestureRecognizers.Add(tgr);
                
                if (showNumbers)
                {
                    sl.Spacing = 4;
                    sl.Children.Add(new Label { HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.Center, FontSize = AppUtil.FontSizeName, TextColor = AppUtil.COLOR_EXTRA_TEXT, Text = i.ToString() });
                }
                
                this.Children.Add(sl);
                rateImages.Add(image);
            }
        }

        /// <summary>
        /// Stores r and colors every step up to r with PrimaryColor and the rest with SecondColor;
        /// with maxScale 5 and r 3, steps 1 to 3 get PrimaryColor and steps 4 and 5 get
        /// SecondColor. An r of 0 or less colors all steps with SecondColor, and an r above
        /// maxScale colors all with PrimaryColor.
        /// </summary>
        public void DisplayRating(int r)
        {
            Rating = r;
            if (rateImages != null)
            {
                for (int i = 1; i <= maxScale; i++)
                {
                    if (i <= r)
                        rateImages[i - 1].Color = PrimaryColor;
                    else
                        rateImages[i - 1].Color = SecondColor;
                }
            }
        }

    }

}
