/*
 * Draws a horizontally scrolling strip with one round icon for each form group of the view model's
 * form, with dashed labels between neighbouring icons, and asks the view model to go to a group
 * when its icon is tapped. The constructor builds the grid once and registers each icon layout in
 * a dictionary keyed by its group. CurrentFormChanged restyles every icon from that dictionary: it
 * enlarges the current group's icon and shows a green status label on answered groups. It runs
 * once at the end of construction and again each time the view model reports a change to
 * CurrentFormGroup.
 */
using rallavio.Models;
using rallavio.Util;
using rallavio.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace rallavio.Views
{
    public class BreadcrumbView : ContentView
    {
        /// <summary>
        /// A single recognizer is shared by every icon layout, so OnIconClicked must use the sender
        /// to tell which icon was tapped.
        /// </summary>
        private readonly TapGestureRecognizer _tapGestureRecognizer;
        /// <summary>
        /// Links each group to its icon layout; IconLayout uses Add, so the same group appearing
        /// twice in the form would throw here.
        /// </summary>
        private readonly Dictionary<FormGroup, AbsoluteLayout> _allIcons;
        private readonly AbsoluteLayout _mainLayout;
        private readonly FormViewModel _vm;
        /// <summary>
        /// Diameter of the current group's icon, which also matches the 41-unit height of the strip
        /// and the scroll view; other icons use IconSizeSmall.
        /// </summary>
        private const float IconSizeLarge = 41;
        private const float IconSizeSmall = 30;

        public BreadcrumbView(FormViewModel vm)
        {
            _vm = vm;
            _allIcons = new Dictionary<FormGroup, AbsoluteLayout>();

            _tapGestureRecognizer = new TapGestureRecognizer();
            _tapGestureRecognizer.Tapped += OnIconClicked;

            _vm.PropertyChanged += VMPropertyChanged;

            var middleGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0,
                ColumnSpacing = 0
            };
            var line = new BoxView
            {
                BackgroundColor = AppUtil.LIGHTER_BACKGROUND,
            };
            // With All flags the rectangle is proportional: this band covers the top 50.1% of the
            // strip in the lighter background colour, and line1 covers the bottom 49.9%.
            AbsoluteLayout.SetLayoutBounds(line, new Rect(0, 0, 1, 0.501));
            AbsoluteLayout.SetLayoutFlags(line, AbsoluteLayoutFlags.All);
            var line1 = new BoxView
            {
                BackgroundColor = Colors.Transparent,
            };
            AbsoluteLayout.SetLayoutBounds(line1, new Rect(0, 1, 1, 0.499));
            AbsoluteLayout.SetLayoutFlags(line1, AbsoluteLayoutFlags.All);

            // The left margin of 34 insets the icon row from the strip's left edge.
            ScrollView hscrollview = new ScrollView()
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(34, 0, 0, 0),
                Content = middleGrid
            };
            // X, Y and width are proportional, so the scroll view spans the full width, while its
            // height stays at an absolute 41.
            AbsoluteLayout.SetLayoutBounds(hscrollview, new Rect(0, 0, 1, 41));
            AbsoluteLayout.SetLayoutFlags(hscrollview, AbsoluteLayoutFlags.PositionProportional | AbsoluteLayoutFlags.WidthProportional);

            _mainLayout = new AbsoluteLayout()
            {
                HeightRequest = 41,
                BackgroundColor = Colors.Transparent,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Children =
                {
                    line,
                    line1,
                    hscrollview
                }
            };

            // For n groups this gives 2n-1 columns, alternating icon width and connector width; 3
            // groups give 41, 48, 41, 48, 41. With no groups LastOrDefault is null and no columns
            // are added.
            middleGrid.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
            ColumnDefinition someWidth = new() { Width = new GridLength(IconSizeLarge) };
            ColumnDefinition someWidth2 = new() { Width = new GridLength(IconSizeLarge + 7) };
            FormGroup lastFormGroup = _vm.Form.groups.LastOrDefault();
            foreach (var form in _vm.Form.groups)
            {
                middleGrid.ColumnDefinitions.Add(someWidth);
                if (form != lastFormGroup)
                {
                    middleGrid.ColumnDefinitions.Add(someWidth2);
                }
            }

            // j walks the columns built above: icons go in even columns and dashes in odd ones, so
            // 3 groups put icons at 0, 2, 4 and dashes at 1, 3.
            var j = 0;
            foreach (var form in _vm.Form.groups)
            {
                middleGrid.Add(IconLayout(form), j, 0);
                j++;
                if (form != lastFormGroup)
                {
                    var l2 = new Label
                    {
                        Text = "- - - - -",
                        LineBreakMode = LineBreakMode.NoWrap,
                        TextColor = Color.FromArgb("#979797"),
                        FontSize = 20,
                        Margin = new Thickness(0, 0, 0, 0),
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        VerticalOptions = LayoutOptions.Center
                    };
                    middleGrid.Add(l2, j, 0);
                }
                j++;
            }

            // Applies the first sizing and colouring, since every icon starts in the small grey
            // state.
            CurrentFormChanged();
        }

        /// <summary>
        /// Builds one icon layout: a round Frame holding either an image or a font glyph, with a
        /// hidden status label pinned to its bottom-right corner. The layout is registered in
        /// _allIcons and given the shared tap recognizer.
        /// </summary>
        private AbsoluteLayout IconLayout(FormGroup form)
        {
            AbsoluteLayout _iconLayout = new()
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            View iconLabel1;
            // An icon string that is neither a key of Fonts.IconFont nor a single character is
            // used as an image source. A one-character string is shown as the glyph itself, and
            // any other string is looked up in IconFont.
            if (!Fonts.IconFont.ContainsKey(form.icon) && form.icon.Length != 1)
            {
                iconLabel1 = new Image
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Aspect = Aspect.AspectFit,
                    Source = form.icon,
                    Margin = new Thickness(0, 0, 0, 0)
                };
            }
            else
            {
                iconLabel1 = new Label
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    FontFamily = Fonts.FontAwesome,
                    FontAutoScalingEnabled = false,
                    Text = form.icon.Length == 1
                        ? form.icon
                        : Fonts.IconFont[form.icon],
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 0),
                    TextColor = Color.FromArgb("#FFFFFF"),
                };
            }

            // A corner radius of 15 is half of IconSizeSmall, so the frame starts out as a circle
            // at the small size.
            Frame icon = new()
            {
                BackgroundColor = Color.FromArgb("#CECECE"),
                HasShadow = false,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0),
                WidthRequest = IconSizeSmall,
                HeightRequest = IconSizeSmall,
                CornerRadius = 15,
                Content = iconLabel1
            };


            Label check = new()
            {
                FontFamily = Fonts.FontAwesome,
                FontAutoScalingEnabled = false,
                Text = "\uF058",
                FontSize = 12,
                TextColor = Color.FromArgb("#65B914"),
                IsVisible = false
            };
            // The frame fills the whole layout. The status label sits at proportional position (1,
            // 1) with its natural size, which places it in the bottom-right corner.
            AbsoluteLayout.SetLayoutBounds(icon, new Rect(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(icon, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(check, new Rect(1, 1, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
            AbsoluteLayout.SetLayoutFlags(check, AbsoluteLayoutFlags.PositionProportional);

            // The order matters: CurrentFormChanged reads Children[0] as the Frame and Children[1]
            // as the status label.
            _iconLayout.Children.Add(icon);
            _iconLayout.Children.Add(check);
            _allIcons.Add(form, _iconLayout);

            _iconLayout.GestureRecognizers.Add(_tapGestureRecognizer);
            return _iconLayout;
        }

        private void OnIconClicked(object sender, System.EventArgs e)
        {
            var selectedLayout = sender as AbsoluteLayout;
            // Searches the dictionary linearly for the entry whose layout raised the tap.
            var selectedForm = _allIcons.FirstOrDefault(i => i.Value == selectedLayout);

            _vm.Go2Form(selectedForm.Key);
        }

        protected void CurrentFormChanged()
        {
            // Content is detached while every icon is restyled and reattached at the end.
            Content = null;
            bool earlierQuestionsAnswered = true;
            foreach (var form in _allIcons)
            {
                // The flag becomes false at the first unanswered group and stays false. For A
                // answered, B current and unanswered, then C answered, A shows its status label
                // but C does not.
                earlierQuestionsAnswered &= form.Key.IsAnswered;

                var frame = form.Value.Children[0] as Frame;
                var label = form.Value.Children[1] as Label;

                if (form.Key == _vm.CurrentFormGroup)
                {
                    label.IsVisible = false;
                    frame.BackgroundColor = _vm.FormColor;
                    // A radius of half the size keeps the frame a circle: 41 gives 20.5, and 30
                    // gives 15.
                    frame.CornerRadius = IconSizeLarge / 2;
                    frame.WidthRequest = IconSizeLarge;
                    frame.HeightRequest = IconSizeLarge;

                    // Only glyph icons change font size, from 10 to 17; image icons scale with
                    // their frame.
                    if (frame.Content is Label icon)
                    {
                        icon.FontSize = 17;
                    }
                }
                else
                {
                    label.IsVisible = earlierQuestionsAnswered && form.Key.IsAnswered;
                    frame.BackgroundColor = Color.FromArgb("#CECECE");
                    frame.CornerRadius = IconSizeSmall / 2;
                    frame.WidthRequest = IconSizeSmall;
                    frame.HeightRequest = IconSizeSmall;
                    if (frame.Content is Label icon)
                    {
                        icon.FontSize = 10;
                    }
                }
            }

            Content = _mainLayout;
        }

        private void VMPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FormViewModel.CurrentFormGroup))
            {
                CurrentFormChanged();
            }
        }
    }
}
