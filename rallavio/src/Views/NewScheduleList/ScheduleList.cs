/*
 * Shows one day's programme as a stack of cells inside a scroll view, wrapped in a pull-to-refresh
 * view, with a spinner laid over it in the same grid. LoadModels disposes the old cells, gives
 * each model the current Filter, builds a cell for it through CreateCell and remembers the cell of
 * the current block so ScrollToCurrentEvent can jump to it. Later Filter changes are pushed into
 * the loaded models without rebuilding any cell. Dispose releases the cells, the models and the
 * screen reference.
 */
using System.Windows.Input;
using rallavio.Util;

namespace rallavio.Views.NewScheduleList;

/// <summary>
/// The programme of one day as a pull-to-refresh column of cells, one per block; the cell type
/// follows the kind of block. The bound filter is passed to every block. The colours and the
/// workshops title are static because the blocks and cells read them without a list at hand.
/// </summary>
public class ScheduleList : ContentView, IDisposable
{
    /// <summary>
    /// Every constructor overwrites both colours, so all readers get the colours of the list built
    /// last.
    /// </summary>
    public static Color PrimaryColor { get; set; }
    public static Color SecondaryColor { get; set; }
    public static string WorkshopsTitle => MessageUtil.getValue("label.workshops");

    /// <summary>
    /// A new value reaches already loaded models through ApplyFilter; models loaded later get it in
    /// LoadModels.
    /// </summary>
    public static readonly BindableProperty FilterProperty = BindableProperty.Create(nameof(Filter), typeof(ScheduleFilterModel), typeof(ScheduleList),
        propertyChanged: (bindable, oldValue, newValue) => ((ScheduleList)bindable).ApplyFilter());

    public ScheduleFilterModel Filter
    {
        get => (ScheduleFilterModel)GetValue(FilterProperty);
        set => SetValue(FilterProperty, value);
    }

    public ScheduleScreen ScheduleScreen { get; private set; }
    public EventParticipant OnBehalf { get; }
    public bool FilterDisplayCategoryItems { get; set; } = true;
    public RefreshView RefreshLayout { get; }
    /// <summary>
    /// Starts hidden and lies over the refresh view in the same Grid cell; nothing in this class
    /// shows it.
    /// </summary>
    public ActivityIndicator indicator = new ActivityIndicator { IsVisible = false, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

    /// <summary>
    /// Forwards to the RefreshView, so a pull runs whatever command the owner sets here.
    /// </summary>
    public ICommand RefreshCommand
    {
        get => RefreshLayout.Command;
        set => RefreshLayout.Command = value;
    }

    readonly Event currentEvent;
    readonly CustomScrollView scrollView;
    readonly VerticalStackLayout cells = new VerticalStackLayout { Spacing = 0 };
    /// <summary>
    /// Kept after loading so ApplyFilter can reach every model.
    /// </summary>
    List<BlockModel> models = new List<BlockModel>();
    /// <summary>
    /// The whole programme, handed to display-category cells and to the detail screen.
    /// </summary>
    EventScheduleResult all;
    View currentCell;

    public ScheduleList(Event currentEvent, ScheduleScreen scheduleScreen, EventParticipant onBehalf)
    {
        this.currentEvent = currentEvent;
        ScheduleScreen = scheduleScreen;
        OnBehalf = onBehalf;
        PrimaryColor = currentEvent.PrimaryColor;
        SecondaryColor = currentEvent.SecondaryColor;

        scrollView = new CustomScrollView { Content = cells };
        RefreshLayout = new RefreshView { Content = scrollView, RefreshColor = currentEvent.PrimaryColor };
        Content = new Grid { Children = { RefreshLayout, indicator } };
    }

    /// <summary>
    /// Replaces the cells with one per model; current is the block ScrollToCurrentEvent goes to.
    /// </summary>
    public Task LoadModels(IEnumerable<BlockModel> blockModels, BlockModel current, EventScheduleResult all)
    {
        // Stored before any cell is created because CreateCell passes it on.
        this.all = all;
        ClearCells();
        models = blockModels.ToList();
        // If current is null or not among the new models, this stays null and ScrollToCurrentEvent
        // does nothing.
        currentCell = null;
        foreach (var model in models)
        {
            model.Filter = Filter;
            var cell = CreateCell(model);
            cells.Add(cell);
            if (model == current)
                currentCell = cell;
        }
        // All work above is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }

    /// <summary>
    /// The first matching test wins: a model with a Meeting always gets a MeetingCell, even if it
    /// is also a round. Display-category cells bind to FirstBlock, the others to the model. With
    /// FilterDisplayCategoryItems false, a block with a display category falls through to
    /// DefaultCell.
    /// </summary>
    View CreateCell(BlockModel model)
    {
        View cell;
        object context = model;
        if (model.Meeting != null)
            cell = new MeetingCell(currentEvent);
        else if (model.IsDisplayCategory)
        {
            cell = new MultiDisplayCategoryCell(currentEvent, all, ScheduleScreen);
            context = model.FirstBlock;
        }
        else if (model.IsRound)
            cell = new SelectableCell(currentEvent, OpenDetailAction, this);
        else if (model.FirstBlock.DisplayType == "break")
            cell = new BreakCell(currentEvent, OpenDetailAction);
        else if (model.FirstBlock.IsTask)
            cell = new TaskCell(currentEvent, OpenDetailAction);
        else if (FilterDisplayCategoryItems && !string.IsNullOrWhiteSpace(model.FirstBlock.DisplayCategory))
        {
            cell = new DisplayCategoryCell(currentEvent, OpenDetailAction);
            context = model.FirstBlock;
        }
        else
            cell = new DefaultCell(currentEvent, OpenDetailAction, this);
        cell.BindingContext = context;
        return cell;
    }

    /// <summary>
    /// Opens the detail screen of the block's session, with the whole programme and, when acting
    /// for someone, that participant.
    /// </summary>
    public async void OpenDetailAction(BlockItem blockItem)
    {
        // Passes the block's EventSchedule as the session to show, and OnBehalf, which may be
        // null.
        await App.PushAsync(new ProgramItemDetailScreen(currentEvent, blockItem.EventSchedule, all, blockItem, OnBehalf), true);
    }

    public Task ScrollToCurrentEvent()
    {
        // Puts the remembered cell at the top of the view without animation.
        return currentCell == null ? Task.CompletedTask : scrollView.ScrollToAsync(currentCell, ScrollToPosition.Start, false);
    }

    void ApplyFilter()
    {
        foreach (var model in models)
        {
            model.Filter = Filter;
        }
    }

    void ClearCells()
    {
        // Only cells that implement IDisposable are disposed; all cells are then removed.
        foreach (var cell in cells.Children.OfType<IDisposable>())
        {
            cell.Dispose();
        }
        cells.Clear();
    }

    public void Dispose()
    {
        ClearCells();
        models.Clear();
        // After this, CreateCell would hand a null screen to display-category cells.
        ScheduleScreen = null;
    }
}
