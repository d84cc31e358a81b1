/*
 * Holds one question and rebuilds it from a stored row whose answers, asker, attachments and
 * favourite users are kept as JSON text. The row constructor parses those JSON columns and copies
 * the plain columns across. The parameterless constructor only supplies an empty answers object.
 * QuestionDescription joins the creation time with the answer count, Matches filters by search
 * text, and ShouldShow decides visibility from the category list and the current user.
 */
using System.Collections.Generic;
using rallavio.Util;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace rallavio
{
    public class AskedQuestion : BindableBase
    {

        private bool _is_favorite;
        public bool is_favorite
        {
            get => _is_favorite;
            set => SetBoolProperty(ref _is_favorite, value);
        }

        private int _favorite_count;
        public int favorite_count
        {
            get => _favorite_count;
            set => SetIntProperty(ref _favorite_count, value);
        }

        public List<int> favorite_users { get; set; }
        public bool anonymous { get; set; }
        public int id { get; set; } = 0;
        public int lastUpdateTimestamp { get; set; }
        public int event_id { get; set; }
        public QuestionAnswers answers { get; set; }
        public User asker { get; set; }
        public int? asker_id { get; set; }
        public string category { get; set; }
        public int category_id { get; set; }
        public List<Attachment> attachments { get; set; }
        public DateTime lastUpdate { get; set; }

        private string _content;
        public string content
        {
            get => _content;
            set => SetProperty(ref _content, value);
        }
        public DateTime date_created { get; set; }

        /// <summary>
        /// Built again on every read from date_created and answers, so answers must not be null; a
        /// count of 1 picks the "label.answer" key and any other count, 0 included, picks
        /// "label.answers".
        /// </summary>
        public string QuestionDescription
        {
            get
            {
                var timeAgo = AppUtil.getTimeValue(date_created);
                return timeAgo + ", " + answers.count + " " + MessageUtil.getValue(answers.count == 1 ? "label.answer" : "label.answers");
            }
        }
        public int createdTimestamp { get; set; }
        public DateTime? attachment_expires { get; set; }
        /// <summary>
        /// An empty answers object lets QuestionDescription read a count before any data is set.
        /// </summary>
        public AskedQuestion()
        {
            answers = new QuestionAnswers();
        }

        /// <summary>
        /// Blank attachments or favourite users columns become empty lists instead of null, while
        /// answers and asker are parsed without such a check.
        /// </summary>
        public AskedQuestion(data.model.AskedQuestionModel DbModel)
        {
            // This local hides the property of the same name and is stored into it further down.
            var answers = JsonConvert.DeserializeObject<QuestionAnswers>(DbModel.answers);
            var myAsker = JsonConvert.DeserializeObject<User>(DbModel.asker);

            if (!String.IsNullOrWhiteSpace(DbModel.attachments))
            {
                var attachments = JsonConvert.DeserializeObject<List<Attachment>>(DbModel.attachments);
                this.attachments = attachments;
            } else
            {
                this.attachments = new List<Attachment>();
            }

            id = DbModel.id;
            lastUpdate = DbModel.lastUpdate;
            createdTimestamp = DbModel.createdTimestamp;
            attachment_expires = DbModel.attachment_expires;
            is_favorite = DbModel.is_favorite;
            if (!String.IsNullOrWhiteSpace(DbModel.favorite_users))
                favorite_users = JsonConvert.DeserializeObject<List<int>>(DbModel.favorite_users);
            else
                favorite_users = new List<int>();

            favorite_count = DbModel.favorite_count;
            anonymous = DbModel.anonymous;
            lastUpdateTimestamp = DbModel.lastUpdateTimestamp;
            event_id = DbModel.event_id;
            asker_id = DbModel.asker_id;
            asker = myAsker;
            content = DbModel.content;
            date_created = DbModel.date_created;
            this.answers = answers;
            category = DbModel.category;
            category_id = DbModel.category_id;
        }


        /// <summary>
        /// The match ignores case because both sides are lowered; content is always searched, and
        /// the asker's name, company and position are searched only when the question is not
        /// anonymous.
        /// </summary>
        public bool Matches(string searchQuery)
        {
            if (searchQuery != null)
            {
                searchQuery = searchQuery.ToLower();
            }
            return content.ToLower().Contains(searchQuery) || (!anonymous && (asker.Fullname.ToLower().Contains(searchQuery) || asker.Company.ToLower().Contains(searchQuery) || asker.Position.ToLower().Contains(searchQuery)));
        }

        public bool ShouldShow(List<QuestionCategory> categories)
        {
            // A category id of 0 means no category, so such a question is always shown.
            if (category_id == 0) return true;

            foreach (var cat in categories)
            {
                if (cat.id == category_id)
                {
                    // A listed category shows all its questions; an unlisted one still shows the
                    // current user's own question unless its visibility is VISIBILITY_NEVER, e.g.
                    // listed false, another visibility and asker_id equal to the current user's id
                    // gives true.
                    return cat.listed || (cat.visibility != QuestionCategory.VISIBILITY_NEVER && asker_id == RootModel.Root.CurrentUser.Id);
                }
            }

            // A category id with no entry in the list hides the question.
            return false;
        }
    }


    /// <summary>
    /// Answer summary parsed from a question's answers JSON, with the count that
    /// QuestionDescription shows.
    /// </summary>
    public class QuestionAnswers : BindableBase
    {
        private int _count;
        public int count
        {
            get => _count;
            set => SetIntProperty(ref _count, value);
        }
        public int mine { get; set; }
        public List<AnswerData> data;
    }

    public class AskedQuestionAnswers
    {
        public int my_answer_count { get; set; }
        public List<AnswerData> result;
    }
}
