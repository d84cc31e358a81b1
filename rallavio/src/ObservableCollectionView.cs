using System.Collections.ObjectModel;

namespace rallavio;

/// <summary>
/// Live view of a source collection: only the items passing the filter, in sort order. It follows
/// the source's changes and raises its own CollectionChanged for them.
/// </summary>
public class ObservableCollectionView<T> : ObservableCollection<T>
{
    private readonly ObservableCollection<T> _source;
    private readonly Func<T, bool> _filter;
    private readonly Comparison<T> _sort;

    public ObservableCollectionView(ObservableCollection<T> source, Func<T, bool> filter, Comparison<T> sort)
    {
        _source = source;
        _filter = filter;
        _sort = sort;
        _source.CollectionChanged += (s, e) => Refresh();
        Refresh();
    }

    private void Refresh()
    {
        var items = _source.Where(_filter).ToList();
        items.Sort(_sort);
        for (int i = 0; i < items.Count; i++)
        {
            var at = IndexOf(items[i]);
            if (at < 0)
                Insert(i, items[i]);
            else if (at != i)
                Move(at, i);
        }
        while (Count > items.Count)
            RemoveAt(Count - 1);
    }
}
