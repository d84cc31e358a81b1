namespace rallavio;

/// <summary>
/// Header of a list: the category title and description above it, and the explain bubble shown
/// while the list is empty.
/// </summary>
public class ListHeaderViewModel : BindableBase
{
    public QuestionCategory QuestionCategory { get; }
    public int id { get; set; }
    public string title { get; set; }
    public string description { get; set; }
    public bool has_header => !string.IsNullOrWhiteSpace(title) || !string.IsNullOrWhiteSpace(description);
    public bool is_empty { get; set; }
    public string empty_image { get; set; }
    public string empty_title { get; set; }
    public Color empty_color { get; set; }
    public string empty_tip { get; set; }
    public bool arrowUp { get; set; }
    public bool arrowDown { get; set; }

    public ListHeaderViewModel() { }

    public ListHeaderViewModel(QuestionCategory questionCategory)
    {
        QuestionCategory = questionCategory;
        id = questionCategory?.id ?? 0;
        title = questionCategory?.title;
        description = questionCategory?.description;
    }
}
