/*
 * Holds a paged participant result with its filter data, plus the category and filter types it
 * uses. EventParticipantResult can be rebuilt from a stored EventParticipantResultModel, whose
 * timing, categories and recommended filter fields are JSON strings. During that rebuild,
 * recommended filters with an empty option list are dropped. FilterCategoryValues.LoadIntoFilter
 * then pairs each recommended filter with the category of the same name and keeps only the
 * category options that the filter names.
 */
using System;
using System.Collections.Generic;
using rallavio.data.model;
using Newtonsoft.Json;
using System.Linq;

namespace rallavio
{
    
    public class EventParticipantResult : ResultResponse<EventParticipant>
    {
        public int count { get; set; }
        public int total_offset { get; set; }
        public string start_at { get; set; }
        public int total_count { get; set; }
        public List<double> timing { get; set; }
        public List<FilterCategoryValues> recommended_filter { get; set; }
        /// <summary>
        /// True only when the list is non-null and has at least one entry. For a null list the
        /// lifted comparison yields false.
        /// </summary>
        public bool has_recommended_filter {
            get{
                return recommended_filter?.Count > 0;
            }
        }
        /// <summary>
        /// Does the same null-tolerant check over categories.
        /// </summary>
        public bool has_filter
        {
            get
            {
                return categories?.Count > 0;
            }
        }
        public List<Category> categories { get; set; }
        public int offset { get; set; }
        public int root_community_id { get; set; }

        public EventParticipantResult()
        {
        }

        /// <summary>
        /// Copies the paging counts directly and parses the JSON fields. start_at,
        /// root_community_id and the inherited result are not set here.
        /// </summary>
        public EventParticipantResult(EventParticipantResultModel DbData)
        {
            count = DbData.count;
            total_count = DbData.total_count;
            offset = DbData.offset;
            total_offset = DbData.total_offset;
            timing = JsonConvert.DeserializeObject<List<double>>(DbData.timing);
            // timing is parsed every time. categories and recommended_filter stay null when their
            // field is blank or whitespace.
            if (!string.IsNullOrWhiteSpace(DbData.categories))
            {
                categories = JsonConvert.DeserializeObject<List<Category>>(DbData.categories);
            }
            if (!string.IsNullOrWhiteSpace(DbData.recommended_filter))
            {
                var tempRecommendedFilter = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(DbData.recommended_filter);
                if (tempRecommendedFilter != null)
                {
                    // Builds a deep copy by serializing and parsing again. Entries are removed
                    // from the copy while the original is enumerated, because removing from the
                    // list being enumerated would throw.
                    var tempRecommendedFilter1 = JsonConvert.DeserializeObject<List<FilterCategoryValues>>(JsonConvert.SerializeObject(tempRecommendedFilter));
                    foreach (var item in tempRecommendedFilter)
                    {
                        // Only a non-null, empty options list drops the filter. A null list makes
                        // the comparison false, so that filter is kept.
                        if (item.options?.Count == 0)
                        {
                            // Entries are matched by name, and Find returns the first match.
                            // Example: filters A with no options and B with options x leave a copy
                            // holding only B.
                            var itemValue = tempRecommendedFilter1.Find(X => X.name.Equals(item.name));
                            tempRecommendedFilter1.Remove(itemValue);
                        }
                    }
                    recommended_filter = tempRecommendedFilter1;
                }
            }
        }
    }
    public class EventParticipantCategory
    {
        public string name { get; set; }
        public List<EventParticipantCategoryOption> options { get; set; }

        public EventParticipantCategory()
        {
        }
    }

    public class EventParticipantCategoryOption
    {
        public string color { get; set; }
        public int count { get; set; }
        public string name { get; set; }
        public string value { get; set; }
        public double progress { get; set; }

        public EventParticipantCategoryOption()
        {
        }
    }

    public class FilterCategoryValues
    {
        public string name { get; set; }
        public List<string> options { get; set; }
        /// <summary>
        /// Returns true when any option contains the token as a substring. string.Contains is
        /// ordinal and case-sensitive, and a null options list matches nothing.
        /// </summary>
        public bool MatchesToken(string lowercaseToken)
        {
            foreach (var filterOut in options ?? Enumerable.Empty<string>())
            {
                if (filterOut.Contains(lowercaseToken))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares names with case-sensitive Equals and keeps the category options whose name
        /// appears in the filter's options. Example: filter Skills with options Go and Rust,
        /// against category Skills with options Go, C and Rust, gives Skills mapped to Go and Rust.
        /// A filter that matches no option is left out.
        /// </summary>
        public static Dictionary<string, List<CategoryOption>> LoadIntoFilter(List<FilterCategoryValues> recommended_filter, List<Category> categories)
        {
            var filterableValues = new Dictionary<string, List<CategoryOption>>();
            foreach (var recomendedFilter in recommended_filter)
            {
                foreach (var category in categories)
                {
                    if (category.name.Equals(recomendedFilter.name))
                    {
                        // A filter with null options adds nothing.
                        if (recomendedFilter?.options != null)
                        {
                            var categoryOption = category.options.Where(X =>
                            {
                                return recomendedFilter.options.Any(Y =>
                                {
                                    return Y == X.name;
                                });
                            }).ToList();
                            if (categoryOption?.Count > 0)
                            {
                                // Dictionary.Add throws ArgumentException when a name is added
                                // twice, as when two recommended filters or two categories share a
                                // name and both yield options.
                                filterableValues.Add(recomendedFilter.name, categoryOption);
                            }
                        }
                    }
                }
            }
            return filterableValues;
        }
    }
}
