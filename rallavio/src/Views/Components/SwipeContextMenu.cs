/*
 * Implements a swipe-to-reveal row: a grid with an upper view stacked over a lower view.
 * Horizontal pans slide the upper view aside by up to a set number of pixels, which exposes the
 * lower view. SwipeContextMenu owns the layout and layering, and it forwards its swipe settings
 * and events to a ContextMenuGestureRecognizer. The recognizer turns pan deltas into animated
 * translations and decides on release whether the view snaps open or closed. The open state lives
 * only in the recognizer, so the menu must create the recognizer before any property is set.
 */
using System;
using System.Linq;
using Microsoft.Maui.Devices;


namespace rallavio.Views.Components;

public class SwipeContextMenu : Grid, IDisposable
{
    /// <summary>
    /// The change handler walks up the parent chain to the nearest SwipeContextMenu, the element
    /// itself included, and copies the value into its BlockSwipe, so a control nested inside a row
    /// can block swiping for that row.
    /// </summary>
    public static readonly BindableProperty BlockSwipeProperty = BindableProperty.Create(nameof(BlockSwipe), typeof(bool), typeof(SwipeContextMenu), false, BindingMode.TwoWay, propertyChanged: (o, oldValue, newValue) =>
    {
        var cm = FindSwipeContextMenu(o as Element);
        if (cm != null)
            cm.BlockSwipe = (bool)newValue;
    });

    protected ContextMenuGestureRecognizer _rg;

