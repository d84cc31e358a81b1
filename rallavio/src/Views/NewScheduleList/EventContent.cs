/*
 * Builds one schedule row: a tappable card whose labels, icons and visibility all bind to a
 * BlockItem given later as BindingContext. The constructor styles the outer frame and wires the
 * row tap, then CreateNormalBlock lays out a one-row grid with a selection icon, a start/end time
 * column, a details block and a trailing arrow with a favorite ribbon. Tapping the selection icon
 * runs UpdateStatus, which climbs to the enclosing SelectableCell to reach the schedule screen's
 * view model and records the choice. Dispose clears the BindingContext, which detaches every
 * binding set here.
 */
using Microsoft.Maui.Controls;
using rallavio.Converters;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.Views.Components.Program;
using Color = Microsoft.Maui.Graphics.Color;
using Grid = Microsoft.Maui.Controls.Grid;

namespace rallavio.Views.NewScheduleList;

public class EventContent : ContentView, IDisposable
{
    /// <summary>
    /// Root layout of the row; CreateNormalBlock fills it and sets it as Content.
    /// </summary>
    private Grid _grid;

    /// <summary>
    /// Base horizontal gap: the time stack and arrow use it once, the details grid twice (10).
    /// </summary>
    private double leftMargin = 5;

    public EventContent(Event currentEvent, Action<BlockItem> openAction, BlockItem blockItem)
    {
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Start;
        // The grey shows only through the 1-unit Padding around the white _grid, so it acts as a
        // thin border line.
        BackgroundColor = Color.FromArgb("#777777");
        _grid = new Grid
        {
            ColumnSpacing = 0,
            RowSpacing = 0,
            BackgroundColor = Colors.White
        };
        // Hidden rows keep their place in the parent list but take no space.
        this.SetBinding(IsVisibleProperty, nameof(BlockItem.IsVisible));
        GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                // For an EmptyBlockItem context a tap toggles selection through its BlockModel
                // instead of opening the item.
                if (BindingContext is EmptyBlockItem)
                {
                    ((BindingContext as BlockItem)!).BlockModel.ToggleSelection.Execute(null);
                    return;
                }

                openAction((BindingContext as BlockItem)!);
            })
        });
        CreateNormalBlock(currentEvent);
    }

    public void CreateNormalBlock(Event currentEvent)
    {
        // Columns: 0 is a fixed 35 for the selection icon, 1 is the time stack, 2 is an empty
        // 5-unit gap, 3 sizes to the details and 4 holds the arrow. The two star columns split
        // what is left equally: at width 375 with details 200 wide, 375-35-5-200 = 135, so each
        // gets 67.5.
        _grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(35)});
        _grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        _grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(5)});
        _grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Auto)});
        _grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
        _grid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});
        // The bottom border is drawn only when the next item is hidden, so two visible rows in a
        // row share one divider line instead of drawing two.
        this.SetBinding(PaddingProperty, nameof(BlockItem.NextItemVisible), converter: new CustomConverter<bool, Thickness>(b => new Thickness(1,1,1, !b ? 1 : 0)));

        #region Time label

        // Start time sits at the top of the time column and end time at the bottom, with the
        // vertical line between them.
        var timestart = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            FontAttributes = FontAttributes.None,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.NoWrap
        };

        timestart.SetBinding(Label.TextProperty, nameof(BlockItem.StartTime));

        Label timeEnd = new Label
        {
            VerticalOptions = LayoutOptions.End,
            Opacity = 0.9,
            FontSize = AppUtil.FontSizeSmall,
            FontAttributes = FontAttributes.None,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            VerticalTextAlignment = TextAlignment.End,
            HorizontalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.NoWrap
        };

        timeEnd.SetBinding(Label.TextProperty, nameof(BlockItem.EndTime));

        #endregion

        #region Name label

        var nameLabel = new Label
        {
            FontSize = AppUtil.FontSizeName,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR
        };

        nameLabel.SetBinding(Label.TextProperty, nameof(BlockItem.Name));

        #endregion

        #region Label speakers

        var labelSpeakers = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            HorizontalOptions = LayoutOptions.Start
        };

        // Speakers text collapses entirely when HasSpeakers is false, pulling the location row up.
        labelSpeakers.SetBinding(Label.TextProperty, nameof(BlockItem.Speakers));
        labelSpeakers.SetBinding(IsVisibleProperty, nameof(BlockItem.HasSpeakers));

        #endregion

        #region Loaction

        ColorizedImage locationIcon = new ColorizedImage()
        {
            Source = "location_icon_white.png",
            Aspect = Aspect.AspectFit,
            Color = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center,
            HeightRequest = AppUtil.LocationImage,
            WidthRequest = AppUtil.LocationImage
        };
        var labelLocation = new Label
        {
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = AppUtil.FontSizeDefault,
            TextColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR
        };

        labelLocation.SetBinding(Label.TextProperty,nameof(BlockItem.Location));

        #endregion

        #region Image
        var startRecordingIcon = new ColorizedImage()
        {
            Source = "white_next.png", HeightRequest = AppUtil.RightImageHeight, HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Center, Color = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            Margin = new Thickness(leftMargin, 0, 10, 0)
        };
        // The arrow appears only for items that have a detail view, i.e. when HasNoDetail is
        // false.
        startRecordingIcon.SetBinding(IsVisibleProperty, nameof(BlockItem.HasNoDetail),
                converter: new TypeValueConverter<bool, bool>(X => !X));
        #endregion
        // The full badge is built from the event and shown in the location row only when IsFull is
        // true.
        var isFull = DefaultCell.BuildFullLabel(currentEvent);
        isFull.SetBinding(IsVisibleProperty, nameof(BlockItem.IsFull));
        
        
        // Three auto-height rows: name and speakers span all three columns, while the last row
        // holds the location icon, location text and the full badge.
        var searchGrid = new Grid
        {
            VerticalOptions = LayoutOptions.Start,
            HorizontalOptions = LayoutOptions.Fill,
            RowSpacing = 2,
            Padding = new Thickness(0, 10, 0, 10),
            Margin = new Thickness(leftMargin * 2, 0, 0, 0),
            ColumnSpacing = 3
        };
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(AppUtil.LocationImage) });
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

        searchGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        searchGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        searchGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });


        searchGrid.AddWithSpan(nameLabel, 0, 0, 1, 3);
        searchGrid.AddWithSpan(labelSpeakers, 1, 0, 1, 3);
        searchGrid.Add(locationIcon, 0, 2);
        searchGrid.Add(labelLocation, 1, 2);
        searchGrid.Add(isFull, 2, 2);
        locationIcon.SetBinding(IsVisibleProperty, nameof(BlockItem.HasLocation));
        labelLocation.SetBinding(IsVisibleProperty, nameof(BlockItem.HasLocation));


        // A 1-unit-wide vertical line between the start and end times; it stretches with the row
        // but keeps at least 7 units of height.
        var detailContent = new ContentView
        {
            Opacity = 0.6,
            BackgroundColor = AppUtil.HEADER_SCHEDULE_LIST_COLOR,
            WidthRequest = 1,
            MinimumHeightRequest = 7,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.FillAndExpand
        };
        var grid = new StackLayout
        {
            Spacing = 0,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Padding = new Thickness(0, 10, 0, 10),
            Margin = new Thickness(leftMargin, 0, 0, 0),
            Children =
            {
                timestart,
                detailContent,
                timeEnd
            }
        };
        var plusImage = new ColorizedImage()
        {
            Source = "ic_plus_round.png",
            HeightRequest = AppUtil.LeftImageSize,
            WidthRequest = AppUtil.LeftImageSize,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Color = Colors.White
        };
        // One image switches source by state: the plus icon while the item can be added, the check
        // icon once it is not.
        plusImage.SetBinding(Image.SourceProperty, "PlusIconVisibility",
            converter: new CustomConverter<bool, string>(b => b ? "ic_plus_round.png" : "ic_check_round.png"));
        // Binding to "." hands the whole BlockItem to the converter, so visibility can depend on
        // two properties at once: shown if the plus applies or the item is already selected,
        // hidden when no context is set.
        plusImage.SetBinding(IsVisibleProperty, ".",
            converter: new CustomConverter<BlockItem, bool>(b => b != null && (b.PlusIconVisibility || b.IsSelected)));
        
        var plusImageLayout = new ContentView()
        {
            Content = plusImage
        };
        // The icon cell takes its background from the item, so the left edge can reflect the
        // item's state.
        plusImageLayout.SetBinding(BackgroundColorProperty, nameof(BlockItem.BackgroundColor));

        plusImageLayout.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new DebounceCommand(async () =>
            {
                // Only selectable items react, and only when the event enables workshop selection;
                // "== true" treats a missing settings object or flag as disabled.
                if (BindingContext is BlockItem b && b.IsSelectable &&
                    currentEvent?.settings?.workshop_selection == true)
                {
                    // Adding needs no confirmation; removing asks first, with the item's start
                    // time and name appended to the localized question, and goes ahead only on
                    // yes.
                    if (b.PlusIconVisibility)
                    {
                        UpdateStatus(true);
                    }
                    else
                    {
                        var change = await Application.Current?.MainPage.DisplayAlert(
                            currentEvent.GetLocalizedString("label.confirmation"),
                            currentEvent.GetLocalizedString("label.confirmation-message") +
                            b.StartTime + " " + b.Name + "?",
                            currentEvent.GetLocalizedString("button.yes"),
                            currentEvent.GetLocalizedString("button.no"));
                        if (change)
                        {
                            UpdateStatus(false);
                        }
                    }
                }
            })
        });

        // Add(view, column) with no row defaults to row 0, the grid's only row.
        _grid.Add(plusImageLayout, 0, 0);
        _grid.Add(grid, 1);
        _grid.Add(searchGrid, 3);
        _grid.Add(startRecordingIcon, 4);

        var favoriteRibbon = new FavoriteRibbon
        {
            TranslationX = 2,
            TranslationY = -1,
        };
        favoriteRibbon.SetBinding(IsVisibleProperty, nameof(BlockItem.IsFavorite));


        // The ribbon shares column 4 with the arrow and overlays it, nudged 2 right and 1 up
        // toward the corner.
        _grid.Add(favoriteRibbon, 4, 0);

        // The inner grid gets the same padding rule as the frame, so its content also shifts up by
        // 1 when the bottom border is dropped.
        _grid.SetBinding(PaddingProperty, nameof(BlockItem.NextItemVisible), converter: new CustomConverter<bool, Thickness>(b => new Thickness(1,1,1, !b ? 1 : 0)));

        Content = _grid;
    }

    /// <summary>
    /// Setting BindingContext to null releases the BlockItem from every binding and gesture closure
    /// that reads it.
    /// </summary>
    public void Dispose()
    {
        BindingContext = null;
    }

    /// <summary>
    /// Does nothing unless both a BlockItem context and a parent SelectableCell with a schedule
    /// screen exist. It shows the list's busy indicator while the view model call runs, and only a
    /// true result executes SelectItem on the block model. Being async void, callers start it
    /// without waiting for it.
    /// </summary>
    private async void UpdateStatus(bool status)
    {
        var parent = this.GetParent<SelectableCell>();
        var page = parent?.scheduleList?.ScheduleScreen;
        var item = BindingContext as BlockItem;
        if (item != null && page != null)
        {
            ViewUtil.ShowIndicator(parent?.scheduleList?.indicator);
            var startRecording = await page.ViewModel.UpdateSelectStatus(status, item.EventSchedule);
            ViewUtil.HideIndicator(parent?.scheduleList?.indicator);
            if (startRecording && item.BlockModel != null)
            {
                item.BlockModel.SelectItem.Execute(item);
            }
        }
    }
}
