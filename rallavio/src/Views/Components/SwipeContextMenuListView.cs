using System;
using System.Collections.Generic;
using Microsoft.Maui.Devices;

namespace rallavio.Views.Components;

public class SwipeContextMenuListView : ListView, IDisposable
{
    /// <summary>
    /// Changes are pushed to every menu already created as well as used for new rows.
    /// </summary>
    public static readonly BindableProperty OpenMaxPixelProperty =
BindableProperty.Create(nameof(OpenMaxPixel),
typeof(int),
typeof(SwipeContextMenuListView), 50, BindingMode.TwoWay, propertyChanged: OnOpenMaxPixelChanged);

    public event EventHandler<ItemTappedEventArgs> ItemTapped;
    public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
    /// <summary>
    /// RecycleElement reuses cells, which is why SwipeContextMenu closes itself when its binding
    /// context changes.
    /// </summary>
    public SwipeContextMenuListView() : base(ListViewCachingStrategy.RecycleElement)
    {
        lowerAndContextMenu = new Dictionary<Element, SwipeContextMenu>();
        SelectedItem = null;
        // Native selection is cleared at once; taps are reported through this class's own
        // ItemTapped and ItemSelected instead.
        base.ItemSelected += (s, a) => SelectedItem = null;
        // I define just an ItemTemplate, I need it to be a DataTemplate where I call
        // UpperContent.CreateContent() to create a new instance of the element
        ItemTemplate = new DataTemplate(() =>
        {
            // UpperContent must be set before rows are created; its content must be a ViewCell or
            // a View, otherwise upper is null and adding the tap recognizer throws.
            var element = UpperContent.CreateContent();

            // I suppose the right element is a ViewCell always, else don't know
            View upper = (element as ViewCell)?.View ?? (element as View);

            // this is super important to trigger the events defined on the XAML
            // we have to get the upper element, that is the view we'll use to decorate
            // the memu and we copy the declared event as command on that view.
            var tgr = new TapGestureRecognizer { Command = new Command(o =>
            {
                ItemTapped?.Invoke(upper, new ItemTappedEventArgs(upper, o, 0));
                ItemSelected?.Invoke(upper, new SelectedItemChangedEventArgs(o, 0));
            })};
            // The tap's parameter is bound to the row's data item, which becomes the item in both
            // raised events.
            tgr.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            upper.GestureRecognizers.Add(tgr);

            // again, I don't know how it could be a datatemplate too,
            // so I suppose it always be a view
            var lower = LowerContent?.CreateContent() as View;

            var swipeContextMenu = new SwipeContextMenu
            {
                LowerContent = lower,
                UpperContent = upper,
                OpenMaxPixel = OpenMaxPixel,
                ThreshholdPixel = ThreshholdPixel
            };
            // On Android, pull-to-refresh is switched off during a swipe and restored to the value
            // last set through IsPullToRefreshEnabled.
            swipeContextMenu.OnSwipeStarted += (s, a) =>
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                    base.IsPullToRefreshEnabled = false;
            };
            swipeContextMenu.OnSwipeStopped += (s, a) =>
            {
                if (DeviceInfo.Platform == DevicePlatform.Android)
                    base.IsPullToRefreshEnabled = _isPullToRefreshEnabled;
            };
            // Only rows with a lower view are tracked, so OpenContextMenu, SwipeComplete and pixel
            // updates cannot reach rows without one.
            if (lower != null)
                lowerAndContextMenu.Add(lower, swipeContextMenu);
            return new ContextMenuViewCell { View = swipeContextMenu };
        });
    }

    public void Dispose()
    {
        foreach (var menu in lowerAndContextMenu.Values)
        {
            menu.Dispose();
        }
    }

    private bool _isPullToRefreshEnabled;
    /// <summary>
    /// The requested value is remembered separately so it can be restored after a swipe disables
    /// pull-to-refresh.
    /// </summary>
    public new bool IsPullToRefreshEnabled
    {
        get
        {
            return _isPullToRefreshEnabled;
        }
        set
        {
            base.IsPullToRefreshEnabled = value;
            _isPullToRefreshEnabled = value;
        }
    }

    // This code forces the un-clickable view to reopen
    // when clicking somewhere else
    public void SwipeComplete()
    {
        // Sends a Completed pan to every row still marked as swiping so it snaps open or closed
        // and raises swipe-stopped.
        foreach (var lowerMenu in lowerAndContextMenu)
        {
            if (lowerMenu.Value.IsSwiping)
                lowerMenu.Value.OnPanUpdate(lowerMenu.Value.UpperContent, new PanUpdatedEventArgs(Microsoft.Maui.GestureStatus.Completed, 0));
        }
    }

    public void OpenContextMenu(Element itemOnLowerContent, bool isOpen = false)
    {
        if (itemOnLowerContent == null)
            return;
        // It may look weird if the itemOnLowerContent parameter is from a deeper level,
        // to cover that case, can use this hack to find the right menu.
        var elementOnLowerContent = itemOnLowerContent;
        // Walks up the parents until an element registered as a lower view is found; if none is,
        // nothing changes.
        while (!lowerAndContextMenu.ContainsKey(elementOnLowerContent) && elementOnLowerContent.Parent != null)
            elementOnLowerContent = elementOnLowerContent.Parent;
        if (lowerAndContextMenu.ContainsKey(elementOnLowerContent))
            lowerAndContextMenu[elementOnLowerContent].IsOpen = isOpen;
    }


    public DataTemplate UpperContent { get; set; }
    public DataTemplate LowerContent { get; set; }


    private static void OnOpenMaxPixelChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (oldValue != newValue)
        {
            (bindable as SwipeContextMenuListView).OpenMaxPixel = (int)newValue;
        }
    }

    public int OpenMaxPixel
    {
        get => (int)GetValue(OpenMaxPixelProperty);
        set
        {
            SetValue(OpenMaxPixelProperty, value);
            foreach (var menu in lowerAndContextMenu.Values)
            {
                menu.OpenMaxPixel = value;
            }
        }
    }

    public static readonly BindableProperty ThreshholdPixelProperty =
BindableProperty.Create(nameof(ThreshholdPixel),
typeof(int),
typeof(SwipeContextMenuListView), 10, BindingMode.TwoWay, propertyChanged: OnThreshholdPixelChanged);

    private static void OnThreshholdPixelChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (oldValue != newValue)
        {
            (bindable as SwipeContextMenuListView).ThreshholdPixel = (int)newValue;
        }
    }

    public int ThreshholdPixel
    {
        get => (int)GetValue(ThreshholdPixelProperty);
        set
        {
            SetValue(ThreshholdPixelProperty, value);
            foreach (var menu in lowerAndContextMenu.Values)
            {
                menu.ThreshholdPixel = value;
            }
        }
    }

    protected Dictionary<Element, SwipeContextMenu> lowerAndContextMenu;
}
