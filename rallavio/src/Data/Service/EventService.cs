/*
 * Stores and reads events, event news and promotional items (sponsors and exhibitors) in the local
 * SQLite database through one shared instance. Reads go through readOnlyDatabase and writes
 * through database, mostly passing dbLock. GetEventSponsors filters items by event, parent and
 * search text. It then rebuilds tag filter counts from the ExhibitorsData row that
 * SaveSponsorsAsyncDBCall writes alongside the items. The favorite toggles update a single column
 * by id instead of replacing whole rows.
 */
using rallavio.data.model;
using SQLite;
using System.Linq.Expressions;
using rallavio.Services;
using Newtonsoft.Json;
using System.Linq;

namespace rallavio.data.service
{
    public class EventService : EvneZaDatabase
    {
        /// <summary>
        /// Created on the first read of Instance and shared by every later read.
        /// </summary>
        private static EventService _instance;

        public static EventService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new EventService();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Protected, so outside code gets the service through Instance or a subclass.
        /// </summary>
        protected EventService() : base()
        {
        }


        public async System.Threading.Tasks.Task<List<EventModel>> GetEvents()
        {
            var result = await readOnlyDatabase.QuerySaveAsync<EventModel>("SELECT * FROM [EventModel]").ConfigureAwait(false);
            return result;

        }

