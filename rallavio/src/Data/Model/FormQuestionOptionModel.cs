/*
 * SQLite row for one form question option, with two label lines, a value and a position, keyed by
 * id.
 */
using SQLite;

namespace rallavio.Data.Model
{
    public class FormQuestionOptionModel
    {
        [PrimaryKey]
        public int id { get; set; }

        public string label { get; set; }
        public string label_line_2 { get; set; }
        public string value { get; set; }
        public int position { get; set; }
        

        public FormQuestionOptionModel()
        {
        }
    }
}
