/*
 * Stacks one EventContent cell for each BlockItem in the bound collection, in an order that
 * depends on whether the BindingContext is a round BlockModel. While building the cells, it links
 * each item to the next one in that order through NextItem. Dispose disposes the items, clears the
 * Items property and the binding contexts, and disposes any child views that are disposable, so
 * the owner calls it when the list is thrown away.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace rallavio.Views.NewScheduleList
{
    public class EventsSelection : VerticalStackLayout, IDisposable
    {

        public static readonly BindableProperty ItemsProperty = BindableProperty.Create("Items", typeof(ObservableCollection<BlockItem>), typeof(EventsBar), new ObservableCollection<BlockItem>(), BindingMode.OneWay, propertyChanged: OnStateChanged);

        Event currentEvent;
        EventScheduleResult all;
        Action<BlockItem> openAction;

        /// <summary>
        /// Sends values set by binding through the Items setter so the cells are rebuilt.
        /// </summary>
        static void OnStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EventsSelection)bindable).Items = (ObservableCollection<BlockItem>)newValue;
        }

        public EventsSelection(Event currentEvent, Action<BlockItem> openAction)
        {
            this.currentEvent = currentEvent;
            this.openAction = openAction;
            Spacing = 0;
            HorizontalOptions = LayoutOptions.Fill;
            Padding = new Thickness(3, 0, 3, 3);
        }

        public ObservableCollection<BlockItem> Items
        {
            get => (ObservableCollection<BlockItem>)GetValue(ItemsProperty);
            set
            {
                SetValue(ItemsProperty, value);
                Children.Clear();
                if (value != null)
                {
                    List<BlockItem> sortedList;
                    // Rounds sort by Order first and other blocks by StartTime first, with Name
                    // and Id settling ties; for example, in a non-round block two items with equal
                    // StartTime and Order 2 and 1 are shown as 1, then 2.
                    if(BindingContext is BlockModel block && block.IsRound)
                    {
                        sortedList = value.OrderBy(x => x.Order).ThenBy(x => x.StartTime).ThenBy(x => x.Name).ThenBy(x => x.Id).ToList();
                    }
                    else
                    {
                        sortedList = value.OrderBy(x => x.StartTime).ThenBy(x => x.Order).ThenBy(x => x.Name).ThenBy(x => x.Id).ToList();
                    }
                    BlockItem prevItem = null;
                    foreach (var i in sortedList)
                    {
                        // Each cell receives the event, the open callback and its item; the item
                        // also becomes the cell's BindingContext.
                        var cell = new EventContent(currentEvent, openAction, i);
                        // Each item gets a reference to its successor in display order; the last
                        // item's NextItem is left unchanged.
                        if(prevItem != null)
                        {
                            prevItem.NextItem = i;
                        }
                        cell.BindingContext = i;
                        Children.Add(cell);
                        prevItem = i;
                    }
                }
            }
        }

        public void Dispose()
        {
            if(Items != null)
            {
                foreach (var i in Items)
                {
                    i.Dispose();
                }
            }

            // Clearing the property goes through OnStateChanged and the Items setter, like any
            // other change.
            SetValue(ItemsProperty, null);

            foreach (var i in Children)
            {
                if (i is View v)
                {
                    v.BindingContext = null;
                }

                if (i is IDisposable d)
                {
                    d.Dispose();
                }
            }

            BindingContext = null;
        }
    }
}