        /// <summary>
        /// Insert-or-replace keys on the primary key, so an event whose id already exists
        /// overwrites that row; returns the affected row count.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SaveEvent(EventModel Event)
        {
            var result = await database.InsertOrReplaceAsync(dbLock, Event).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Makes the same insert-or-replace call as SaveEvent.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SaveOrUpdateEvent(EventModel Event)
        {
            var result = await database.InsertOrReplaceAsync(dbLock, Event).ConfigureAwait(false); ;
            return result;
        }

        /// <summary>
        /// Writes the whole list in one call and returns the total count of affected rows.
        /// </summary>
        public async System.Threading.Tasks.Task<int> SaveEventAll(IList<EventModel> Events)
        {
            var result = await database.InsertOrReplaceAllAsync(dbLock, Events).ConfigureAwait(false);
            return result;
        }
        public async System.Threading.Tasks.Task<int> DeleteEventsNotIn(List<int> eventIdsToKeep)
        {
            // Ids are joined with commas into the SQL text, e.g. [3, 7] gives id NOT IN (3,7), so
            // every event row with another id is removed.
            string query = $"DELETE FROM EventModel WHERE id NOT IN ({string.Join(",", eventIdsToKeep)})";

            var result = await database.ExecuteAsync(dbLock, query).ConfigureAwait(false); ;
            return result;
        }
        public async System.Threading.Tasks.Task<int> DeleteEvent(int EventId)
        {
            // Looks the event up by primary key first, so a missing id returns 0 without issuing a
            // delete.
            var obj = await readOnlyDatabase.GetSaveAsync<EventModel>(EventId).ConfigureAwait(false);
            int result = 0;
            if (obj == null)
            {
                return result;
            }
            result = await database.DeleteAsync(dbLock, obj).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Returns a list, which is empty when no row has that id, rather than a single event.
        /// </summary>
        public async System.Threading.Tasks.Task<List<EventModel>> GetEvent(int EventId)
        {
            var events = await readOnlyDatabase.QuerySaveAsync<EventModel>("SELECT * FROM EventModel WHERE id = ?", EventId).ConfigureAwait(false);
            return events;
        }

        public async System.Threading.Tasks.Task EmptyTable()
        {
            // Removes every EventModel row.
            await database.DeleteAllAsync<EventModel>(dbLock).ConfigureAwait(false); ;
        }
        public async System.Threading.Tasks.Task<int> DeleteEventNewsByEventId(int eventId)
        {
            // Removes all news rows of the event and returns how many were deleted.
            return await database.ExecuteAsync("DELETE FROM News WHERE event_id = ?", eventId).ConfigureAwait(false);
        }

        public async System.Threading.Tasks.Task<int> SaveEventNewsAll(IList<News> news)
        {
            return await database.InsertOrReplaceAllAsync(dbLock, news).ConfigureAwait(false);
        }

        public async System.Threading.Tasks.Task<ResponseCollection<News>> GetDbEventNews(int eventId)
        {
            var query = await readOnlyDatabase.QueryAsync<News>("SELECT * FROM News WHERE event_id = ?", eventId).ConfigureAwait(false);
            return new ResponseCollection<News>(query);
        }
        /// <summary>
        /// A parent_id above 0 narrows the delete to that parent's children; 0 or below removes
        /// every promotional item of the event.
        /// </summary>
        public async System.Threading.Tasks.Task<int> DeleteSponsorsByEventId(int eventId,int parent_id=0)
        {
            if (parent_id > 0)
            {
                return await database.ExecuteAsync("DELETE FROM PromotionalItem WHERE event_id = ? AND parent_id = ?", eventId,parent_id).ConfigureAwait(false);
            }
            else
            {
                return await database.ExecuteAsync("DELETE FROM PromotionalItem WHERE event_id = ?", eventId).ConfigureAwait(false);
            }
        }

        public async System.Threading.Tasks.Task<int> DeleteSponsorsByIds(int eventId, List<int> deleted)
        {
            // A null or empty list skips the query and returns 0; otherwise ids are joined into
            // the IN list, e.g. [4, 9] gives id IN (4,9).
            if (deleted?.Count > 0)
            {
                return await database.ExecuteAsync("DELETE FROM PromotionalItem WHERE event_id = ? AND id IN (" + string.Join(",", deleted) + ")", eventId).ConfigureAwait(false);
            }
            return 0;
        }

        /// <summary>
        /// Parameters bind in order: eventId and sponsor_id for the subquery, then eventId and
        /// sponsor_id for the outer filter. VirtualFavorite is true when any item whose parent_id
        /// is this sponsor is marked favorite. Returns null when no row matches.
        /// </summary>
        public async Task<Exhibitor> GetEventSponsor(int eventId, int sponsor_id)
        {
            var query = @"SELECT TagsString,Hyperlink,Featured,Is_exhibitor,Is_sponsor,Is_directory,Is_home_button,Is_text_button,SortKey,Image_url,Name,Location,Category,CategoriesString,WithEmail,Event_id,Position,DetailsImageUrl,Id,Description,parent_id,ContentLinksString,Is_Favorite,is_virtual_directory,On_Map,ParticipantsQueryString,CoordinatesString,PresentationsString,
                (SELECT COUNT(*) FROM PromotionalItem WHERE event_id = ? AND parent_id = ? AND is_favorite = 1) > 0 AS VirtualFavorite 
                FROM PromotionalItem 
                WHERE event_id = ? AND id = ?";

            var eventsresult = await readOnlyDatabase.QueryAsync<Exhibitor>(query, eventId, sponsor_id, eventId, sponsor_id).ConfigureAwait(false);
            return eventsresult?.FirstOrDefault();
        }
        /// <summary>
        /// Returns the ids of every promotional item in the event.
        /// </summary>
        public async Task<IEnumerable<int>> GetEventSponsorIds(int eventId, int parent_id)
        {
            var query = $"SELECT Id FROM PromotionalItem WHERE event_id = ?";
            var eventsresult = await readOnlyDatabase.QueryAsync<PromotionalItem>(query, eventId).ConfigureAwait(false);
            return eventsresult.Select(r => r.Id);
        }
        public async Task<ExhibitorsResult> GetEventSponsors(int eventId, string query = "", int parent_id = 0)
        {
            List<Exhibitor> eventsresult;
            // A null search becomes empty, and '%' || '' || '%' then matches any row where
            // TagsString, Name or Description is non-null.
            string search = query ?? "";
            // Child listing covers rows directly under parent_id and rows whose
            // in_virtual_directoriesString lists the parent id as one of its entries. Coordinates fall back
            // to the parent's, and On_Map is true if either the row or its parent is on the map.
            if (parent_id > 0)
            {
                var query_sub = @"SELECT TagsString,Hyperlink,Featured,Is_exhibitor,Is_sponsor,Is_directory,Is_home_button,Is_text_button,SortKey,Image_url,Name,Location,Category,CategoriesString,WithEmail,Event_id,Position,DetailsImageUrl,Id,Description,parent_id,ContentLinksString,Is_Favorite,is_virtual_directory, 
                    coalesce(CoordinatesString, (select CoordinatesString from PromotionalItem where id = p.parent_id)) as CoordinatesString,
                    ParticipantsQueryString,PresentationsString,
                    (On_Map OR(select on_map from PromotionalItem where id = p.parent_id)) as On_Map
                    FROM PromotionalItem AS p
                    Where (event_id = ? AND (parent_id = ? OR (',' || in_virtual_directoriesString || ',') GLOB ('*[^0-9]' || ? || '[^0-9]*'))) AND (TagsString like '%' || ? || '%' OR Name like '%' || ? || '%' OR Description like '%' || ? || '%')";
                // parent_id is passed a second time as text for the GLOB pattern. The list is
                // wrapped in commas so its first and last entries also have a non-digit neighbour,
                // e.g. '12,5' becomes ',12,5,', which matches parent 5 but not 15 or 2.
                eventsresult = await readOnlyDatabase.QueryAsync<Exhibitor>(query_sub, eventId, parent_id, parent_id.ToString(), search, search, search).ConfigureAwait(false);
            }
            else
            {
                var query_sub = @"SELECT TagsString,Hyperlink,Featured,Is_exhibitor,Is_sponsor,Is_directory,Is_home_button,Is_text_button,SortKey,Image_url,Name,Location,Category,CategoriesString,WithEmail,Event_id,Position,DetailsImageUrl,Id,Description,parent_id,Is_Favorite,is_virtual_directory,On_Map,ParticipantsQueryString,CoordinatesString,ContentLinksString,PresentationsString,
					(SELECT COUNT(*) FROM PromotionalItem WHERE event_id = ? AND parent_id = p.id AND is_favorite = 1) > 0 AS VirtualFavorite
                    FROM PromotionalItem AS p
                    WHERE (event_id = ? and parent_id is null) AND (TagsString like '%' || ? || '%' OR Name like '%' || ? || '%' OR Description like '%' || ? || '%');";

                // The top-level listing takes only rows with no parent; VirtualFavorite marks a
                // row when any of its direct children is a favorite.
                eventsresult = await readOnlyDatabase.QueryAsync<Exhibitor>(query_sub, eventId, eventId, search, search, search).ConfigureAwait(false);
            }

            if (eventsresult?.Count > 0)
            {
                // Tag and filter metadata comes from the event's top-level ExhibitorsData row,
                // even when a child listing is requested.
                var databases = await readOnlyDatabase.QueryAsync<ExhibitorsData>("SELECT recommended_filter,tags FROM ExhibitorsData WHERE event_id = ? and (parent_id = 0 OR parent_id is null);", eventId).ConfigureAwait(false);
                ExhibitorsData databaseData = databases?.FirstOrDefault();
                List<Category> tags = new List<Category>();
                if (!string.IsNullOrWhiteSpace(databaseData?.tags))
                {
                    var tagsList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Category>>(databaseData.tags);
                    // Counts how many listed items carry each option, e.g. two items tagged Food
                    // with option Vegan yield one Food category whose Vegan option has count 2.
                    foreach (var exhibitor in eventsresult)
                    {
                        foreach (var tag in exhibitor.tags)
                        {
                            // category is the stored definition and supplies only colors, values
                            // and order; localCategory is the aggregated entry built for this
                            // result.
                            Category category = tagsList.FirstOrDefault(t => t.name == tag.name);
                            Category localCategory = tags.FirstOrDefault(t => t.name == tag.name);
                            if (localCategory == null)
                            {
                                localCategory = new Category { name = tag.name, options = new List<CategoryOption>() };
                            }
                            foreach (var option in tag.options)
                            {
                                CategoryOption optionData = localCategory.options.FirstOrDefault(o => o.name == option);
                                if (optionData == null)
                                {
                                    var sameOption = category?.options?.FirstOrDefault(o => o.name == option);
                                    optionData = new CategoryOption
                                    {
                                        name = option,
                                        count = 1,
                                        color = sameOption?.color,
                                        value = sameOption?.value,
                                    };
                                    // Order is copied only when it is positive, otherwise the
                                    // option keeps its default.
                                    if (sameOption?.order > 0)
                                    {
                                        optionData.order = sameOption.order;
                                    }
                                    localCategory.options.Add(optionData);
                                }
                                else
                                {
                                    optionData.count++;
                                }
                            }
                            // Options without an order sort as 0, ahead of those with a positive
                            // order.
                            localCategory.options = localCategory.options.OrderBy(o => o.order ?? 0).ToList();
                            if (category?.order > 0)
                            {
                                localCategory.order = category.order;
                            }
                            // Only newly created categories are appended, so each tag name appears
                            // once.
                            if (!tags.Contains(localCategory))
                            {
                                tags.Add(localCategory);
                            }
                        }
                    }
                    // Categories end up sorted by their order value.
                    tags = tags.OrderBy(t => t.order).ToList();
                }
                List<FilterCategoryValues> recommend = new List<FilterCategoryValues>();
                if (!string.IsNullOrWhiteSpace(databaseData?.recommended_filter))
                {
                    // Recommended filters are returned as stored; with no stored value the list
                    // stays empty.
                    recommend = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(databaseData.recommended_filter);
                }
                return new ExhibitorsResult { tags = tags, recommended_filter = recommend, Result = eventsresult };
            }
            // No matching items gives null rather than an empty result.
            return null;
        }

        public async Task SaveSponsorsAsyncDBCall(ExhibitorsResult eventsresult, int event_id, int parent_id)
        {
            if (eventsresult == null)
            {
                return;
            }
            // Null filter or tag lists are saved as an empty JSON array, so later reads
            // deserialize an empty list.
            string string_recoms = eventsresult?.recommended_filter != null ? JsonConvert.SerializeObject(eventsresult.recommended_filter) : "[]";
            string string_tags = eventsresult?.tags != null ? JsonConvert.SerializeObject(eventsresult.tags) : "[]";
            // Each call writes one ExhibitorsData row holding the serialized metadata;
            // GetEventSponsors reads back only the row whose parent_id is 0 or null.
            await database.InsertOrReplaceAsync(new ExhibitorsData
            {
                event_id = event_id,
                recommended_filter = string_recoms,
                tags = string_tags,
                parent_id = parent_id,
            });

            // Each result is assigned to a PromotionalItem variable before the list is stored.
            await database.InsertOrReplaceAllAsync(dbLock, eventsresult.Result.Select(r =>
            {
                PromotionalItem item = r;
                return item;
            }));
        }

        public async Task SaveSponsorAsyncDBCall(PromotionalItem eventsresult)
        {
            if (eventsresult == null)
            {
                return;
            }
            // Insert-or-replace by primary key overwrites any existing item with the same id.
            await database.InsertOrReplaceAsync(dbLock, eventsresult);
        }



        public async Task ChangePromotionalItemFavorite(PromotionalItem eventsresult)
        {
            if (eventsresult == null)
            {
                return;
            }
            // Only is_favorite changes; the item's other columns stay as stored.
            await database.RunSaveAsync(dbLock, (db) => { db.Execute("UPDATE PromotionalItem SET is_favorite = ? WHERE id = ?;", eventsresult.Is_Favorite, eventsresult.Id); });
        }

        public async Task ChangeProgramItemFavorite(EventSchedule eventsresult)
        {
            if (eventsresult == null)
            {
                return;
            }
            // Makes the same single-column update for schedule entries in EventScheduleModel.
            await database.RunSaveAsync(dbLock, (db) => { db.Execute("UPDATE EventScheduleModel SET is_favorite = ? WHERE id = ?;", eventsresult.is_favorite, eventsresult.id); });
        }
    }
}
