/*
 * Describes one selectable answer: the stored value and the label shown for it.
 */
namespace rallavio
{
    public class EnrichmentAnswerOption
    {
        public int id { get; set; }

        public int enrichment_id { get; set; }

        public string value { get; set; }

        public string label { get; set; }
    }
}
