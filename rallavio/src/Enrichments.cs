/*
 * Models enrichment questions with their answers and turns stored answer values into display text.
 * Answers_Formatted maps each value to its option label when the question uses options, and the
 * comma and newline variants join that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallavio
{
	public class EnrichmentsResult
	{
		public List<Enrichment> result { get; set; }
	}

    public class Enrichment
    {
		public int id { get; set; }
        public EnrichmentQuestion question { get; set; }

		/*
		 * Voor multiselect
		 * */
        public List<string> answer { get; set; }

        public virtual EnrichmentResult results { get; set; }

        public bool HasNoAnswers
        {
            // A list whose items are all empty or null also counts as unanswered, because joining
            // them gives an empty string.
            get { return answer == null || string.IsNullOrEmpty(string.Join("", answer)); }
        }

        public bool CanEdit
        {
            // Non-editable questions can still be edited while unanswered; a null question throws
            // here.
            get { return question.editable || HasNoAnswers; }
        }

        public string Answers_Comma_Formatted()
        {
            var formats = Answers_Formatted();
            return string.Join(", ", formats);
        }

        public string Answers_Newline_Formatted()
        {
            var formats = Answers_Formatted();
            return string.Join("\n", formats);
        }

        public List<string> Answers_Formatted()
        {
            var result = new List<string>();

            if (answer == null)
                return result;

            foreach (var value in answer)
            {
                var formatted = value;

                // Values with no matching option stay as they are. If several options share a
                // value, the last match wins: value "2" with options 1 "Yes" and 2 "No" gives
                // "No".
                if(question.answer_type.Equals("options"))
                {
                    foreach(var option in question.options)
                    {
                        if(option.value.Equals(value))
                        {
                            formatted = option.label;
                        }
                    }
                }

                result.Add(formatted);
            }

            return result;
        }
    }
}
