/*
 * Renders one schedule block bound to a BlockModel. At the top is a colored header with the start
 * time, the name and an expand arrow. Below it, in order, come an empty-slot hint, the
 * EventsSelection list of BlockItems, a notice counting filtered-out items, and a prompt for
 * adding another session. Which of these show is decided by bindings that combine Expanded,
 * HasSelectedSessions, CanSelectMore, FilteredOut and InFilterCount through AllTrueValueConverter.
 * Tapping the header or the empty slot runs ToggleSelection while the enclosing CustomScrollView's
 * InvalidateMeasureCall flag is held for 200 ms. Dispose releases the selection list and drops the
 * context and list references.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls.Shapes;
using rallavio.Converters;
using rallavio.Extensions;
using rallavio.Util;
using rallavio.ViewModels;

namespace rallavio.Views.NewScheduleList;

public class SelectableCell : VerticalStackLayout, IDisposable
{
    readonly Event currentEvent;
    public ScheduleList scheduleList;
	EventsSelection eventsSelection;
    double leftMargin = 5;

    public SelectableCell(Event currentEvent, Action<BlockItem> openAction, ScheduleList scheduleList)
	{
        this.currentEvent = currentEvent;
        this.scheduleList = scheduleList;

        // The whole block, notices included, is hidden when the model's InFilter is false.
        this.SetBinding(IsVisibleProperty, "InFilter");

        var cell = new Grid {
            Padding = new Thickness(2,2,2,0),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.Red,
        };
        // There are five columns: a fixed 38-unit column 0 and a 1-unit column 2, both left empty,
        // then the auto-sized time, the star-sized name and the auto-sized arrow.
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38, GridUnitType.Absolute) });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Absolute) });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        // This binding is set on the scheduleList passed in, not on this cell, so it uses that
        // list's own context. Expanded gives padding 2,5,2,5 and collapsed gives 2,2,2,0.
        scheduleList.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty, "Expanded",
            converter: new CustomConverter<bool, Thickness>(x => new Thickness(2, x? 5 : 2, 2, x ? 5 : 0)));

        cell.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

        // The header is dimmed to 0.85 when InFilterCount is 0, that is when no item of the block
        // passes the filter.
        cell.SetBinding(OpacityProperty, "InFilterCount", converter: new TypeValueConverter<int, double>(x => x > 0 ? 1 : 0.85));
        cell.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
        {
            // The flag is raised before the toggle and cleared 200 ms later. The cast assumes the
            // BindingContext is a BlockModel.
            CustomScrollView scroll = this.GetParent<CustomScrollView>();
            scroll.InvalidateMeasureCall = true;
            (BindingContext as BlockModel).ToggleSelection.Execute(null);
            await Task.Delay(200);
            scroll.InvalidateMeasureCall = false;
        }) });

        var descriptionLabel = new Label { TextColor = Colors.White, FontSize = AppUtil.FontSizeName, FontAttributes = FontAttributes.Bold,
            Text = ScheduleList.WorkshopsTitle,
            VerticalOptions = LayoutOptions.Center, VerticalTextAlignment = TextAlignment.Center, HorizontalTextAlignment = TextAlignment.Start,
            Margin = new Thickness(2 * leftMargin, 0, 0, 0)
        };
        // Once a context is set, this binding replaces the WorkshopsTitle text given in the
        // initializer.
        descriptionLabel.SetBinding(Label.TextProperty, "Name");

        var timeSlotLabel = new Label { FontSize = AppUtil.FontSizeDefault, FontAttributes = FontAttributes.None, TextColor = Colors.White, LineBreakMode = LineBreakMode.NoWrap,
            HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(leftMargin, 0, 0, 0)
        };
        timeSlotLabel.SetBinding(Label.TextProperty, "StartTime");

        var rightImage = new Image { Source = "arrow_down_white.png", WidthRequest = AppUtil.RightImageHeight, Margin = new Thickness(10,10,10,10) };
        // The arrow points up while the block is expanded and down while it is collapsed.
        rightImage.SetBinding(Image.SourceProperty, "Expanded", converter: new CustomConverter<bool, string>(x => x ? "arrow_up_white.png" : "arrow_down_white.png"));
        // The arrow fades further, to 0.5, than the header does when nothing is in the filter.
        rightImage.SetBinding(OpacityProperty, "InFilterCount", converter: new TypeValueConverter<int, double>(x => x > 0?1:0.5));

        cell.Add(timeSlotLabel, 1);
        cell.Add(descriptionLabel, 3);
        cell.Add(rightImage,4);

        eventsSelection = new EventsSelection(currentEvent, openAction);
        // TwoWay lets the selection control write its Items back to the model's BlockItems.
        eventsSelection.SetBinding(EventsSelection.ItemsProperty,"BlockItems",BindingMode.TwoWay);

        eventsSelection.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

        var filterLabel = new Label { Text = "", TextColor = Colors.White, FontSize = AppUtil.FontSizeName, HorizontalTextAlignment = TextAlignment.Center };
        // The format string is chosen by count: a FilteredOut of 1 uses "item-outside-filter", and
        // a FilteredOut of 3 uses "items-outside-filter" with 3 formatted in.
        filterLabel.SetBinding(Label.TextProperty, "FilteredOut", converter: new TypeValueConverter<int, string>(x => string.Format(currentEvent.GetLocalizedString(x == 1 ? "item-outside-filter" : "items-outside-filter"), x)));

        var filterLabelFrame = new ContentView { Padding = new Thickness(10), Content = filterLabel, Opacity = .85 };
        filterLabelFrame.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

        // The notice shows only while the block is expanded and FilteredOut is above zero.
        MultiBinding multiBinding = new MultiBinding
        {
            Bindings = new Collection<BindingBase>
            {
                new Binding("Expanded"),
                new Binding("FilteredOut", converter: new TypeValueConverter<int, bool>(x => x > 0))
            },
            Converter = new AllTrueValueConverter()
        };
        filterLabelFrame.SetBinding(VisualElement.IsVisibleProperty, multiBinding);

        var selectSessionLabel = new Label { Text = currentEvent.GetLocalizedString("label.additional-session"), TextColor = Colors.White, FontSize = AppUtil.FontSizeName, HorizontalTextAlignment = TextAlignment.Center };
        var selectSession = new ContentView { Padding = new Thickness(10), Content = selectSessionLabel, Opacity = .85 };
        // The tap hides the prompt, marks every BlockItem visible and then expands the block, so
        // all sessions become choosable.
        selectSession.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() =>
        {
            selectSession.IsVisible = false;
            BlockModel blockModel = BindingContext as BlockModel;
            foreach (var x in blockModel.BlockItems)
            {
                x.IsVisible = true;
            }
            blockModel.Expanded = true;
        }) });

        selectSession.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

        // The prompt appears only when the block is collapsed, already has a selected session, and
        // CanSelectMore is true.
        multiBinding = new MultiBinding
        {
            Bindings = new Collection<BindingBase>
            {
                new Binding("Expanded", converter: new InverterConverter()),
                new Binding("HasSelectedSessions"),
                new Binding("CanSelectMore")
            },
            Converter = new AllTrueValueConverter()
        };
        selectSession.SetBinding(VisualElement.IsVisibleProperty, multiBinding);
                                       
        // The white background shows through the 1-unit bottom padding as a separator line under
        // each block.
        BackgroundColor = AppUtil.COLOR_WHITE;
        Padding = new Thickness(0, 0, 0, 1);
        Spacing = 0;

        Children.Add(cell);
        var emptySlotBlock = CreateEmptyBlock();
        emptySlotBlock.SetBinding(VisualElement.BackgroundColorProperty, "BackgroundColor");

        // The empty-slot hint shows when the block is collapsed, has nothing selected, and has at
        // least one item inside the filter.
        MultiBinding multiBinding2 = new MultiBinding
        {
            Bindings = new Collection<BindingBase>
            {
                new Binding("Expanded", converter: new InverterConverter()),
                new Binding("HasSelectedSessions", converter: new InverterConverter()),
                new Binding("InFilterCount",converter: new TypeValueConverter<int,bool>(x => x > 0))
            },
            Converter = new AllTrueValueConverter()
        };
        emptySlotBlock.SetBinding(VisualElement.IsVisibleProperty, multiBinding2);
        // This repeats the header tap, so touching the empty-slot hint also toggles the block.
        emptySlotBlock.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
        {
            CustomScrollView scroll = this.GetParent<CustomScrollView>();
            scroll.InvalidateMeasureCall = true;
            (BindingContext as BlockModel).ToggleSelection.Execute(null);
            await Task.Delay(200);
            scroll.InvalidateMeasureCall = false;
        }) });

        // The children stack in this order under the header: empty slot, selection list, filter
        // notice, additional-session prompt.
        Add(emptySlotBlock);
        Add(eventsSelection);
        Add(filterLabelFrame);
        Add(selectSession);
	}

    /// <summary>
    /// Places the bound Round_choice_label text in the second column, after a first column that is
    /// 55 + ScheduleListTimeSize wide and left empty.
    /// </summary>
    View CreateEmptyBlock()
    {
        var root = new Grid()
        {
            ColumnSpacing = 0,
            RowSpacing = 0,
            Padding = new Thickness(0, 0, 0, 3)
        };
        var emptySlotLabel = new Label
        {
            FontSize = AppUtil.FontSizeDefault,
            TextColor = AppUtil.COLOR_WHITE
        };
        emptySlotLabel.SetBinding(Label.TextProperty, "Round_choice_label");
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(55 + AppUtil.ScheduleListTimeSize, GridUnitType.Absolute) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

        root.Add(emptySlotLabel, 1, 0);

        return root;
    }

    /// <summary>
    /// The selection list is disposed first, then the context and list reference are cleared, so
    /// the bindings no longer resolve against the model.
    /// </summary>
    public void Dispose()
    {
        eventsSelection?.Dispose();
        BindingContext = null;
        scheduleList = null;
    }
}
