/*
 * Builds a centered profile header: a round avatar, then a grid with name, position and company in
 * three rows and an edit icon beside them. The text and the avatar source use string binding
 * paths, so they resolve against whatever binding context the header is given. Tapping the avatar
 * pushes a ChangePhoto page and tapping the icon pushes an EditProfile page, each handed the
 * current binding context as a SessionUser.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using System;
using rallavio.Util;
using FFImageLoading.Transformations;
using FFImageLoading.Maui;

namespace rallavio
{
    public class PersonalHeader : StackLayout
    {

        public PersonalHeader()
        {
            this.VerticalOptions = LayoutOptions.Start;
            this.HorizontalOptions = LayoutOptions.Fill;
            this.Spacing = 10;
            this.Padding = new Thickness(15);

            // FFImageLoading keeps the avatar cached for 30 days, retries a failed load once after
            // 5000 ms, decodes it at view size and crops it to a circle. The placeholders show
            // while it loads and after a failure.
            var image = new CachedImage
            {
                HeightRequest = 70,
                WidthRequest = 70,
                HorizontalOptions = LayoutOptions.Center,
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 1,
                RetryDelay = 5000,
                DownsampleToViewSize = true,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
                Transformations = { new CircleTransformation() }
            };


            image.SetBinding(CachedImage.SourceProperty, "Image_url");
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            // The cast runs when the tap fires, not when the header is built, so the binding
            // context must be a SessionUser by then or an InvalidCastException is thrown.
            tapGestureRecognizer.Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new ChangePhoto((SessionUser)BindingContext), true);
            });
            image.GestureRecognizers.Add(tapGestureRecognizer);
            this.Add(image);

            var nameLabel = new Label
            {
                FontSize = AppUtil.FontSize14,
                TextColor = AppUtil.COLOR_TEXT,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            nameLabel.SetBinding(Label.TextProperty, "Fullname");

            var positionLabel = new Label
            {
                FontSize = AppUtil.FontSizeName,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            positionLabel.SetBinding(Label.TextProperty, "Position");

            var companyLabel = new Label
            {
                FontSize = AppUtil.FontSizeName,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            companyLabel.SetBinding(Label.TextProperty, "Company");

            var gridInner = new Grid
            {
                RowSpacing = 1,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(35, 0, 0, 0),

            };
            gridInner.Add(nameLabel, 0, 0);
            gridInner.Add(positionLabel, 0, 1);
            gridInner.Add(companyLabel, 0, 2);

            this.Add(gridInner);

            var pencilImage = new Image
            {
                Source = "edit.png",
                Opacity = 0.5,
                HeightRequest = 25,
                WidthRequest = 25,
                StyleId = ButtonUtil.EDIT_ICON,
                VerticalOptions = LayoutOptions.Start,
            };

            // The tap recognizer sits on this padded wrapper, so the tappable area is larger than
            // the 25-unit image.
            ContentView iconContentView = new ContentView() { Padding = new Thickness(5), Content = pencilImage, VerticalOptions = LayoutOptions.Start };

            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Command = new DebounceCommand(async () =>
            {
                await App.PushAsync(new EditProfile((SessionUser)BindingContext), true);
            });
            iconContentView.GestureRecognizers.Add(tap);

            gridInner.Add(iconContentView, 1, 0);
            // Spanning all three text rows keeps the icon beside the whole block, while
            // VerticalOptions Start holds it level with the name.
            Grid.SetRowSpan(iconContentView, 3);
        }

    }
}
