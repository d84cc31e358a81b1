/*
 * Holds a speaker's profile and speed-date capacity, and filters or searches lists of speakers.
 */
namespace rallavio;

public class Speaker
{
    public int id { get; set; }
    public int user_id { get; set; }
    public string name { get; set; }
    public string title { get; set; }
    public string company { get; set; }
    public string position { get; set; }
    public string role { get; set; }
    public string description { get; set; }
    public string email { get; set; }
    public string linkedin_url { get; set; }
    public string photo_url { get; set; }
    public string extra { get; set; }
    public string speaker_extra { get; set; }
    public int order { get; set; }
    public bool listed { get; set; }
    public int? linked_sponsor_id { get; set; }
    public string linked_sponsor_relation { get; set; }
    public int speeddate_capacity { get; set; }
    public int occupied_speeddate_capacity { get; set; }
    /// <summary>
    /// Plain subtraction: a capacity of 5 with 3 occupied gives 2.
    /// </summary>
    public int free_speeddate_capacity => speeddate_capacity - occupied_speeddate_capacity;
    public int number_of_speeddate_slots { get; set; }

    /// <summary>
    /// Keeps only listed speakers and drops repeated ids, keeping the first one seen. The rest are
    /// ordered by order, with ties broken by name. For example, listed ids 4, 4, 7 give two
    /// entries.
    /// </summary>
    public static List<Speaker> FilterList(List<Speaker> speakers) =>
        speakers.Where(s => s.listed).GroupBy(s => s.id).Select(g => g.First()).OrderBy(s => s.order).ThenBy(s => s.name).ToList();

    /// <summary>
    /// The token must already be lower case, because only the fields are lowered. A hit in name,
    /// company, position or extra is enough, and null fields never match.
    /// </summary>
    public bool MatchesToken(string lowercaseToken) =>
        name?.ToLower().Contains(lowercaseToken) == true
        || company?.ToLower().Contains(lowercaseToken) == true
        || position?.ToLower().Contains(lowercaseToken) == true
        || extra?.ToLower().Contains(lowercaseToken) == true;
}
