/*
 * Models a meeting between event users as it arrives as JSON, with derived properties for group
 * status, whether a reschedule can be proposed, an overall response state and when the virtual
 * room button is shown. Update merges one invitee's response into the invited list and raises a
 * change for state so bound views refresh. FakeScheduleItem turns the meeting into a schedule
 * entry, and MeetingSlot formats a proposed slot's times according to the event's timezone setting
 * and the device offset. Several members read RootModel.Root.CurrentUser, so they need a current
 * user to be set.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Sentry;
using rallavio.Util;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Globalization;

namespace rallavio
{
    public class Meeting : BindableBase
    {
        public int initiator_id { get; set; }
        public User initiator { get; set; }
        public string name { get; set; }
        public string details { get; set; }
        public DateTime start { get; set; }
        public DateTime end { get; set; }
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        public DateTimeOffset start_local { get; set; }
        public DateTimeOffset end_local { get; set; }
        public int event_id { get; set; }
        public List<Invited> invited { get; set; }

        public Location location { get; set; }
        public int? location_id { get; set; }

        public int id { get; set; }

        public int? question_id { get; set; }

        public bool blocked { get; set; }

        public bool cancelled { get; set; }
        public string Cancel_Reason { get; set; }

        public bool can_cancel { get; set; }

        public string virtualroom_url { get; set; }
        public string virtualroom_code { get; set; }

        /// <summary>
        /// Goes negative once the start has passed; for example, a start of 10:00 UTC read at 09:45
        /// UTC gives 15 minutes.
        /// </summary>
        public TimeSpan timeToStart
        {
            get
            {
                return start_utc - DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Stays true after the start, because negative remaining times are also at or below the
        /// threshold; with a threshold of 10, 15 minutes left gives false and 5 gives true.
        /// </summary>
        public bool enableSessionContentButton
        {
            get
            {
                return timeToStart.TotalMinutes <= AppUtil.MEETING_ROOM_OPEN_MINUTES;
            }
        }

        public bool is_group
        {
            get
            {
                // With no initiator (id 0) the meeting needs more than two invitees to count as a
                // group, otherwise more than one; for example, initiator 5 with invitees A and B
                // is a group, while initiator 0 with the same two invitees is not.
                return (initiator_id == 0 && invited.Count > 2) || (initiator_id > 0 && invited.Count > 1);
            }
        }

        public bool can_propose_reschedule
        {
            get
            {
                if (is_group)
                    return false;

                // Needs a current user and a non-null invited list.
                var selfId = RootModel.Root.CurrentUser.Id;
                // An initiator other than the current user already counts as the other party.
                var hasotheruser = initiator_id > 0 && !(initiator_id == selfId);

                // A user_id 0 entry returns false at once, even if another user was already found.
                foreach (var user in invited)
                {
                    //can't re-schedule meeting rooms, which are id 0
                    if (user.user_id == 0)
                        return false;

                    if (user.user_id != selfId)
                    {
                        hasotheruser = true;
                    }
                }

                return hasotheruser;
            }
        }

        public static class MeetingState
        {
            public const int New = 0;
        }

        /// <summary>
        /// Returns -1 when cancelled or when no invitee has state 0 or 1, returns 0 when some
        /// invitee has state 0 and none has 1, and returns 1 as soon as any invitee has state 1;
        /// for example, states [2,0] give 0, [0,1] give 1 and an empty list gives -1.
        /// </summary>
        public int state
        {
            get
            {
                var res = -1;
                if (cancelled)
                    return -1;

                foreach (var i in invited)
                {
                    if (i.state == 0 && res < 1)
                        res = 0;

                    if (i.state == 1)
                    {
                        res = 1;
                        break;
                    }
                }

                return res;
            }
        }

        /// <summary>
        /// The first invitee entry with this id decides, and later duplicates are ignored; a user
        /// who is not invited gets false.
        /// </summary>
        public bool requires_action(int uid)
        {
            if (cancelled)
                return false;

            foreach (var i in invited)
            {
                if (i.user_id == uid)
                    return i.state == 0;
            }

            return false;
        }

        public string formatted_start_time
        {
            get
            {
                // Formats in 24-hour form, building the culture from AppUtil.Locale() on every
                // read.
                return this.start.ToString("HH:mm", new System.Globalization.CultureInfo(AppUtil.Locale()));
            }
        }

        public Meeting()
        {
        }

        /// <summary>
        /// All fields are filled by the model's Populate, not by this constructor.
        /// </summary>
        public Meeting(MeetingModel mm)
        {
            mm.Populate(this);
        }

        /// <summary>
        /// Marks the entry as selected but not selectable; location is dereferenced, so it must be
        /// set.
        /// </summary>
        public EventSchedule FakeScheduleItem(Event ev, int currentUserId)
        {
            var s = new EventSchedule()
            {
                start = start,
                end = end,
                start_utc = start_utc,
                end_utc = end_utc,
                start_local = start_local,
                end_local = end_local,
                name = this.SummaryName(currentUserId),
                location = location.name,
                is_selected = true,
                is_selectable = false
            };

            // Only meetings with a virtual room URL get the enter button, and it uses the same
            // opening window as enableSessionContentButton.
            if (!String.IsNullOrWhiteSpace(virtualroom_url))
            {
                s.session_content_url = virtualroom_url;
                s.session_content_button_label = ev.GetLocalizedString("button.enter_meeting");
                s.session_content_url_open = "handler";
                s.session_content_display_time = AppUtil.MEETING_ROOM_OPEN_MINUTES;
                s.session_content_display_type = "virtual_room";
            }

            return s;
        }

        /// <summary>
        /// The current user is always left out, and the initiator comes first when it is someone
        /// else.
        /// </summary>
        public List<EventParticipant> SuggestParticipants()
        {
            var res = new List<EventParticipant>();
            var selfId = RootModel.Root.CurrentUser.Id;
            if (initiator_id > 0 && initiator_id != selfId)
            { //m.initiator_id is 0 when it is a group meeting. Then all participants are invited.
                res.Add(new EventParticipant(initiator));
            }

            foreach (var invited in invited)
            {
                if (invited.user_id != selfId)
                {
                    res.Add(invited.ToEventParticipant());
                }
            }

            return res;

        }

        /// <summary>
        /// Without a break the loop keeps the last matching entry, so with duplicates only that one
        /// is removed. A response from the initiator is not added back, which keeps the initiator
        /// out of the invited list.
        /// </summary>
        public void Update(Invited response)
        {
            Invited orginal = null;
            foreach (var i in this.invited)
            {
                if (i.user_id == response.user_id)
                {
                    orginal = i;
                }
            }

            if (orginal != null)
                this.invited.Remove(orginal);

            if (this.initiator_id != response.user_id)
                this.invited.Add(response);

            if (response.Meeting != null)
            {
                cancelled = response.Meeting.cancelled;
                Cancel_Reason = response.Meeting.Cancel_Reason;

                if (response.Meeting.initiator != null)
                {//meeting requests dont return initiator. we know the status
                    // Needs this meeting's initiator to be non-null, since only the availability
                    // flag is copied onto it.
                    initiator.Pref_available_for_chat = response.Meeting.initiator.Pref_available_for_chat;
                }
            }

            // Only state is announced, although cancelled and Cancel_Reason may also have changed.
            OnPropertyChanged("state");
        }

        /// <summary>
        /// Returns the first entry for the user, or null when none matches.
        /// </summary>
        public Invited findInvited(int userId)
        {
            foreach (var i in this.invited)
            {
                if (i.user_id == userId)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// An explicit name wins; otherwise another user's initiation shows that user's full name,
        /// and the current user's own request shows all invitee names joined, such as "A, B". The
        /// initiator must be set whenever name is blank.
        /// </summary>
        public string SummaryName(int currentUserId)
        {
            if (!String.IsNullOrWhiteSpace(name))
                return name;

            //only for meeting requests
            if (initiator.Id != currentUserId)
            {
                return initiator.Fullname;
            }
            else
            {
                var info = this.invited.ConvertAll<string>(invited => invited.user.Fullname);
                return string.Join(", ", info);
            }
        }

        /// <summary>
        /// Compares the device's offset at that instant with the stored offset; a slot stored at
        /// +02:00 read on a device at +01:00 gives false.
        /// </summary>
        public bool IsUserOnSameOffset()
        {
            if (start_local.ToLocalTime().Offset == start_local.Offset)
                return true;
            return false;
        }
    }

    /// <summary>
    /// Adds the rejected invitation to the normal meeting fields.
    /// </summary>
    public class NewMeetingResponse : Meeting
    {
        public Invited rejected_meeting { get; set; }
        public NewMeetingResponse() { }
    }

    public class Location
    {
        public int event_id { get; set; }
        public string image_url { get; set; }

        //QA session specific
        public int? question_id { get; set; }

        public string name { get; set; }
    }

    public class MeetingSlotsResult : ResultResponse<MeetingSlot>
    {
    }

    public class MeetingSlot
    {
        public int Self_available { get; set; }
        public int Others_available { get; set; }
        public int Self_blocked { get; set; }
        public int Self_busy { get; set; }
        public int Others_busy { get; set; }
        public bool mendatory_session { get; set; }
        public string Type { get; set; } //qa, meeting
        public string Name { get; set; }
        public bool note_required { get; set; }
        public string note_description { get; set; }
        public int Program_id { get; set; }
        public List<int> Location_ids { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTimeOffset start_utc { get; set; }
        public DateTimeOffset end_utc { get; set; }
        public DateTimeOffset start_local { get; set; }
        public DateTimeOffset end_local { get; set; }

        public bool IsUserOnSameOffset()
        {
            if (start_local.ToLocalTime().Offset == start_local.Offset)
                return true;
            return false;
        }

        /// <summary>
        /// Uses three cases: device time only when the event shows user timezones, event time plus
        /// device time when the offsets differ, and event time alone otherwise. For example, 10:00
        /// to 11:00 stored at +02:00 on a device at +01:00 gives "10:00 - 11:00", a new line, then
        /// the localized label with "09:00 - 10:00". The separator has spaces only in that second
        /// case.
        /// </summary>
        public string IntervalString(Event currentEvent)
        {
            if (currentEvent.show_in_user_timezone)
            {
                return start_utc.ToLocalTime().ToString("HH:mm") + "-" + end_utc.ToLocalTime().ToString("HH:mm"); ;
            }
            if (!IsUserOnSameOffset())
            {
                return $"{Start.ToString("HH:mm")} - {End.ToString("HH:mm")}\n{currentEvent.GetLocalizedString("label.in-your-timezone")}: {start_utc.ToLocalTime().ToString("HH:mm")} - {end_utc.ToLocalTime().ToString("HH:mm")}";
            }

            return Start.ToString("HH:mm") + "-" + End.ToString("HH:mm");
        }
    }

    public class MessageStatus
    {
        public string sent { get; set; }
        public MessageStatus() { }
    }

}
