/*
 * Holds a category's display texts and counts, fixed numeric codes for the category kinds, and a
 * visibility rule.
 */
namespace rallavio
{
	public class EnrichmentCategory : BindableBase
	{
		public static readonly int PROFILE = 1;
        public static readonly int VOTE = 2;
        public static readonly int QUESTIONAIRE = 3;
        public static readonly int CUSTOM = 4;

		public int Category { get; set; }
		public string Label { get; set; }
		public string Intro_text { get; set; }
		public string Confirmation_text { get; set; }
		public string Image_URL { get; set; }

		public int Visibility { get; set; }
		public int open_count { get; set; }

		/// <summary>
		/// Visible if at least one item is open or Visibility equals 1; for example, open_count 0
		/// with Visibility 2 is hidden.
		/// </summary>
		public bool IsVisible
		{
			get { return open_count > 0 ||  Visibility == 1; }
		}
	}
}
