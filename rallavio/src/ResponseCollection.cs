using System.Collections.ObjectModel;

namespace rallavio;

public interface IResponseCollection { }

/// <summary>
/// Server results of one segment (SegmentName, EventId), with the call that fetches them.
/// </summary>
public class ResponseCollection<T> : ObservableCollection<T>, IResponseCollection
{
    public SegmentName SegmentName { get; protected set; }
    public int EventId { get; protected set; }
    public Func<ResponseCollection<T>, Task<APIResponse<IEnumerable<T>>>> FetchFuncAsync { get; protected set; }

    public ResponseCollection() { }

    public ResponseCollection(IEnumerable<T> items) : base(items) { }
}
