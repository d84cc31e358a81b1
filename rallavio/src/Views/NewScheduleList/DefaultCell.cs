/*
 * DefaultCell builds one schedule-list row whose bindings expect a BlockModel as BindingContext:
 * most values come from its FirstBlock, while StartTime, EndTime and BackgroundColor are read from
 * the context itself. Tapping the row opens the first block through the supplied openAction, but
 * only when that block has details and an EventSchedule. Tapping the left icon column selects or
 * deselects the block through UpdateStatus, which calls the screen's view model via the
 * scheduleList field and then runs the block's SelectItem command. BuildTimeLine and
 * BuildFullLabel are static, so they build their views without any cell state.
 */
using CommunityToolkit.Maui.Converters;
using FFImageLoading.Maui;
using rallavio.Converters;
using rallavio.Extensions;
using rallavio.Services;
using rallavio.Util;
using rallavio.Views.Components.Program;

namespace rallavio.Views.NewScheduleList;

public class DefaultCell : ContentView
{
    private Event currentEvent;
    /// <summary>
    /// UpdateStatus reads the busy indicator and ScheduleScreen through this field, using
    /// null-conditional access.
    /// </summary>
    public ScheduleList scheduleList;
    public DefaultCell(Event currentEvent, Action<BlockItem> openAction, ScheduleList scheduleList)
    {
        this.currentEvent = currentEvent;
        this.scheduleList = scheduleList;
        Grid gridMain = new Grid
        {
            Padding = new Thickness(0, 0, 0, 0),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            ColumnSpacing = 5,
            RowSpacing = 0
        };

        // Six columns, separated by ColumnSpacing 5: the 38-wide icon column (matching the
        // AbsoluteLayout's WidthRequest), the auto-width time line, an empty 5-unit spacer, the
        // star-sized text stack, the auto-width next icon and ribbon, and a fixed 13-unit right
        // margin.
        gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38, GridUnitType.Absolute) });
        gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Absolute) });
        gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        gridMain.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(13, GridUnitType.Absolute) });
        // The second row is 1 unit tall and holds only the divider line added at the end of the
        // constructor.
        gridMain.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        gridMain.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
        gridMain.BackgroundColor = Colors.White;
        // FirstBlock is read from the BindingContext at tap time rather than captured, so a
        // recycled cell opens whatever block it currently shows; exceptions from the cast or the
        // action are swallowed by ViewUtil.ExecuteAndIgnoreExceptions.
        gridMain.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                await ViewUtil.ExecuteAndIgnoreExceptions(async () =>
                {
                    BlockItem blockItem = (this.BindingContext as BlockModel).FirstBlock;
                    if (!blockItem.HasNoDetail && blockItem.EventSchedule != null)
                    {
                        openAction(blockItem);
                    }
                });
            })
        });

        View timeLineView = BuildTimeLine();

        Label nameLabel = new Label
        {
            FontSize = AppUtil.FontSizeName,
            FontAttributes = FontAttributes.None,
            VerticalOptions = LayoutOptions.Start,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            LineBreakMode = LineBreakMode.WordWrap
        };

        // Each TextColor binding replaces the initial color once FirstBlock.TextColor delivers a
        // value; the same pattern repeats for the other labels and icons.
        nameLabel.SetBinding(Label.TextProperty, "FirstBlock.Name");
        nameLabel.SetBinding(Label.TextColorProperty, "FirstBlock.TextColor");

        Label speakersLabel = new Label
        {
            HorizontalTextAlignment = TextAlignment.Start,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.WordWrap,
            FontSize = AppUtil.FontSizeDefault,
            TextColor = AppUtil.COLOR_TEXT,
        };
        speakersLabel.SetBinding(Label.TextProperty, "FirstBlock.Speakers");
        speakersLabel.SetBinding(IsVisibleProperty, "FirstBlock.HasSpeakers");
        speakersLabel.SetBinding(Label.TextColorProperty, "FirstBlock.TextColor");

        ColorizedImage locationImage = new ColorizedImage
        {
            Source = "location_icon_white.png",
            Aspect = Aspect.AspectFit,
            Color = AppUtil.HEADER_SCHEDULE_LIST_COLOR.MultiplyAlpha(0.8f),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = AppUtil.LocationImage,
            WidthRequest = AppUtil.LocationImage
        };
        // Bound like the labels, so the faded 0.8-alpha color set above only shows until the
        // binding supplies FirstBlock.TextColor.
        locationImage.SetBinding(ColorizedImage.ColorProperty, "FirstBlock.TextColor");

        Label locationLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center,
            FontSize = AppUtil.FontSizeDefault,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR.MultiplyAlpha(0.8f),
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalTextAlignment = TextAlignment.Center
        };
        locationLabel.SetBinding(Label.TextProperty, "FirstBlock.Location");
        locationLabel.SetBinding(Label.TextColorProperty, "FirstBlock.TextColor");

        var fullLabel = BuildFullLabel(currentEvent);
        fullLabel.SetBinding(IsVisibleProperty, "FirstBlock.IsFull");

        Grid locationGrid = new Grid
        {
            ColumnSpacing = 3
        };
        locationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        locationGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        locationGrid.Add(locationImage, 0, 0);
        locationGrid.Add(locationLabel, 1, 0);
        // The whole location row, icon and text together, collapses when the block has no
        // location.
        locationGrid.SetBinding(IsVisibleProperty, "FirstBlock.HasLocation");

        Microsoft.Maui.Controls.Image nextIcon = new Microsoft.Maui.Controls.Image
        {
            Source = "next.png",
            HeightRequest = AppUtil.RightImageHeight,
            WidthRequest = AppUtil.RightImageWidth,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center,
        };
        nextIcon.SetBinding(IsVisibleProperty, "FirstBlock.NextIconVisibility");
        
        // Binding the cell's own visibility hides the entire row, divider included, for blocks
        // outside the active filter.
        this.SetBinding(IsVisibleProperty, "FirstBlock.InFilter");
        
        BoxView lineView = new()
        {
            HeightRequest = 1,
            Color = ScheduleList.PrimaryColor,
        };
        
        ColorizedImage plusIcon = new ColorizedImage
        {
            Source = "ic_plus_round.png",
            HeightRequest = AppUtil.LeftImageSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Color = Colors.White,
        };
        // Proportional position 0.5, 0.5 with auto size centers the icon in the 38-wide column;
        // all three icons share that spot, and their visibility bindings decide which appear.
        AbsoluteLayout.SetLayoutBounds(plusIcon, new Rect(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutFlags(plusIcon, AbsoluteLayoutFlags.PositionProportional);
        plusIcon.SetBinding(IsVisibleProperty, "FirstBlock.PlusIconVisibility");
        
        ColorizedImage selectedIcon = new ColorizedImage
        {
            Source = "ic_check_round.png",
            HeightRequest = AppUtil.LeftImageSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Color = Colors.White,
        };
        selectedIcon.SetBinding(IsVisibleProperty, "FirstBlock.IsSelected");
        AbsoluteLayout.SetLayoutBounds(selectedIcon, new Rect(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutFlags(selectedIcon, AbsoluteLayoutFlags.PositionProportional);

        ColorizedImage speedDateImage = new ColorizedImage
        {
            Source = "speeddate_icon.png",
            HeightRequest = AppUtil.LeftImageSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Color = Colors.White,
        };
        AbsoluteLayout.SetLayoutBounds(speedDateImage, new Rect(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));
        AbsoluteLayout.SetLayoutFlags(speedDateImage, AbsoluteLayoutFlags.PositionProportional);
        // The icon color follows the BlockModel's BackgroundColor, lightened by 0.3. Visibility
        // binds to the FirstBlock object itself, so the converter sees the whole item. It is
        // re-evaluated when FirstBlock or the context changes, not when DisplayType or
        // IsSelectable change on the same item.
        speedDateImage.SetBinding(ColorizedImage.ColorProperty, "BackgroundColor", converter: new TypeValueConverter<Color, Color>(x => x.Light(0.3)));
        speedDateImage.SetBinding(IsVisibleProperty, "FirstBlock", converter: new TypeValueConverter<BlockItem, bool>(x => x.DisplayType == "speeddate" && !x.IsSelectable));

        var timeLineStack = new StackLayout
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Fill,
            Spacing = 2,
            Padding = new Thickness(0, 10, 0, 10),
            Children =
            {
                nameLabel,
                speakersLabel,
                locationGrid
            }
        };

        // Later children draw on top, so if several bindings show icons at once, selectedIcon
        // covers plusIcon, which covers speedDateImage.
        var leftImageStackLayout = new AbsoluteLayout
        {
            WidthRequest = 38,
            Children =
            {
                speedDateImage,
                plusIcon,
                selectedIcon
            }
        };
        leftImageStackLayout.SetBinding(BackgroundColorProperty, "BackgroundColor");
        // The action depends on which icon is currently visible: plus means select, check means
        // deselect. When neither is visible, the tap does nothing.
        leftImageStackLayout.GestureRecognizers.Add(new TapGestureRecognizer()
        {
            Command = new DebounceCommand(async () =>
            {
                await ViewUtil.ExecuteAndIgnoreExceptions(async () =>
                {
                    if (plusIcon.IsVisible)
                    {
                        UpdateStatus(true);
                    }
                    else if (selectedIcon.IsVisible)
                    {
                        // The confirmation dialog appears only when the context is a BlockModel
                        // with a FirstBlock and that block is either not selectable or
                        // workshop_selection is false or missing. Example: IsSelectable true with
                        // workshop_selection true makes the inner test false, so the block is
                        // deselected without asking. Short-circuiting guarantees that blockItem is
                        // assigned whenever the dialog text uses it; the message is the localized
                        // prompt followed by StartTime, a space, Name and "?".
                        if (!((this.BindingContext as BlockModel)?.FirstBlock is BlockItem blockItem && (!blockItem.IsSelectable || !(currentEvent?.settings?.workshop_selection ?? false))) ||
                            await Application.Current.MainPage.DisplayAlert(currentEvent.GetLocalizedString("label.confirmation"),
                                $"{currentEvent.GetLocalizedString("label.confirmation-message")}{blockItem.StartTime} {blockItem.Name}?",
                                currentEvent.GetLocalizedString("button.yes"), currentEvent.GetLocalizedString("button.no")))
                        {
                            UpdateStatus(false);
                        }
                    }
                });
            })
        });

        // Column 2 stays empty as a spacer, and column 5 receives nothing but the ribbon's
        // overhang.
        gridMain.Add(leftImageStackLayout, 0, 0);
        gridMain.Add(timeLineView, 1, 0);
        gridMain.Add(timeLineStack, 3, 0);
        gridMain.Add(nextIcon, 4, 0);

        // TranslationX 18 equals ColumnSpacing 5 plus the 13-wide last column, shifting the ribbon
        // right from column 4 toward the row's right edge; TranslationY -1 lifts it by one unit.
        FavoriteRibbon ribbon = new FavoriteRibbon { TranslationX = 18, TranslationY = -1 };
        ribbon.SetBinding(IsVisibleProperty, "FirstBlock.IsFavorite");
        gridMain.Add(ribbon, 4, 0);

        // Spanning all six columns makes the 1-unit PrimaryColor line a full-width divider under
        // the row.
        gridMain.Add(lineView, 0, 1);
        Grid.SetColumnSpan(lineView, 6);

        this.Content = gridMain;
    }

    /// <summary>
    /// Because this is async void, the tap handlers cannot await it, and exceptions thrown after
    /// its first await do not pass through their ExecuteAndIgnoreExceptions wrapper. Blocks without
    /// an EventSchedule are skipped without showing the indicator.
    /// </summary>
    private async void UpdateStatus(bool status)
    {
        BlockItem blockItem = (this.BindingContext as BlockModel).FirstBlock;
        if (blockItem.EventSchedule != null)
        {
            ViewUtil.ShowIndicator(scheduleList?.indicator);
            // The indicator brackets the awaited view-model call; only a true result is then
            // forwarded to the block's BlockModel SelectItem command, with the item as parameter,
            // so the list state changes only after the update succeeds.
            var success = await scheduleList?.ScheduleScreen?.ViewModel.UpdateSelectStatus(status, blockItem.EventSchedule);
            ViewUtil.HideIndicator(scheduleList?.indicator);

            if (success && blockItem.BlockModel != null)
            {
                blockItem.BlockModel.SelectItem.Execute(blockItem);
            }
        }
    }

    /// <summary>
    /// Static and independent of bindings: the text comes from the event's "label.full" string,
    /// uppercased with the current culture, on a fixed dark red background.
    /// </summary>
    public static View BuildFullLabel(Event currentEvent)
    {
        return new Label()
        {
            BackgroundColor = Color.FromRgb(180, 0, 0),
            HorizontalOptions = LayoutOptions.End,
            Padding = new Thickness(5, 4, 5, 4),
            Margin = new Thickness(5, 0, 5, 0),
            MinimumWidthRequest = 30,
            Text = currentEvent.GetLocalizedString("label.full").ToUpper(),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            FontSize = AppUtil.FontSizeSmall,
            VerticalTextAlignment = TextAlignment.Center
        };
    }
    
    /// <summary>
    /// Builds a vertical start time / line / end time column. It binds StartTime and EndTime on the
    /// BindingContext itself rather than on FirstBlock, and it is static, so any view with a
    /// context exposing those properties can use it.
    /// </summary>
    public static View BuildTimeLine()
    {
        Label startLabel = new()
        {
            VerticalOptions = LayoutOptions.Start,
            FontSize = AppUtil.FontSizeDefault,
            FontAttributes = FontAttributes.None,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            HorizontalTextAlignment = TextAlignment.Center
        };
        startLabel.SetBinding(Label.TextProperty, "StartTime");
        startLabel.SetBinding(Label.TextColorProperty, "FirstBlock.TextColor");

        // The white initial color and 0.9 opacity stay in effect only until the TextColor binding
        // below supplies FirstBlock.TextColor.
        Label endLabel = new()
        {
            VerticalOptions = LayoutOptions.End,
            FontSize = AppUtil.FontSizeSmall,
            FontAttributes = FontAttributes.None,
            TextColor = Colors.White,
            VerticalTextAlignment = TextAlignment.End,
            HorizontalTextAlignment = TextAlignment.Center,
            Opacity = 0.9
        };
        endLabel.SetBinding(Label.TextProperty, "EndTime");
        endLabel.SetBinding(Label.TextColorProperty, "FirstBlock.TextColor");

        // FillAndExpand with MinimumHeightRequest 7 lets the 1-wide line stretch between the two
        // labels as the row grows, while keeping it at least 7 units tall.
        ContentView verticalLineImage = new()
        {
            Opacity = 0.6,
            BackgroundColor = Colors.White,
            WidthRequest = 1,
            MinimumHeightRequest = 7,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        // The line is hidden when EndTime is null, empty or whitespace, so a block with only a
        // start time shows no trailing line.
        verticalLineImage.SetBinding(IsVisibleProperty, "EndTime", converter: new TypeValueConverter<string,bool>(X => !string.IsNullOrWhiteSpace(X)));
        verticalLineImage.SetBinding(BackgroundColorProperty, "FirstBlock.TextColor");

        // The 10-unit top and bottom padding matches the text stack's padding, which keeps the
        // start time level with the block name.
        var timeLineStack = new StackLayout
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            Orientation = StackOrientation.Vertical,
            Spacing = 0,
            Padding = new Thickness(0, 10, 0, 10),
            Margin = new Thickness(5, 0, 0, 0),
            Children =
            {
                startLabel,
                verticalLineImage,
                endLabel,
            }
        };
        return timeLineStack;
    }
}
