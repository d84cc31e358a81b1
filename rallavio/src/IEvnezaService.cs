/*
 * Declares the service calls that load an event, its news, its meetings and its participants. Most
 * loads take a force flag that defaults to false. Participant lookups take either a filter kind
 * with its value or a map of selected category options, plus ignoreDB and include_hidden flags.
 */
using rallavio.Util;

namespace rallavio;

public interface IEvnezaService
{
    Task<Event> GetUserEventAsync(int id, bool force = false);
    Task<ResponseCollection<News>> GetEventNewsAsync(int eventId, bool force = false);
    Task<List<Meeting>> GetMeetingsAsync(int eventId, bool force = false);
    Task<EventParticipantResult> GetEventParticipantsAsync(int EventId, AppUtil.ParticipantsFilter filterType,
        string queryParamValue, bool ignoreDB, string queryParamCategory = null, bool include_hidden = false);
    Task<EventParticipantResult> GetEventParticipantsAsyncMultipleSelection(int EventId, AppUtil.ParticipantsFilter filterType,
        Dictionary<string, List<CategoryOption>> selectedFilters, string searchText, bool ignoreDB, bool includePartialMatches = false, bool include_hidden = false);
    Task<EventParticipantResult> GetMyEventContactParticipantsAsync(int EventId);
}
