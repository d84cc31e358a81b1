/*
 * Defines news items, their fetch result, user notifications and tip records, with SQLite
 * attributes on the stored types. News and Notification each expose SortDate through
 * IDateSortable, taken from the publish date or the creation date. TipInfo gets its key from
 * SQLite auto-increment.
 */
using rallavio.IClasses;
using SQLite;

namespace rallavio;

public class News : IDateSortable
{
    [PrimaryKey]
    public int Id { get; set; }
    public int event_id { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Target { get; set; }
    public DateTime Date_published { get; set; }
    public DateTime SortDate => Date_published;
}

public class NewsResult
{
    public DateTime fetch_time { get; set; }
    public List<News> Result { get; set; }
}

public class Notification : IDateSortable
{
    public int Id { get; set; }
    public DateTime? Read { get; set; }
    public DateTime Date_created { get; set; }
    public PushMessageInfo Content { get; set; }
    public DateTime SortDate => Date_created;
}

public class TipInfo
{
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public SegmentName SegmentName { get; set; }
    public int EventId { get; set; }
}
