/*
 * Lists the participants of one question category, with active participants ranked first and the
 * top three numbered. It reuses the base list's header and favorite logic but replaces the row
 * template with activity rows. Its updateEventParticipants hides the base method rather than
 * overriding it, so a call through a ParticipantList reference runs the base version.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using rallavio.Util;

namespace rallavio
{
    public class QuestionCategoryParticipantListView : ParticipantList
    {
        private QuestionCategory category;

        public QuestionCategoryParticipantListView(Event _event, QuestionCategory category)
           : base(_event)
        {
            Color primaryColor = ViewUtil.parseColor(_event.settings.primary_color);

            this.category = category;

            // Runs after the base constructor and replaces the base swipe template with
            // ZALRARELCell rows.
            ItemTemplate = new DataTemplate(() =>
            {
                var result = new ZALRARELCell();

                var eventBar = new ParticipantActivityStackLayout(primaryColor);
                eventBar.zalrarelEvent = _event;
                result.View = eventBar;

                return result;
            });
        }

        public void updateEventParticipants(IEnumerable<EventParticipant> userList, bool statusSort = false)
        {
            // Ranks by the sum of the first two entries stored for this category, so [2,3] (score
            // 5) precedes [1,1] (score 2), and participants without an entry score 0. Ties are
            // ordered by SortString. The list items are the objects returned by CloneWithCategory.
            var participantGroup = userList
                .OrderByDescending(u => u.active_in_question_categories != null && u.active_in_question_categories.ContainsKey(category.id) ? u.active_in_question_categories[category.id][0] + u.active_in_question_categories[category.id][1] : 0)
                .ThenBy(u => u.SortString)
                .GroupBy(u => u.active_in_question_categories != null && u.active_in_question_categories.ContainsKey(category.id), u => u.CloneWithCategory(category.id))
                .Select(uGroup => new Grouping<string, EventParticipant>((uGroup.Key ? zalrarelEvent.GetLocalizedString("label.Active") : ""), uGroup));

            var grouplist = new ObservableCollection<Grouping<string, EventParticipant>>(participantGroup);

            // bij de beste drie (indien aanwezig), toon positie ipv bolletje
            if (grouplist.Count > 0 && grouplist[0].Key == zalrarelEvent.GetLocalizedString("label.Active"))
            {
                // With two active participants, only badges 1 and 2 are set.
                for (int i = 0; i < 3 && i < grouplist[0].Count; i++)
                {
                    grouplist[0][i].Badge = i + 1;
                }
            }

            ItemsSource = grouplist;
        }

    }
}
