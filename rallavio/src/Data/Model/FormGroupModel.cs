/*
 * Flat SQLite row for one form group, filled from a FormGroup; the group's id becomes the primary
 * key and its nested question list is kept as one JSON string column.
 */
using rallavio.Models;
using Newtonsoft.Json;
using SQLite;
using System;

namespace rallavio.Data.Model
{
    public class FormGroupModel
    {
        /// <summary>
        /// A parameterless constructor lets SQLite create instances when it reads rows.
        /// </summary>
        public FormGroupModel()
        {
        }

        [PrimaryKey]
        public int id { get; set; }

        public Guid formAnswerId { get; set; }
        public int form_id { get; set; }
        public string icon { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public int position { get; set; }
        public string save_button_label { get; set; }

        /// <summary>
        /// Holds the JSON text written by the converting constructor, not a list of questions.
        /// </summary>
        public string questions { get; set; }

        public string proceed_condition { get; set; }
        public string proceed_condition_error_label { get; set; }


        public FormGroupModel(FormGroup RestData)
        {
            id = RestData.id;
            formAnswerId = RestData.formAnswerId;
            form_id = RestData.form_id;
            icon = RestData.icon;
            title = RestData.title;
            description = RestData.description;
            proceed_condition = RestData.proceed_condition;
            proceed_condition_error_label = RestData.proceed_condition_error_label;
            position = RestData.position;
            save_button_label = RestData.save_button_label;

            // Newtonsoft writes the whole list as one string, and a null questions list becomes
            // the text null.
            questions = JsonConvert.SerializeObject(RestData.questions);
        }
    }
}
