/*
 * Shapes grouped answer results, where each group carries a key, a label, a count and its share of
 * the total.
 */
using System.Collections.Generic;

namespace rallavio
{
    public class EnrichmentResultGroup
    {
        public int count { get; set; }
        public string group_key { get; set; }
        public string group_label { get; set; }
        public double percentage_of_total { get; set; }
    }

	public class EnrichmentResult
	{
		public List<EnrichmentResultGroup> groups { get; set; }
	}

    public class EnrichmentResultList
    {
    }
}
