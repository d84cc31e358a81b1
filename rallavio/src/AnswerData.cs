/*
 * Holds one answer to a question, with its attachments and ids. Setting content raises a change
 * notice through SetProperty from BindableBase. Reading answerer gives the result of Anonimize()
 * when the anonymous flag is set.
 */
using System;
using System.Collections.Generic;

namespace rallavio
{
    public class AnswerData : BindableBase
    {
        public DateTime date_created { get; set; }
        public List<Attachment> attachments { get; set; }
        public DateTime? attachment_expires { get; set; }
        public int id { get; set; }
        public int? answerer_id { get; set; }
        public int question_id { get; set; }
        public bool? anonymous { get; set; }

        private string _content;
        public string content { 
            get {
                return _content;
            } set {
                SetProperty(ref _content, value, nameof(content));
            } 
        }

        private UserInfo _answerer;
        public UserInfo answerer {
            get {
                // A null anonymous flag counts as false. A null stored answerer is returned as
                // null without calling Anonimize. The setter stores the raw value, so the flag
                // only affects reads.
                return anonymous.GetValueOrDefault() && _answerer != null 
                    ? _answerer.Anonimize()
                    : _answerer;
            }
            set {
                _answerer = value;
            }
        }
        public bool is_favorite { get; set; }
        public int chat_id { get; set; }


    }
}
