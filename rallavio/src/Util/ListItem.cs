namespace rallavio.Util;

/// <summary>
/// One item of an HTML list as SimpleHTMLView lays it out: its bullet and what it renders.
/// </summary>
public class ListItem
{
    public string bullet { get; set; }
    public List<object> content { get; set; } = new List<object>();
}
