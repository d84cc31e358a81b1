/*
 * Models live votes and merges incoming state into an existing LiveVotingEnrichment. The
 * enrichment is updated either from another full enrichment, which copies its flags and results,
 * or from a LiveVotingEnrichmentResult, which rebuilds one result group per question option with
 * counts and percentages. Both updates are ignored unless the liveVotingId values match, so a
 * message for another vote leaves this one unchanged.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace rallavio.Models
{
	public class LiveVoting
	{
		public int id { get; set; }

		public string name { get; set; }

		public bool is_open { get; set; }

		public string session_name { get; set; }

		public LiveVotingEnrichment Current { get; set; }
	}

	public class LiveVotingAnswer
	{
		public int? id { get; set; }

		public string value { get; set; }

		public bool favorite { get; set; }
	}


	public class LiveVotingEnrichment : Enrichment
    {
		/// <summary>
		/// Not correct - type is LiveVoting for some reason. (id)
		/// </summary>
		public int liveVotingId { get; set; }

		public bool votingEnabled { get; set; }

		public bool resultsVisible { get; set; }

		public bool isLive { get; set; }

		[JsonIgnore]
		override public EnrichmentResult results { get; set; }

		/// <summary>
		/// True only while voting is enabled and either nothing has been answered yet or the
		/// question allows several text answers.
		/// </summary>
		public bool MoreAnswersAllowed => this.votingEnabled && (HasNoAnswers || question.allow_multiple_text_answers);

		public void Update(LiveVotingEnrichment lve)
		{
			if (lve != null && lve.liveVotingId == this.liveVotingId)
			{
				this.votingEnabled = lve.votingEnabled;
				this.resultsVisible = lve.resultsVisible;
				this.isLive = lve.isLive;
				this.results = lve.results;
			}
		}

		public void Update(LiveVotingEnrichmentResult lve)
		{
			if (lve != null && this.question != null && lve.liveVotingId == this.liveVotingId)
			{
				this.resultsVisible = lve.resultsVisible;
				this.results = new EnrichmentResult
				{
					groups = new List<EnrichmentResultGroup>() //we don't have error - and we don't have visible (yet)
				};
				
				double sum = 0;
				foreach(EnrichmentAnswerOption option in question.options)
				{
					// Takes the reported value of the answer whose id matches this option. A
					// missing answer, a null value or unparsable text counts as 0, while a value
					// of "7" gives 7.
					int count = int.TryParse(lve.results?.FirstOrDefault(o => o.id.HasValue && o.id.Value == option.id)?.value, out count) ? count : 0;
					sum = sum + count;
					EnrichmentResultGroup enrichmentResultGroup = new EnrichmentResultGroup()
					{
						count = count,
						group_key = option?.value,
						group_label = option?.label
					};
					this.results.groups.Add(enrichmentResultGroup);

				}

				//calculate percentages for result graph
				if (sum > 0)
				{
					// This runs only when sum is above 0, so there is no division by zero and the
					// percentages stay unset. Counts of 1 and 3 give 25 and 75.
					foreach (EnrichmentResultGroup g in this.results.groups)
					{
						g.percentage_of_total = (Double)g.count * 100 / sum;
					}
				}
			}
		}

		public bool Same(LiveVotingEnrichment lve)
		{
			if (lve == null)
				return false;

			// Compares only question id, live flag, answer presence and voting-enabled, so changes
			// in results or visibility do not make two enrichments differ.
			bool isSame = lve.question.id == this.question.id && lve.isLive == this.isLive && lve.HasNoAnswers == this.HasNoAnswers && lve.votingEnabled == this.votingEnabled;
			return isSame;
		}
	}

	public class LiveVotingEnrichmentResult
	{
		public int liveVotingId { get; set; }

		public List<LiveVotingAnswer> results { get; set; }

		public bool resultsVisible { get; set; }

	}

	public class LiveVotingSettings
	{
		public int liveVotingId { get; set; }

		public string footer { get; set; }
	}
}
