/*
 * Reads and writes event participant data in the local database through one shared instance that
 * inherits its connections from EvneZaDatabase. Queries go through readOnlyDatabase, while
 * inserts, updates and deletes go through database together with dbLock. Participant lists are
 * fetched by event and can be narrowed by free-text search, category, program, question category
 * or a featured top list. Search terms become %term% LIKE patterns that are bound as parameters.
 * Bulk saves run inside one transaction, and clearing by event removes result rows before
 * participant rows.
 */
using rallavio.data.model;
using rallavio.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static rallavio.Util.AppUtil;

namespace rallavio.data.service
{
    public class EventParticipantResultService : EvneZaDatabase
    {
        static EventParticipantResultService _instance;
        /// <summary>
        /// The instance is created on first access and the same object is returned after that.
        /// </summary>
        public static EventParticipantResultService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventParticipantResultService();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Protected, so other code reaches the service only through Instance or a subclass.
        /// </summary>
        protected EventParticipantResultService() { }
        #region Intems List.
        public async Task<List<EventParticipantResultModel>> GetEventParticipants(int EventId)
        {
            // Returns every result row for the event, with no ordering applied.
            return await readOnlyDatabase.QuerySaveAsync<EventParticipantResultModel>($"SELECT * FROM [{nameof(EventParticipantResultModel)}] WHERE event_id = ?", EventId).ConfigureAwait(false);
        }

        public async Task<EventParticipantModel> GetEventParticipant(int eventId, int userId)
        {
            // FullName is computed in the query from first and last name joined by a space, so the
            // model receives it without storing it.
            string query = $"SELECT * , (First_name || \" \" || Last_name) AS FullName FROM [EventParticipantModel] WHERE event_id = ? AND userId=?";
            // FirstOrDefault yields null when the event has no such user.
            return (await readOnlyDatabase.QuerySaveAsync<EventParticipantModel>(query, eventId, userId).ConfigureAwait(false)).FirstOrDefault();
        }

        public async Task<List<EventParticipantModel>> GetEventParticipants(int eventId, List<int> userIds)
        {
            // The user ids are written straight into the SQL text, and only eventId is bound; for
            // ids [3, 8] the clause becomes userId IN (3,8).
            string query = $"SELECT * , (First_name || \" \" || Last_name) AS FullName FROM [EventParticipantModel] WHERE event_id = ? AND userId IN ({string.Join(",", userIds)})";
            return await readOnlyDatabase.QuerySaveAsync<EventParticipantModel>(query, eventId).ConfigureAwait(false); ;
        }

        public async Task<int?> GetOnlineParticipantsCount(int eventId, int? programId)
        {
            // Rows for the current user are excluded here and added back as one in the return
            // value, so that user is counted once whatever their stored status is.
            string query = $"SELECT COUNT(*) FROM EventParticipantModel WHERE event_id = ? AND status='online' AND userId != ?";
            object[] paramsArray = new object[] { eventId, RootModel.Root.CurrentUser.Id };
            if (programId != null)
            {
                query = $"{query}AND (program_selection LIKE ? OR program_selection LIKE ? OR program_selection LIKE ? OR program_selection LIKE ?)";
                // program_selection is matched as a bracketed comma list. For programId 5 the four
                // patterns are %,5,% (a middle entry), %[5,% (the first entry), %,5%] (an entry
                // near the end) and [5] (the only entry). The parameter array is rebuilt so that
                // its order matches the placeholders.
                paramsArray = new object[] { eventId, RootModel.Root.CurrentUser.Id, $"%,{programId},%", $"%[{programId},%", $"%,{programId}%]", $"[{programId}]" };
            }
            int count = await readOnlyDatabase.ExecuteScalarAsync<int>(query, paramsArray).ConfigureAwait(false);
            // Adds the current user to the count of other online participants, so the result is
            // never null.
            return count + 1;
        }

