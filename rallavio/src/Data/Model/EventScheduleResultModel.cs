/*
 * Caches an event schedule's categories and recommended filter as JSON text in one SQLite row per
 * event, and rebuilds the REST schedule result from that row. ToRestModel also drops recommended
 * filter entries whose option list is empty.
 */
using System;
using System.Collections.Generic;
using rallavio.Models;
using Newtonsoft.Json;

namespace rallavio.data.model
{
    public class EventScheduleResultModel
    {
        [SQLite.PrimaryKey]
        public int event_id { get; set; }

        public string categories { get; set; }

        public string recommended_filter { get; set; }

        public EventScheduleResultModel()
        {

        }
        public EventScheduleResultModel(EventScheduleResult RestData, int EventId)
        {
            event_id = EventId;
            categories = JsonConvert.SerializeObject(RestData.Categories);
            recommended_filter = JsonConvert.SerializeObject(RestData.recommended_filter);
        }

        public EventScheduleResult ToRestModel()
        {
            EventScheduleResult result = new EventScheduleResult
            {
                Categories = JsonConvert.DeserializeObject<List<Category>>(categories)
            };
            // A blank column leaves recommended_filter unset. Stored text "null" deserializes to
            // null, which the Count check below also skips.
            if (!string.IsNullOrWhiteSpace(recommended_filter))
            {
                result.recommended_filter = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(recommended_filter);
            }
            if (result.recommended_filter?.Count > 0)
            {
                // The list is deep-copied through a JSON round trip so entries can be removed from
                // the copy while the original is enumerated; removing from the list being iterated
                // would throw.
                var copy = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(JsonConvert.SerializeObject(result.recommended_filter));
                foreach (FilterCategoryValues original in result.recommended_filter)
                {
                    // Only an empty options list removes an entry; null options are kept. For A
                    // with two options, B with none and C with null, the result is A and C. Find
                    // removes the first entry in the copy with that name.
                    if (original.options?.Count == 0)
                    {
                        FilterCategoryValues found = copy.Find(X => X.name.Equals(original.name));
                        copy.Remove(found);
                    }
                }
                result.recommended_filter = copy;
            }
            return result;
        }
    }
}
