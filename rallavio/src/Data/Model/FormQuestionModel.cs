/*
 * SQLite row for one form question, holding its type, label, position, the id of its form group
 * and an in_summary integer.
 */
using SQLite;

namespace rallavio.Data.Model
{
    public class FormQuestionModel
    {
        [PrimaryKey]
        public int id { get; set; }

        public string type { get; set; }
        public string label { get; set; }
        public int position { get; set; }

        public int formgroup_id { get; set; }

        public int in_summary { get; set; }


        public FormQuestionModel()
        {
        }
    }
}