    /// <summary>
    /// Builds a light-gray strip whose star-sized first column pushes a 35-wide favorite button to
    /// the right edge. When a binding path is given, the button's selected state follows it. Clicks
    /// are handed to the callback, which may be null.
    /// </summary>
    public static Grid GetFavoriteContextMenu(Action<object, TappedEventArgs> onFavoClick, string nameOfSelectedBinding = null)
    {
        var oneFavorite = new FavoriteButton { HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Fill, WidthRequest = 35 };
        if (!string.IsNullOrWhiteSpace(nameOfSelectedBinding))
            oneFavorite.SetBinding(FavoriteButton.SelectedProperty, nameOfSelectedBinding);
        oneFavorite.Clicked += (sender, e) => onFavoClick?.Invoke(sender, e);
        Grid.SetColumn(oneFavorite, 1);
        Grid.SetRow(oneFavorite, 0);

        var menu = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = Colors.LightGray,
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto } },
            Padding = 10
        };
        menu.Children.Add(oneFavorite);
        return menu;
    }

    public SwipeContextMenu()
    {
        // The recognizer is created first because every swipe property and event below forwards to
        // it.
        _rg = new ContextMenuGestureRecognizer();
        VerticalOptions = LayoutOptions.Start;
        HorizontalOptions = LayoutOptions.Fill;
        BackgroundColor = Colors.Green;
    }
    public void Dispose()
    {
        _rg.Dispose();
        _rg = null;
    }

    public event EventHandler? OnSwipeStarted
    {
        add { _rg.OnSwipeStarted += value; }
        remove { _rg.OnSwipeStarted -= value; }
    }
    public event EventHandler? OnSwipeStopped
    {
        add { _rg.OnSwipeStopped += value; }
        remove { _rg.OnSwipeStopped -= value; }
    }

    public bool IsSwiping => _rg.IsSwiping;

    public OpenDirectionEnum OpenDirection
    {
        get => _rg.OpenDirection;
        set => _rg.OpenDirection = value;
    }

    public bool IsOpen
    {
        get => _rg.IsOpen;
        set => _rg.IsOpen = value;
    }

    public int OpenMaxPixel
    {
        get => _rg.OpenMaxPixel;
        set => _rg.OpenMaxPixel = value;
    }

    public int ThreshholdPixel
    {
        get => _rg.ThreshholdPixel;
        set => _rg.ThreshholdPixel = value;
    }

    protected static SwipeContextMenu FindSwipeContextMenu(Element element)
    {
        while (element != null)
        {
            if (element is SwipeContextMenu)
                return element as SwipeContextMenu;

            element = element.Parent;
        }
        return null;
    }

    public bool BlockSwipe
    {
        // Checks for a missing recognizer, so this property still reads false and ignores writes
        // after Dispose.
        get => _rg != null && _rg.BlockSwipe;
        set
        {
            if (_rg != null)
                _rg.BlockSwipe = value;
        }
    }
    private View _upperContent;
    public View UpperContent
    {
        get => _upperContent;
        set
        {
            if (_upperContent != null && Children.Contains(_upperContent))
                Children.Remove(_upperContent);

            _upperContent = value;

            if (_upperContent == null)
                return;

            // Only on Android is the recognizer attached to the view; elsewhere pan input reaches
            // it solely through the public OnPanUpdate.
            if (DeviceInfo.Platform == DevicePlatform.Android)
                _upperContent.GestureRecognizers.Add(_rg);

            _rg.UpperView = _upperContent;
            // ZIndex 99 over the lower view's 0 keeps the upper view on top, so the lower view
            // shows only where the upper view has slid away.
            _upperContent.ZIndex = 99;
            if (_lowerContent != null)
                _lowerContent.ZIndex = 0;
            Children.Add(_upperContent);
        }
    }
    private View _lowerContent;
    public View LowerContent
    {
        get => _lowerContent;
        set
        {
            if (_lowerContent != null && Children.Contains(_lowerContent))
                Children.Remove(_lowerContent);

            _lowerContent = value;

            if (_lowerContent == null)
                return;

            _lowerContent.ZIndex = 0;

            // Inserting at index 0 puts the lower view first among the children, beneath the upper
            // view.
            Children.Insert(0, _lowerContent);

            if (_upperContent != null)
                _upperContent.ZIndex = 99;
        }
    }
    protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
    {
        var baseRequest = base.OnMeasure(widthConstraint, heightConstraint);

        // The height is the larger of the grid's own request and the upper view's; the width and
        // minimum width come from the grid.
        var measureMenuRequest = _upperContent.Measure(widthConstraint, heightConstraint);
        var newHeight = Math.Max(measureMenuRequest.Height, baseRequest.Request.Height);

        return new SizeRequest(new Size(baseRequest.Request.Width, newHeight), new Size(baseRequest.Minimum.Width, newHeight));
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();
        // close the menu if the bound data changes
        _rg.CloseMenu();
    }

    public void OnPanUpdate(object source, PanUpdatedEventArgs args)
    {
        if (BlockSwipe)
            return;
        _rg.OnPanUpdate(source, args);
    }
}

public class ContextMenuGestureRecognizer : PanGestureRecognizer, IDisposable
{
    public View UpperView { get; set; }
    public bool IsSwiping { get; protected set; }

    public bool BlockSwipe { get; set; }

    public ContextMenuGestureRecognizer()
    {
        // With these defaults, the Right direction slides the upper view toward negative X by up
        // to 50 pixels, and a release past 5 pixels opens it.
        this.PanUpdated += OnPanUpdate;
        OpenMaxPixel = 50;
        ThreshholdPixel = 5;
        OpenDirection = OpenDirectionEnum.Right;
    }
    public void Dispose()
    {
    }

    public event EventHandler? OnSwipeStarted;
    public event EventHandler? OnSwipeStopped;

    public int OpenMaxPixel { get; set; }
    public int ThreshholdPixel { get; set; }

    public OpenDirectionEnum OpenDirection { get; set; }