        public async Task<List<EventParticipantModel>> GetEventParticipants(int eventId, ParticipantsFilter filterType, string searchText = null)
        {
            string query = $"SELECT * , (First_name || \" \" || Last_name) AS FullName FROM [EventParticipantModel] WHERE event_id = ?";
            object[] paramsArray = new object[] { eventId };
            // A search text applies only to the filter type that matches, wrapped as %text%; a
            // top_N request that also carries search text gets no extra WHERE clause but is still
            // ordered and limited as top_N.
            if (searchText != null)
            {
                string likeText = "%" + searchText + "%";
                if (filterType == ParticipantsFilter.query)
                {
                    // Free-text search matches the computed FullName as well as position, company,
                    // extra profile data and description, so the same pattern is bound five times.
                    query = query + " AND (FullName LIKE ? OR Position LIKE  ?  OR Company LIKE  ? OR extra_profile_data LIKE  ?  OR Description LIKE  ?)";
                    paramsArray = new object[] { eventId, likeText, likeText, likeText, likeText, likeText };
                }
                if (filterType == ParticipantsFilter.category)
                {
                    query = query + " AND categories LIKE ?";
                    paramsArray = new object[] { eventId, likeText };
                }
                if (filterType == ParticipantsFilter.program)
                {
                    query = query + " AND program_selection LIKE ?";
                    paramsArray = new object[] { eventId, likeText };
                }
                if (filterType == ParticipantsFilter.question_category)
                {
                    query = query + " AND in_question_categories LIKE ? ";
                    paramsArray = new object[] { eventId, likeText };
                }
            }
            else if (filterType == ParticipantsFilter.top_N)
            {
                // The featured list keeps only participants who have logged in, have a custom
                // image, have participant_id 0 and have opted in to being shown as featured.
                query = query + " AND (Last_login IS NOT NULL) AND (Image_url NOT LIKE '%no_avatar.png') AND (participant_id=0) AND (Pref_show_as_featured=1)";
                paramsArray = new object[] { eventId };
            }

            if (filterType == ParticipantsFilter.top_N)
            {
                // LIMIT 0,20 returns at most 20 rows, starting with the most recent login.
                query = $"{query} ORDER BY Last_login DESC LIMIT 0,20";
            }
            else
            {
                // All other lists are sorted by SortString, ignoring case.
                query = $"{query} ORDER BY SortString COLLATE NOCASE ASC;";
            }
            return await readOnlyDatabase.QuerySaveAsync<EventParticipantModel>(query, paramsArray).ConfigureAwait(false);
        }

        public async Task<List<EventParticipantModel>> GetEventParticipantsOnMultipleSelection(int eventId, ParticipantsFilter filterType, Dictionary<string, List<CategoryOption>> selectedFilters, string searchText = null)
        {
            string query = $"SELECT * , (First_name || \" \" || Last_name) AS FullName FROM [EventParticipantModel] WHERE event_id = ?";
            object[] paramsArray = new object[] { eventId };
            // Search text takes precedence, and selectedFilters are ignored when it is present.
            if (searchText != null)
            {
                string likeText = "%" + searchText + "%";

                query = $"{query} AND (FullName LIKE ? OR Position LIKE  ?  OR Company LIKE  ? OR extra_profile_data LIKE  ?  OR Description LIKE  ?)";
                paramsArray = new object[] { eventId, likeText, likeText, likeText, likeText, likeText };
            }
            else if (selectedFilters != null && selectedFilters.Count > 0)
            {
                List<object> paramsObjects = new List<object>();
                paramsObjects.Add(eventId);
                string categoryWhereArray = null;
                // Each dictionary key becomes one parenthesised group. The options in a group are
                // joined with OR, and the groups are joined with AND. For {Role: [A, B], Area:
                // [C]} the result is AND ( categories LIKE ? OR categories LIKE ?) AND (
                // categories LIKE ?), with parameters eventId, %A%, %B%, %C%.
                foreach (var filterDict in selectedFilters)
                {
                    string innerQueryStart = $" AND (";
                    var categories = selectedFilters[filterDict.Key];
                    string categoryWhere = null;
                    for (int i = 0; i < categories.Count; i++)
                    {
                        string query1 = null;
                        if (i == 0)
                        {
                            query1 = "";
                        }
                        else
                        {
                            query1 = " OR";
                        }
                        categoryWhere = $"{categoryWhere}{query1} categories LIKE ?";
                        var likeText1 = $"%{categories[i].name}%";
                        // Parameters are added in the same loop that writes the placeholders, so
                        // their order matches the SQL.
                        paramsObjects.Add(likeText1);
                    }
                    string innerQueryEnd = $")";
                    categoryWhereArray = categoryWhereArray + innerQueryStart + categoryWhere + innerQueryEnd;
                }
                query = $"{query}{categoryWhereArray}";
                paramsArray = paramsObjects.ToArray();
            }
            // Multi-filter results are sorted by last name and then first name, ignoring case,
            // rather than by SortString.
            query = $"{query} ORDER BY Last_name COLLATE NOCASE ASC, First_name COLLATE NOCASE ASC";
            return await readOnlyDatabase.QuerySaveAsync<EventParticipantModel>(query, paramsArray).ConfigureAwait(false);
        }
        #endregion

