/*
 * Models a form: a Form holds FormGroups, and each group holds FormQuestions with their options. A
 * group built from a stored FormGroupModel gets its questions by deserializing a JSON string.
 * Answers live in each question's Value list. IsValid checks every question against its type and
 * required flag, and IsAnswered then applies the group's proceed_condition. EnabledCondition,
 * FormAnswer and FormAnswerQuestion carry conditions and submitted answers.
 */
using rallavio.Data.Model;
using rallavio.Helpers;
using rallavio.Util;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallavio.Models
{
    public class Form
    {
        public int id { get; set; }
        public string name { get; set; }
        public string button_label { get; set; }
        public string info_link { get; set; }
        public string confirmation_text { get; set; }
        public string button_title { get; set; }
        public string button_subtitle { get; set; }
        public string button_color { get; set; }
        public string draftscreen_title { get; set; }
        public string choicescreen_title { get; set; }
        public string logo_url { get; set; }
        public string icon_url { get; set; }
        public List<FormGroup> groups { get; set; }

    }

    public class FormGroup
    {
        public FormGroup()
        {

        }

        /// <summary>
        /// Copies the stored group's fields and deserializes the questions from their JSON string;
        /// position and formAnswerId keep their defaults.
        /// </summary>
        public FormGroup(FormGroupModel formGroupModel)
        {
            id = formGroupModel.id;
            form_id = formGroupModel.form_id;
            icon = formGroupModel.icon;
            title = formGroupModel.title;
            description = formGroupModel.description;
            proceed_condition = formGroupModel.proceed_condition;
            proceed_condition_error_label = formGroupModel.proceed_condition_error_label;
            questions = JsonConvert.DeserializeObject<List<FormQuestion>>(formGroupModel.questions);
            save_button_label = formGroupModel.save_button_label;
        }

        public int id { get; set; }
        public int form_id { get; set; }
        public string icon { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string proceed_condition { get; set; }
        public string proceed_condition_error_label { get; set; }
        public int position { get; set; }

        public List<FormQuestion> questions { get; set; }
        public string save_button_label { get; set; }
        public Guid formAnswerId { get; set; }

        /// <summary>
        /// Every question must be valid first. With no proceed_condition the group counts as
        /// answered. Otherwise the group is answered only if at least one hasAnswer condition
        /// points to a question in this group that has an answer. Other operators and unknown
        /// question ids are ignored, so a list with no matching hasAnswer entry leaves the group
        /// unanswered.
        /// </summary>
        public bool IsAnswered
        {
            get
            {
                if (!IsValid)
                {
                    return false;
                }

                bool ok = true;

                if (!string.IsNullOrEmpty(proceed_condition))
                {
                    var conds = JsonConvert.DeserializeObject<List<EnabledCondition>>(proceed_condition);
                    ok = false;
                    foreach (EnabledCondition condition in conds)
                    {
                        if (condition._operator == "hasAnswer")
                        {
                            var question = questions.FirstOrDefault(qst => qst.id == condition.formquestion_id);
                            if (question != null)
                            {
                                ok = ok || question.HasAnswer;
                            }
                        }
                    }
                }

                return ok;
            }
        }

        /// <summary>
        /// A group with no question list is invalid; otherwise the check stops at the first invalid
        /// question.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (questions == null)
                {
                    return false;
                }
                foreach (FormQuestion question in questions)
                {
                    if (!question.IsValid)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }

    public class FormQuestion
    {

        public int id { get; set; }
        public int formgroup_id { get; set; }
        public bool in_summary { get; set; }
        public bool required { get; set; }
        public bool retrieve_online { get; set; }
        public List<int> depends_on { get; set; }
        public ControlType type { get; set; }
        public string label { get; set; }

        public bool prefill { get; set; }
        public bool hide_when_user_known { get; set; }

        /// <summary>
        /// Display label with an asterisk appended for required questions.
        /// </summary>
        public string LableStar
        {
            get
            {
                return required == true ? label + "*" : label;
            }

        }
        public int position { get; set; }
        public int max_options { get; set; }
        public int min_options { get; set; }

        public List<FormQuestionOption> options { get; set; }

        /// <summary>
        /// Holds the user's answers and is skipped by Newtonsoft serialization; only the first
        /// entry is used by HasAnswer and the type checks.
        /// </summary>
        [JsonIgnore]
        public List<string> Value { get; set; } = new List<string>();

        [JsonIgnore]
        public bool HasAnswer
        {
            get
            {
                // If the first entry is blank the question counts as unanswered, even when later
                // entries are filled.
                return Value != null && Value.Count > 0 && !string.IsNullOrWhiteSpace(Value[0]);
            }

        }


        [JsonIgnore]
        public bool IsValid
        {
            get
            {
                // Option questions check only the number of selections: with min_options 1 and
                // max_options 3, two selections pass and none fail. The required flag is not
                // consulted here.
                if (type == ControlType.options)
                {
                    int valueSize = Value.Count;
                    return (valueSize >= min_options) && (valueSize <= max_options);
                }

                if (HasAnswer)
                {
                    if (this.type == ControlType.email)
                    {
                        return AppUtil.IsValidEmail(Value[0]);
                    }

                    if (this.type == ControlType.numeric)
                    {
                        return AppUtil.IsValidNumeric(Value[0]);
                    }
                    if (this.type == ControlType.phone)
                    {
                        return AppUtil.IsValidPhoneNumber(Value[0]);
                    }
                    return true;
                }
                else
                {
                    // An empty answer passes when the question is optional, or when it is marked
                    // hide_when_user_known and a current user exists.
                    return !required || (hide_when_user_known && AppSessionUtil.getEvnezaService().CurrentUser != null);
                }
            }
        }
    }



    public class FormQuestionOption
    {

        public int id { get; set; }
        public int form_question_id { get; set; }
        public string label { get; set; }
        public string label_line_2 { get; set; }
        public string value { get; set; }
        public int position { get; set; }
        public string enable_condition { get; set; }

        public bool isChecked { get; set; }
    }

    public class EnabledCondition
    {

        public int formquestion_id { get; set; }
        /// <summary>
        /// Maps the JSON key operator, which is a reserved word in C#.
        /// </summary>
        [JsonProperty("operator")]
        public string _operator { get; set; }

        public string[] values { get; set; }
    }

    /// <summary>
    /// Specializes the generic result wrapper for FormAnswerQuestion.
    /// </summary>
    public class FormAnswerQuestionResult : ResultResponse<FormAnswerQuestion>
    {

    }

    /// <summary>
    /// One answer row, linking a form answer id and a question id to a string value.
    /// </summary>
    public class FormAnswerQuestion
    {
        public int db_id { get; set; }
        public int form_id { get; set; }
        public string formanswer_id { get; set; }
        public int formquestion_id { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Header of a submitted form: which form, event and user, the submit time, and the status.
    /// </summary>
    public class FormAnswer
    {
        public Guid id { get; set; }
        public int form_id { get; set; }
        public int event_id { get; set; }
        public int user_id { get; set; }
        public DateTime submit_date { get; set; }
        public data.model.FormStatus status { get; set; }
    }
}
