/*
 * Maps a Form to a SQLite table row and back. The converting constructor copies the scalar fields
 * and wraps each group in a FormGroupModel, and the Form property rebuilds a new Form from the
 * stored fields and groups. Groups are marked Ignore, so they are not saved with the row; after a
 * row is read from the table, groups stays null and the rebuilt Form has null groups.
 */
using rallavio.Models;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace rallavio.Data.Model
{
    public class FormModel
    {
        /// <summary>
        /// Needed by SQLite to create instances when it reads rows.
        /// </summary>
        public FormModel()
        {
        }

        [PrimaryKey]
        public int id { get; set; }
        public string name { get; set; }
        public string button_label { get; set; }
        public string confirmation_text { get; set; }
        public string info_link { get; set; }

        public string button_title { get; set; }
        public string button_subtitle { get; set; }
        public string button_color { get; set; }
        public string choicescreen_title { get; set; }
        public string draftscreen_title { get; set; }
        public string logo_url { get; set; }
        public string icon_url { get; set; }
        public string lang { get; set; }
        public string code { get; set; }

        public FormModel(Form RestData)
        {
            id = RestData.id;
            name = RestData.name;
            button_label = RestData.button_label;
            confirmation_text = RestData.confirmation_text;
            info_link = RestData.info_link;
            button_title = RestData.button_title;
            button_subtitle = RestData.button_subtitle;
            button_color = RestData.button_color;
            choicescreen_title = RestData.choicescreen_title;
            draftscreen_title = RestData.draftscreen_title;
            logo_url = RestData.logo_url;
            icon_url = RestData.icon_url;

            // Select is deferred, so groups holds a query over RestData.groups that builds new
            // FormGroupModel objects on every enumeration.
            groups = RestData.groups.Select(g => new FormGroupModel(g));
        }

        [Ignore]
        public IEnumerable<FormGroupModel> groups { get; set; }

        [Ignore]
        public Form Form
        {
            get
            {
                // Each read builds a fresh Form, and the null-conditional lets a loaded row with
                // no groups give null groups instead of throwing.
                return new Form()
                {
                    id = id,
                    name = name,
                    button_label = button_label,
                    confirmation_text = confirmation_text,
                    info_link = info_link,
                    groups = groups?.Select(g => new FormGroup(g)).ToList(),
                    button_color = button_color,
                    button_subtitle = button_subtitle,
                    button_title = button_title,
                    choicescreen_title = choicescreen_title,
                    draftscreen_title = draftscreen_title,
                    logo_url = logo_url,
                    icon_url = icon_url
                };
            }
        }
    }
}