        #region Insert operations
        public async Task<int> SaveEventParticipantsAll(IList<EventParticipantResultModel> EventSchedules)
        {
            int res = 0;
            // res is set inside the transaction callback and is read only after the awaited call
            // completes.
            await database.RunInTransactionSaveAsync(dbLock, (db) =>
            {
                res = db.InsertAll(EventSchedules, false);
            }).ConfigureAwait(false);
            return res;
        }

        public async Task<int> SaveEventParticipantsAll(IList<EventParticipantModel> ModelList)
        {
            int res = 0;
            await database.RunInTransactionSaveAsync(dbLock, (db) =>
            {
                res = db.InsertAll(ModelList, false);
            }).ConfigureAwait(false);
            return res;
        }

        public async Task<int> SaveEventParticipantsResult(EventParticipantResultModel EventParticipantResult)
        {
            // Inserts the row, or replaces an existing row that has the same primary key.
            return await database.InsertOrReplaceAsync(dbLock, EventParticipantResult).ConfigureAwait(false);
        }
        #endregion
        public async Task SaveFavoriteParticipants(EventParticipant eventParticipant)
        {
            try
            {
                string query = "";

                // The WHERE clause is built from whichever of user_id, Id and participant_id are
                // positive, joined with OR. For user_id 7, Id 0 and participant_id 12 it matches
                // userId = 7 OR participant_id = 12.
                if (eventParticipant.user_id > 0)
                {
                    query = $"{query} userId = {eventParticipant.user_id}";
                }
                if (eventParticipant.Id > 0)
                {
                    query = $"{query} {(string.IsNullOrWhiteSpace(query) ? "" : "OR")} Id = {eventParticipant.Id}";
                }
                if (eventParticipant.participant_id > 0)
                {
                    query = $"{query} {(string.IsNullOrWhiteSpace(query) ? "" : "OR")} participant_id = {eventParticipant.participant_id}";
                }

                // The favourite flag is stored as 1 or 0, and the ids are written into the SQL
                // text rather than bound.
                await database.ExecuteAsync(dbLock, $"UPDATE {nameof(EventParticipantModel)} SET is_favorite = {(eventParticipant.Is_favorite ? 1 : 0)} WHERE {query};");
            }
            catch (Exception)
            {

            }
        }
        #region CLEAR records
        /// <summary>
        /// Clear event participants
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public async Task DeleteByEventId(int id)
        {
            // Ids of zero or below are ignored, so no delete runs for them.
            if (id > 0)
            {
                // Result rows for the event are removed first, then participant rows, as two
                // separate statements.
                await database.ExecuteAsync(dbLock, $"DELETE FROM [{nameof(EventParticipantResultModel)}] WHERE event_id = ?", id).ConfigureAwait(false);
                await database.ExecuteAsync(dbLock, $"DELETE FROM [{nameof(EventParticipantModel)}] WHERE event_id = ?", id).ConfigureAwait(false);
            }
        }

        public async Task EmptyTable()
        {
            // Clears both participant tables completely, whatever the event.
            await database.DeleteAllAsync<EventParticipantResultModel>(dbLock).ConfigureAwait(false);
            await database.DeleteAllAsync<EventParticipantModel>(dbLock).ConfigureAwait(false);
        }
        #endregion
    }

    /// <summary>
    /// Holds a pair of an event id and an integer timestamp.
    /// </summary>
    internal class QuestionTimestampRow
    {
        public int EventId { get; set; }
        public int LastUpdatedTimestamp { get; set; }
    }
}