    private bool _isOpen;
    public bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Changing the state reuses the release logic with threshold 0. A closed view at rest
            // meets that threshold and animates fully open, while an open one animates back to 0.
            // No swipe-stop event is raised.
            if (value != _isOpen)
                FinishMoving(UpperView);
        }
    }

    protected double baseX, baseY;
    public void OnPanUpdate(object source, PanUpdatedEventArgs args)
    {
        if (BlockSwipe)
            return;

        View view = source as View;
        // OnSwipeStarted fires once per gesture, on the first update while IsSwiping is false;
        // only FinishMoving with a nonzero threshold resets it.
        if (!IsSwiping)
        {
            OnSwipeStarted?.Invoke(this, EventArgs.Empty);
            IsSwiping = true;
        }
        double offset;
        switch (args.StatusType)
        {
            case Microsoft.Maui.GestureStatus.Running:
                // newX is the movement since the previous update, because baseX holds the last
                // TotalX.
                var newX = args.TotalX - baseX;

                if (OpenDirection == OpenDirectionEnum.Left && (newX >= 0 || newX <= OpenMaxPixel))
                {
                    // The Left direction clamps to [0, OpenMaxPixel]. With OpenMaxPixel 50, a
                    // closed menu dragged to TotalX 30 moves to 30, and an open one dragged back
                    // to TotalX -20 moves to 50 - 20 = 30.
                    offset = Math.Max(Math.Min(_isOpen ? OpenMaxPixel + args.TotalX : args.TotalX, OpenMaxPixel), 0);
                    view.TranslateTo(offset, 0, 250);
                }
                else if (OpenDirection == OpenDirectionEnum.Right && (newX <= 0 || newX >= -OpenMaxPixel))
                {
                    // Clamps the slide to [-OpenMaxPixel, 0]; with OpenMaxPixel 50, TotalX -80
                    // gives -50 and TotalX 20 gives -30 for an open menu, sliding back from the open
                    // position; for a closed menu it gives 0.
                    offset = Math.Min(Math.Max(_isOpen ? -OpenMaxPixel + args.TotalX : args.TotalX, -OpenMaxPixel), 0);
                    view.TranslateTo(offset, 0, 250);
                }
                break;
            case Microsoft.Maui.GestureStatus.Completed:
            case Microsoft.Maui.GestureStatus.Canceled:
                // On release, the configured threshold decides whether the view snaps open or
                // shut.
                FinishMoving(view, ThreshholdPixel);
                break;
        }
        baseX = args.TotalX;
    }

    public void CloseMenu()
    {
        // Jumps straight back to 0 without animation and clears the open flag, leaving IsSwiping
        // as it was.
        if (UpperView != null)
            UpperView.TranslationX = 0;
        _isOpen = false;
    }
    protected void FinishMoving(View component, int threshHold = 0)
    {
        // A nonzero threshold marks the end of a real gesture, so only then is swiping cleared and
        // OnSwipeStopped raised.
        if (threshHold != 0)
        {
            IsSwiping = false;
            OnSwipeStopped?.Invoke(this, EventArgs.Empty);
        }
        if (component == null)
            return;
        if (OpenDirection == OpenDirectionEnum.Left)
        {
            // An open view always closes here; a closed one opens only when dragged right by at
            // least the threshold.
            if (!_isOpen && component.TranslationX >= threshHold)
            {
                component.TranslateTo(component.TranslationX < 0 ? -OpenMaxPixel : OpenMaxPixel, 0, 250);
                _isOpen = true;
            }
            else
            {
                component.TranslateTo(0, 0, 250);
                _isOpen = false;
            }
        }
        else if (OpenDirection == OpenDirectionEnum.Right)
        {
            // Example with OpenMaxPixel 50 and threshold 5: a closed view released at -3 snaps
            // back to 0, and one released at -12 snaps to -50. An open view always snaps closed.
            if (!_isOpen && component.TranslationX <= -threshHold)
            {
                component.TranslateTo(-OpenMaxPixel, 0, 250);
                _isOpen = true;
            }
            else
            {
                component.TranslateTo(0, 0, 250);
                _isOpen = false;
            }
        }
    }
}

/// <summary>
/// Adds nothing to ViewCell; it serves only as the cell type that holds the menu.
/// </summary>
public class ContextMenuViewCell : ViewCell
{
    public ContextMenuViewCell()
    {

    }
}
