/*
 * Data shape for an enrichment question with its limits and answer options, plus the states an
 * enrichment screen can be in.
 */
namespace rallavio;

public class EnrichmentQuestion
{
    public int id { get; set; }
    public int Category { get; set; }
    public string question_key { get; set; }
    public string text { get; set; }
    public string description { get; set; }
    public string image_url { get; set; }
    public string answer_type { get; set; }
    public string index { get; set; }
    public bool required { get; set; }
    public bool editable { get; set; }
    public int max_rating { get; set; }
    public int min_options { get; set; }
    public int max_options { get; set; }
    public bool allow_multiple_text_answers { get; set; }
    public List<EnrichmentAnswerOption> options { get; set; }
    public EventSchedule Program_item { get; set; }
}

/// <summary>
/// Waiting is the first member, so default(EnrichmentScreenState) is Waiting.
/// </summary>
public enum EnrichmentScreenState { Waiting, Answer, Closed, Thanks, RadioButtons, Results }
