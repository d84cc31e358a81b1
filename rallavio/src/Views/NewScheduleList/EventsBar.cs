/*
 * Draws a horizontal strip of small markers, one for each BlockItem in the bound collection except
 * EmptyBlockItem placeholders. Marker color shows selection: when no item is selected every marker
 * is white, otherwise selected items are white and the rest use the color with alpha 0.6.
 * Replacing the collection rebuilds the markers, moves the PropertyChanged subscriptions to the
 * new items and creates a converter that reads the whole collection, so one item's change can
 * recolor every marker.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace rallavio.Views.NewScheduleList
{
    public class EventsBar : StackLayout {

        public static readonly BindableProperty EventsProperty = BindableProperty.Create("Events", typeof(ObservableCollection<BlockItem>), typeof(EventsBar), new ObservableCollection<BlockItem>(), BindingMode.OneWay, propertyChanged: OnStateChanged);

        /// <summary>
        /// Sends values that arrive through bindings into the Events setter, so the strip is
        /// rebuilt then as well.
        /// </summary>
        static void OnStateChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((EventsBar)bindable).Events = (ObservableCollection<BlockItem>)newValue;
        }

        CustomConverter<bool, Color> markerConverter;
        readonly List<INotifyPropertyChanged> watchedItems = new List<INotifyPropertyChanged>();

        void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // One item's IsSelected change can flip the shared none-selected test, so every
            // marker's binding is applied again to rerun the converter, not only the changed
            // item's.
            if (e.PropertyName != "IsSelected")
                return;
            foreach (var child in Children.OfType<BoxView>())
                child.SetBinding(BoxView.ColorProperty, "IsSelected", BindingMode.OneWay, converter: markerConverter);
        }

        public EventsBar()
        {
            Spacing = 3;
            Orientation = StackOrientation.Horizontal;
            Padding = new Thickness(0, 3);
        }

        public ObservableCollection<BlockItem> Events
        {
            get => (ObservableCollection<BlockItem>)GetValue(EventsProperty);
            set
            {
                SetValue(EventsProperty, value);
                Children.Clear();
                // Detaches from the previous items so their changes no longer recolor this strip.
                foreach (var w in watchedItems)
                    w.PropertyChanged -= OnItemPropertyChanged;
                watchedItems.Clear();
                // Lazy query: the converter enumerates it again on each call and so sees the
                // items' current IsSelected values.
                var events = value.Where(x => x is not EmptyBlockItem);
                markerConverter = new CustomConverter<bool, Color>(x => 
                {
                    // anySelected is true only when no item is selected; for example, three items
                    // with the second selected give translucent, white, translucent, and with none
                    // selected all three are white.
                    var anySelected = events.All(ev => ev.IsSelected == false);
                    if(anySelected)
                    {
                        return Colors.White;
                    }
                    return x ? Colors.White : new Color(255f, 255f, 255f, 0.6f);
                });
                foreach (var i in events)
                {
                    var boxView = new BoxView()
                    {
                        WidthRequest = 2,
                        HeightRequest = 4,
                        BindingContext = i
                    };
                    boxView.SetBinding(BoxView.ColorProperty, "IsSelected", BindingMode.OneWay,
                        converter: markerConverter);
                    if (i is INotifyPropertyChanged npc)
                    {
                        npc.PropertyChanged += OnItemPropertyChanged;
                        watchedItems.Add(npc);
                    }
                    Children.Add(boxView);
                }
            }
        }
    }
}
