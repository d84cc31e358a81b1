/*
 * Decides which schedule items and blocks are shown for the current filter mode: all, personal,
 * tasks only, category tags, or free-text query. Tag filters come either as ready category lists
 * or as selected option objects reduced to their names. The Query setter splits the text into
 * lowercase tokens once, so each matches call can reuse them.
 */
using rallavio.Views.NewScheduleList;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace rallavio
{
	public class ScheduleFilterModel
	{
		private string _query;
		private string[] query_tokens;

		public List<FilterCategoryValues> categories { get; set; }

		public string Query
		{
			get
			{
				return _query;
			}
			set
			{
				_query = value;
				if (_query == null)
				{
					query_tokens = null;
					return;
				}
				// For example, "Meet Up" becomes ["meet", "up"]. Empty entries are not removed, so
				// a double space yields an empty token between the words.
				query_tokens = _query.ToLower().Split(" ", StringSplitOptions.TrimEntries);
			}
		}

		public FilterMode CurrentMode { get; set; }

		public ScheduleFilterModel()
		{
		}

		public ScheduleFilterModel(List<FilterCategoryValues> values)
		{
			CurrentMode = FilterMode.TAGS;
			categories = values;
		}

		/// <summary>
		/// Keeps only each option's name, so tag matching below compares plain strings.
		/// </summary>
		public ScheduleFilterModel(Dictionary<string, List<CategoryOption>> selectedFilterOptions)
		{
			CurrentMode = FilterMode.TAGS;
			categories = new List<FilterCategoryValues>();
			foreach (KeyValuePair<string, List<CategoryOption>> entry in selectedFilterOptions)
			{
				categories.Add(new FilterCategoryValues
				{
					name = entry.Key,
					options = entry.Value.Select(option => option.name).ToList()
				});
			}
		}

		public string PrettyString()
		{
			List<string> parts = new List<string>();
			foreach (FilterCategoryValues category in categories)
			{
				// For example, category "track" with options A and B gives "TRACK: A, B", and
				// categories are joined with "; ".
				parts.Add(category.name.ToUpper() + ": " + string.Join(", ", category.options));
			}
			return string.Join("; ", parts);
		}

		/// <summary>
		/// Only rounds are ever excluded. Tasks-only hides every round, personal hides rounds
		/// without selected sessions, and tags hides rounds with a zero InFilterCount.
		/// </summary>
		public bool matches(BlockModel model)
		{
			if (CurrentMode == FilterMode.TASKS_ONLY)
			{
				if (model.IsRound)
				{
					return false;
				}
			}
			else if (CurrentMode == FilterMode.PERSONAL)
			{
				if (model.IsRound && !model.HasSelectedSessions)
				{
					return false;
				}
			}
			else if (CurrentMode == FilterMode.TAGS && model.IsRound && model.InFilterCount == 0)
			{
				return false;
			}
			return true;
		}

		public bool matches(EventSchedule item)
		{
			if (CurrentMode == FilterMode.ALL)
			{
				return true;
			}
			if (CurrentMode == FilterMode.TASKS_ONLY)
			{
				return item.is_task;
			}
			if (CurrentMode == FilterMode.PERSONAL)
			{
				// Personal mode keeps non-selectable items, tasks and selected items. Other
				// selectable items stay only when their round_id is positive.
				if (item.is_selectable == false || item.is_task || item.is_selected == true)
				{
					return true;
				}
				return item.is_selectable == true && item.round_id > 0;
			}
			// Every filter category must be satisfied (AND), and within one category any single
			// option suffices (OR). An item lacking the category fails. With a null categories
			// list, tags mode falls through and keeps everything.
			if (CurrentMode == FilterMode.TAGS && categories != null)
			{
				foreach (FilterCategoryValues filterCategory in categories)
				{
					bool found = false;
					foreach (FilterCategoryValues itemCategory in item.categories)
					{
						if (itemCategory.name == filterCategory.name)
						{
							foreach (string option in filterCategory.options)
							{
								if (itemCategory.options?.Contains(option) == true)
								{
									found = true;
									break;
								}
							}
						}
					}
					if (!found)
					{
						return false;
					}
				}
			}
			else if (CurrentMode == FilterMode.QUERY)
			{
				// In query mode every token must match the item; no query means everything passes.
				if (query_tokens == null)
				{
					return true;
				}
				foreach (string token in query_tokens)
				{
					if (!item.MatchesToken(token))
					{
						return false;
					}
				}
			}
			return true;
		}

		public enum FilterMode
		{
			ALL = 0,
			PERSONAL = 1,
			TASKS_ONLY = 2,
			TAGS = 3,
			QUERY = 4,
		}
	}
}
