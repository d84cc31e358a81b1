/*
 * Builds one list row for an Exhibitor bound as its context. The row shows a star marker for
 * favorites, the name and location stacked in the middle, an optional image on the right and a
 * one-unit separator across the bottom. The width of the grid's third column and the visibility of
 * the image both follow Image_url, so rows without an image give that space to the text. A
 * binding-context handler hides the location line and the image when their values are blank.
 */
using System;
using FFImageLoading.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;
using rallavio.Views.Components;
using rallavio.Views.NewScheduleList;

namespace rallavio
{
    public class ExhibitorCell : ZALRARELCell
    {
        public Event Event;
        private Label positionLabel;
        private Grid _eventLayout;
        private CachedImage _profilePic;

        public ExhibitorCell(Color primaryColor)
        {
            var nameLabel = new Label
            {
                FontSize = AppUtil.FontSizeName
            };
            nameLabel.SetBinding(Label.TextProperty, nameof(Exhibitor.Name));
            nameLabel.LineBreakMode = LineBreakMode.WordWrap;
            nameLabel.TextColor = AppUtil.COLOR_TEXT;

            positionLabel = new Label
            {
                FontSize = AppUtil.FontSizeDetails
            };
            positionLabel.SetBinding(Label.TextProperty, nameof(Exhibitor.Location));
            positionLabel.TextColor = AppUtil.COLOR_EXTRA_TEXT;

            // The marker is always drawn in its selected state. The binding on IsVisible makes it
            // appear only for favorites.
            var favorite = new FavoriteImage
            {
                WidthRequest = 20,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                Selected = true,
                Margin = new Thickness(2, 5, 0, 5)
            };
            favorite.SetBinding(VisualElement.IsVisibleProperty, nameof(Exhibitor.Is_Favorite));

            // Downloaded images stay cached for 30 days, and a failed load is retried twice with
            // 5000 ms between attempts.
            _profilePic = new CachedImage
            {
                HeightRequest = AppUtil.SPONSOR_IMAGE_HEIGHT,
                WidthRequest = AppUtil.SPONSOR_IMAGE_WIDTH,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 0, 10, 0),
                CacheDuration = TimeSpan.FromDays(30),
                RetryCount = 2,
                RetryDelay = 5000,
            };

            _profilePic.SetBinding(CachedImage.SourceProperty, nameof(Exhibitor.Image_url));

            _eventLayout = new Grid
            {
                Padding = new Thickness(0, 4, 0, 4),
                HorizontalOptions = LayoutOptions.Fill,
                BackgroundColor = Colors.White,
                RowSpacing = 3,
                ColumnSpacing = 3,
                MinimumHeightRequest = 44
            };

            _eventLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(30, GridUnitType.Absolute)
            });

            _eventLayout.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            // The width comes from Image_url through the converter: a blank or whitespace value
            // gives 0, and anything else gives SPONSOR_IMAGE_WIDTH.
            var rightMargin = new ColumnDefinition
            {
                Width = new GridLength(0, GridUnitType.Absolute)
            };
            rightMargin.SetBinding(ColumnDefinition.WidthProperty, new Binding("Image_url", converter: new CustomConverter<string, GridLength>(x => new GridLength(string.IsNullOrWhiteSpace(x) ? 0 : AppUtil.SPONSOR_IMAGE_WIDTH))));
            _eventLayout.ColumnDefinitions.Add(rightMargin);

            // Row 0 fits the name, row 1 takes the remaining height for the location, and row 2 is
            // exactly 1 unit tall for the separator.
            _eventLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
            _eventLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _eventLayout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });

            var separator = new BoxView
            {
                BackgroundColor = Configuration.PAGE_BACKGROUND_COLOR,
                HorizontalOptions = LayoutOptions.Fill,
                HeightRequest = 1
            };
            _eventLayout.Add(separator, 0, 2);
            // Spans all three columns so the line runs under the marker, the text and the image.
            Grid.SetColumnSpan(separator, 3);

            _eventLayout.Add(favorite, 0, 0);
            _eventLayout.Add(nameLabel, 1, 0);
            _eventLayout.Add(positionLabel, 1, 1);
            _eventLayout.Add(_profilePic, 2, 0);
            // The image spans both the name row and the location row.
            Grid.SetRowSpan(_profilePic, 2);

            View = _eventLayout;
            View.BindingContextChanged += OnBindingContextChanged;
        }

        /// <summary>
        /// Reads the location from the label's bound text rather than from the context. The image
        /// check applies only when the context is an Exhibitor, so any other context leaves the
        /// image's visibility as it was.
        /// </summary>
        protected void OnBindingContextChanged(object sender, EventArgs e)
        {
            positionLabel.IsVisible = !string.IsNullOrWhiteSpace(positionLabel.Text);

            if (View.BindingContext is Exhibitor exhibitor)
            {
                _profilePic.IsVisible = !string.IsNullOrWhiteSpace(exhibitor.Image_url);
            }
        }
    }
}
