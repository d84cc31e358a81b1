/*
 * Observable collection with a read-only Key, filled from the given items at construction, for
 * grouped lists.
 */
using System.Collections.ObjectModel;

namespace rallavio;

public class Grouping<K, T> : ObservableCollection<T>
{
    public K Key { private set; get; }

    public Grouping(K key, IEnumerable<T> items)
    {
        Key = key;
        foreach (var item in items)
        {
            this.Items.Add(item);
        }
    }
}
