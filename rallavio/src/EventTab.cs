/*
 * Builds the square buttons of a navigation bar. Each button stacks an input-transparent backdrop
 * box, the tab image, a white active indicator along the bottom edge and a count badge. Sizes come
 * from per-platform constants chosen by PlatformHelper.OnPlatform. The string overload only turns
 * a file name into a sized Image and passes it to the View overload, which does all the layout.
 * The isVisible flag chooses between two layouts: a full-size image at the origin with the badge
 * inside its layout, or a smaller inset image with the indicator and badge placed on the button
 * itself.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio
{
    public class EventTab : ContentPage
    {
        public static readonly int MainNavigationBarSize = PlatformHelper.OnPlatform(44, 44, 62);
        public static readonly int MainNavigationBarImageSize = PlatformHelper.OnPlatform(25, 25, 35);
        public static readonly int ActiveArrowWidth = PlatformHelper.OnPlatform(10, 10, 14);
        public static readonly int ActiveIndicatorHeight = PlatformHelper.OnPlatform(4, 4, 5);
        public static readonly bool Is_Smaller_Navbars = false;

        public static EventTabButton GetTabLayout(string image, bool isVisible, bool activeIcon, string badgePropertyName = null, Color barColor = null)
        {
            // With isVisible the image fills the whole button square; otherwise it gets the
            // smaller icon size and is inset later.
            Image evneZaImage;
            if (isVisible)
            {
                evneZaImage = new Image
                {
                    HeightRequest = MainNavigationBarSize,
                    WidthRequest = MainNavigationBarSize,
                };
            }
            else
            {
                evneZaImage = new Image
                {
                    HeightRequest = MainNavigationBarImageSize,
                    WidthRequest = MainNavigationBarImageSize,
                };
            }

            evneZaImage.Source = ImageSource.FromFile(image);

            return GetTabLayout(evneZaImage, isVisible, activeIcon, badgePropertyName, barColor);
        }

        public static EventTabButton GetTabLayout(View navEvneZaScreenImage, bool isVisible = false, bool activeIcon = false, string badgePropertyName = null, Color barColor = null)
        {
            var absoluteLayout = new AbsoluteLayout
            {
                Padding = new Thickness(0, 0, 0, 0)
            };

            var indicatorLayout = new BoxView
            {
                WidthRequest = MainNavigationBarSize,
                HeightRequest = ActiveIndicatorHeight,
                Color = Colors.White,
                InputTransparent = true
            };

            absoluteLayout.Children.Add(navEvneZaScreenImage);
            absoluteLayout.VerticalOptions = LayoutOptions.Center;

            var eventTabButton = new EventTabButton
            {
                HeightRequest = MainNavigationBarSize,
                WidthRequest = MainNavigationBarSize,
                MinimumWidthRequest = MainNavigationBarSize,
                HorizontalOptions = LayoutOptions.End
            };

            // An active tab gets a 20% black tint and keeps its indicator, while an inactive one
            // hides it. The indicator is only added in the not-isVisible branch below.
            if (activeIcon)
            {
                eventTabButton.BackgroundColor = Color.FromRgba(0, 0, 0, 0.2);
            }
            else
            {
                indicatorLayout.IsVisible = false;
            }

            var bubbleLabel = new RoundLabel("", AppUtil.GetBubbleColor(barColor))
            {
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            // The badge is kept on the button so it can be reached after construction.
            eventTabButton.bubbleLabel = bubbleLabel;
            bubbleLabel.IsVisible = false;
            
            // The badge starts hidden and shows only when its text is non-empty and not "0". The
            // handler is attached before the binding below, so the first bound value already sets
            // visibility.
            bubbleLabel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == Label.TextProperty.PropertyName)
                {
                    bubbleLabel.IsVisible = !string.IsNullOrEmpty(bubbleLabel.Text) && bubbleLabel.Text != "0";
                }
            };
            // Insets the smaller image so it is centred. For example, (44 - 25) / 2.0 = 9.5 is
            // floored to 9, and with 62 and 35 the result is 13.
            var screenImagePaddingTopAndLeft = Math.Floor((MainNavigationBarSize - MainNavigationBarImageSize) / 2.0);
            var xOffSet = RoundLabel.Dimensions * 0.8;

            if (!string.IsNullOrEmpty(badgePropertyName))
            {
                bubbleLabel.SetBinding(Label.TextProperty, badgePropertyName);
            }

            var eventTabClickableBox = new BoxView
            {
                WidthRequest = MainNavigationBarSize,
                HeightRequest = MainNavigationBarSize,
                InputTransparent = true
            };

            eventTabButton.Add(eventTabClickableBox);

            if (isVisible)
            {
                absoluteLayout.Add(bubbleLabel, new Point(xOffSet, 0));
                eventTabButton.Add(absoluteLayout, new Point(0, 0));
            }
            else
            {
                eventTabButton.Add(absoluteLayout, new Point(screenImagePaddingTopAndLeft, screenImagePaddingTopAndLeft));
                // Puts the indicator flush with the bottom edge: y = 44 - 4 = 40.
                eventTabButton.Add(indicatorLayout, new Point(0, MainNavigationBarSize - ActiveIndicatorHeight));
                // Places the badge at the top so it overlaps the image's right edge by xOffSet,
                // which is 0.8 of RoundLabel.Dimensions: x = 9 + 25 - xOffSet.
                var bubbleLabelStartX = screenImagePaddingTopAndLeft + MainNavigationBarImageSize - xOffSet;
                AbsoluteLayout.SetLayoutFlags(bubbleLabel, AbsoluteLayoutFlags.None);
                eventTabButton.Add(bubbleLabel, new Point(bubbleLabelStartX, 0));
            }

            return eventTabButton;
        }
    }
}
