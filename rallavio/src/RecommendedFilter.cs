/*
 * Turns recommended filter names and option names into a map from filter name to the matching
 * options of a category with the same name. A filter gets an entry only when at least one of its
 * option names exists in the matching category. EventScheduleCategory is a plain pair of a name
 * and a list of option strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallavio
{
    public class RecommendedFilter
    {

        /**
        *   name of the recommended filter
        */
        public string name { get; set; }

        /**
        *   list of options for the filter
        */
        public List<string> options { get; set; }

        public static Dictionary<string, List<CategoryOption>> LoadIntoFilter(List<RecommendedFilter> recommended_filter,
            List<Category> categories)
        {
            Dictionary<string, List<CategoryOption>> Filter = new Dictionary<string, List<CategoryOption>>();

            foreach (RecommendedFilter recomendedFilter in recommended_filter)
            {
                foreach (Category category in categories)
                {
                    // Names are compared with ordinal, case-sensitive equality.
                    if (category.name.Equals(recomendedFilter.name))
                    {
                        if (recomendedFilter?.options != null)
                        {
                            // This keeps the category's own option objects in category order; for
                            // example, recommended Genre [Jazz] against category Genre [Jazz,
                            // Rock] yields Genre → [Jazz].
                            List<CategoryOption> categoryOptions = category.options.Where(X => recomendedFilter.options.Any(Y => Y == X.name)).ToList();
                            if (categoryOptions?.Count > 0)
                            {
                                // Dictionary.Add throws if the name is already a key, which
                                // happens when two matches share a filter name.
                                Filter.Add(recomendedFilter.name, categoryOptions);
                            }
                        }

                    }
                }
            }

            return Filter;
        }
    }

    public class EventScheduleCategory
    {
        public string Name { get; set; }
        public List<string> Options { get; set; }
    }
}
