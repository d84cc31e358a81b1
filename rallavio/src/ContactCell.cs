/*
 * Builds a list row for one EventParticipant: a circular cached avatar, a column of name, position
 * and company labels, and a dimmed arrow image on the right. Each view takes its value from a
 * binding path on the row's binding context. When that context changes, the position and company
 * labels are hidden if their bound text is blank, so rows without those details take up less
 * height.
 */
using System;

using FFImageLoading;
using FFImageLoading.Maui;
using FFImageLoading.Transformations;

using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using rallavio.Util;
using static Microsoft.Maui.ApplicationModel.Permissions;

namespace rallavio
{
    /*
     * ContactCell
     */
    public class ContactCell : ZALRARELCell
    {
        #region Members
        /// <summary>
        /// Kept as fields, unlike the other views, because OnBindingContextChanged reads their Text
        /// and toggles their visibility after construction.
        /// </summary>
        Label positionLabel;
        Label companyLabel;
        #endregion

        #region Constructor
        /// <summary>
        /// Only builds the view tree and sets binding paths; no participant data is read here, so
        /// one cell can be reused for any item its binding context is set to.
        /// </summary>
        public ContactCell(Color primaryColor)
        {
            //Set icon
            CachedImage userImage = new CachedImage
            {
                HeightRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
                WidthRequest = AppUtil.USER_ICON_SIZE_MEDIUM,
                VerticalOptions = LayoutOptions.Start,
                BitmapOptimizations = true,
                CacheDuration = new TimeSpan(30, 0, 0, 0),
                RetryCount = 1,
                RetryDelay = 5000,
                LoadingPlaceholder = "placeholder.png",
                ErrorPlaceholder = "no_avatar.png",
                Transformations = { new CircleTransformation() }
            };
            // Resolved against the row's binding context. Until the image arrives, placeholder.png
            // is shown, and no_avatar.png is shown if loading fails after one retry 5000 ms later.
            // Loaded images stay cached for 30 days.
            userImage.SetBinding(CachedImage.SourceProperty, "Image_url");

            //Set full name
            Label fullnameLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = AppUtil.FontSizeName,
                TextColor = AppUtil.COLOR_TEXT,
                MinimumHeightRequest = 15
            };
            fullnameLabel.SetBinding(Label.TextProperty, "Fullname");

            //Set position
            positionLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = AppUtil.FontSizeDetails,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                MinimumHeightRequest = 12
            };
            positionLabel.SetBinding(Label.TextProperty, "Position");

            //Set company
            companyLabel = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                FontSize = AppUtil.FontSizeDetails,
                TextColor = AppUtil.COLOR_EXTRA_TEXT,
                MinimumHeightRequest = 12
            };
            companyLabel.SetBinding(Label.TextProperty, "Company");

            // Spacing is 0, so a hidden label here takes no vertical space and the column shrinks
            // to the labels that remain visible.
            StackLayout infoLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(3, 3, 3, 3),
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Children = { fullnameLabel, positionLabel, companyLabel }
            };

            //Layout views
            StackLayout layout = new StackLayout
            {
                BackgroundColor = Configuration.CONTENT_BACKGROUND_COLOR,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 5,
                Padding = new Thickness(AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT/2, AppUtil.LEFT_MARGIN_1, AppUtil.SPACE_UNIT/2),
                Children =
                {
                    userImage,
                    infoLayout
                }
            };

            // Added after the avatar and the info column, so the arrow is the last child and sits
            // at the right end of the horizontal row.
            layout.Children.Add(new Image
            {
                Opacity = 0.5,
                Source = "next.png",
                HeightRequest = AppUtil.RightImageHeight,
                WidthRequest = AppUtil.RightImageWidth,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            });

            // The finished horizontal layout becomes the cell's displayed content.
            View = layout;
        }
        #endregion

        /// <summary>
        /// Runs each time the cell is given a new item, so visibility is reset for every item
        /// rather than kept from an earlier one.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A null context, or one that is not an EventParticipant, gives null here, and the
            // label visibility stays as it was.
            EventParticipant u = BindingContext as EventParticipant;

            if (u == null)
            {
                //NoUserFound
            }
            else
            {
                //Update visibility of labels
                positionLabel.IsVisible = !string.IsNullOrWhiteSpace(positionLabel.Text);
                // Visibility is taken from the labels' bound Text, not from the participant, so it
                // depends on the bindings already holding the new item's values. Whitespace-only
                // text counts as blank, so the label is hidden.
                companyLabel.IsVisible = !string.IsNullOrWhiteSpace(companyLabel.Text);

                int totalHeight = 48;

                if (u.Fullname.Length > 30)
                    totalHeight += 15;

                if (u.Position != null)
                    if (u.Position.Length > 0)
                    {
                        totalHeight += 14;

                        if (u.Position.Length > 40)
                            totalHeight += 14;
                    }

                if (u.Company != null)
                    if (u.Company.Length > 0)
                    {
                        totalHeight += 14;

                        if (u.Company.Length > 40)
                            totalHeight += 14;
                    }

                if (totalHeight < AppUtil.USER_ICON_SIZE + 4)
                    totalHeight = AppUtil.USER_ICON_SIZE + 4;
            }
        }
    }
}
