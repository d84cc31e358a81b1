/*
 * Turns links into app screens and opens them. GetInternalScreen parses a URL's path and query
 * with regular expressions. It loads the event through the service from AppSessionUtil when none
 * is supplied, then dispatches on the section segment to per-section builders. Each builder parses
 * deeper ids and falls back to a list screen or null. NavigateToLink tries that internal route
 * first, then hands mail, launcher and plain web links to the platform or an in-app web screen.
 * Separately, OpenAppForm loads a form, continues a pending answer or saves a new one, and reports
 * failures through the opener page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using rallavio.data.model;
using rallavio.Util;

namespace rallavio.Helpers
{
    /// <summary>
    /// Shared router reached through Instance. Its only field is that instance, so every method
    /// works from its arguments, the session service, RootModel.Root and App.
    /// </summary>
    public class LinkManager
    {
        /// <summary>
        /// Created on the first read of Instance and reused on every later read.
        /// </summary>
        private static LinkManager _Instance;

        /// <summary>
        /// Protected, so code outside the class and its subclasses reaches the router through
        /// Instance.
        /// </summary>
        protected LinkManager() { }

        public static LinkManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new LinkManager();
                }
                return _Instance;
            }
        }


		/// <summary>
		/// Returns the event home for any /events/{id}/{word} link, whatever section the word
		/// names. The pattern is unanchored and has no hyphen, so it matches anywhere in the path
		/// and query. For example, /events/42/news gives id 42. A URL that Uri cannot parse, a
		/// missing match, an empty or non-numeric id, or a failed or empty fetch all give null.
		/// </summary>
		public async Task<ZALRARELContentPage> GetEventHome(string url)
		{
			Event zalrarelEvent = null;
			try
			{
				var uri = new Uri(url);

				var eventsUrlRegex = new Regex(@"\/events\/([0-9]*)\/([a-zA-Z]*)", RegexOptions.CultureInvariant);
				Match eventsMatch = eventsUrlRegex.Match(uri.PathAndQuery);

				if (!eventsMatch.Success)
					return null;

				int eventId;
				if (eventsMatch.Groups.Count == 3 && int.TryParse(eventsMatch.Groups[1].Value, out eventId))
				{
					// The local event starts null, so both checks hold and every parsed id leads
					// to a fetch.
					if (zalrarelEvent == null || eventId == zalrarelEvent.id)
					{
						if (zalrarelEvent == null)
						{
							try
							{
								// Fetch errors are swallowed so that a failure shows up as the
								// null result checked next.
								zalrarelEvent = await AppSessionUtil.getEvnezaService().GetUserEventAsync(eventId);
							}
							catch (Exception) {}

							if (zalrarelEvent == null)
								return null;

							return new EventHome(zalrarelEvent, false);
						}
					}
				}
			}
			catch (Exception) {}
			return null;
		}

        /// <summary>
        /// Links can be:
        /// {root link}/add/{code} or a short code link {get. host}/{code}
        /// {root link}/events/{eventId}/... These links will always be deep links and therefore a specific event must be loaded
        /// </summary>
        /// <param name="url"></param>
        /// <param name="zalrarelEvent"></param>
        /// <returns></returns>
        public async Task<ZALRARELContentPage> GetInternalScreen(string url, Event zalrarelEvent = null)
        {
            // Any exception from URI parsing, service calls or the section builders is caught at
            // the end and turns into null, which NavigateToLink reads as "no internal screen". A
            // relative or malformed url therefore gives null rather than throwing.
            try
            {
                EvnezaService service = AppSessionUtil.getEvnezaService();
                var uri = new Uri(url);
                // PathAndQuery keeps the query string still escaped. The patterns below therefore
                // see text such as ?filter=..., and the participants builder decodes it itself.
                var subPath = uri.PathAndQuery;

                var addEventUrlRegex = new Regex(@"\/add\/([0-9a-zA-Z]*)", RegexOptions.CultureInvariant);
                Match addEventsMatch = addEventUrlRegex.Match(subPath);

                // Anchored to the whole path and query, so only a single alphanumeric segment
                // matches. A short link with a query string or a second segment is not treated as
                // a code.
                var coolshortCodeUrlRegex = new Regex(@"^/([a-zA-Z0-9]+)$");
                Match shortEventsUrlMatch = coolshortCodeUrlRegex.Match(subPath);
                // Codes are recognised either by an /add/{code} segment on any host or by a
                // single-segment path on a host starting with get. When choosing the code, the
                // /add/ match takes precedence.
                if ((addEventsMatch.Success) || (uri.Host.StartsWith("get.") && shortEventsUrlMatch.Success))
                {
                    var id = addEventsMatch.Success ? addEventsMatch.Groups[1].Value : shortEventsUrlMatch.Groups[1].Value;
                    // The preview tells whether the user already has the event. If so, the full
                    // event is loaded and its home opened; otherwise the code preview screen is
                    // returned. An exception here ends as null through the outer catch.
                    var preview = await service.GetEventPreview(id);
                    if (preview.added == true)
                    {
                        var ev = await service.GetUserEventAsync(preview.event_id);
                        return new EventHome(ev, false);
                    }
                    else
                        return new AddEventCodePreview(preview);
                }
                else
                {
                    // Unlike GetEventHome's pattern, this one allows hyphens in the section, which
                    // lets start-networking reach its case.
                    var eventsUrlRegex = new Regex(@"\/events\/([0-9]*)\/([a-zA-Z\-]*)", RegexOptions.CultureInvariant);
                    Match eventsMatch = eventsUrlRegex.Match(subPath);

                    if (!eventsMatch.Success)
                        return null;

                    // When the caller passes an event, the link must name that same id. A link to
                    // a different event returns null instead of loading it.
                    if (eventsMatch.Groups.Count != 3 || !int.TryParse(eventsMatch.Groups[1].Value, out var eventId) || (zalrarelEvent != null && eventId != zalrarelEvent.id))
                        return null;

                    if (zalrarelEvent == null)
                    {
                        try
                        {
                            // The fetch resumes on the calling context, so the page constructors
                            // below run there.
                            zalrarelEvent = await service.GetUserEventAsync(eventId);
                        }
                        catch (Exception) { }

                        if (zalrarelEvent == null)
                            return null;
                    }

                    // Matching is exact and case-sensitive, so an unknown or differently cased
                    // section reaches default and the method returns null. Each builder receives
                    // the full path and query and applies its own patterns.
                    switch (eventsMatch.Groups[2].Value)
                    {
                        case "start-networking":
                            return new rallavio.Views.StartNetworkingScreen(zalrarelEvent);
                        case "meetings":
                            return await Meetings(zalrarelEvent, subPath);
                        case "availability":
                            return new ManageMeetingAvailabilityScreen(zalrarelEvent);
                        case "schedule":
                            return await Schedule(zalrarelEvent, subPath);
                        case "speakers":
                            return await Speakers(zalrarelEvent, subPath);
                        case "content":
                            return await Content(zalrarelEvent, subPath);
                        case "participants":
                            return await Participants(zalrarelEvent, subPath);
                        case "qa":
                            return await Question(zalrarelEvent, subPath);
                        case "news":
                            return await News(zalrarelEvent, subPath);
                        // Sponsor and exhibitors links share one builder, whose letters-only
                        // section group accepts either word.
                        case "sponsor":
                        case "exhibitors":
                            return await Exhibitors(zalrarelEvent, subPath);
                        case "agenda":
                            return await Agenda(zalrarelEvent, subPath);
                        case "enrich":
                            return await Enrichment(zalrarelEvent, subPath);
                        default:
                            // We don't recognize the URL.  Must be a bad Event ID or something, so do nothing.
                            break;
                    }
                }
            }
            catch (Exception e) {}
            return null;
        }

		/// <summary>
		/// Opens a link and returns whether something was shown. The order decides the target.
		/// Internal app screens win first, then mailto opens the mail composer. Next, handler or
		/// _blank targets and http or tel links go to the platform launcher. Anything else opens in
		/// the in-app web screen tinted with primColor, which is the only place sponsor, shareText
		/// and chatUri are used.
		/// </summary>
		public async Task<bool> NavigateToLink(Event zalrarelEvent, string uri, Color primColor, PromotionalItem sponsor = null, string openIn = null, string shareText = null, string chatUri = null)
        {
            // GetInternalScreen catches its own exceptions and returns null for anything it cannot
            // route, so non-app links fall through to the cases below.
            var page = await GetInternalScreen(uri, zalrarelEvent);
            if (page != null)
            {
                return await App.PushAsync(page);
            }
            if (uri.StartsWith("mailto:"))
            {
                // The recipient is the uri with the "mailto:" text and any query removed. Only
                // FeatureNotSupportedException is caught here, and it is logged and gives false.
                string email = uri.Replace("mailto:", "").Split('?')[0];
                try
                {
                    await Email.Default.ComposeAsync(new EmailMessage
                    {
                        To = new List<string>(1) { email },
                    });
                    return true;
                }
                catch (FeatureNotSupportedException ex)
                {
                    App.ErrorTracker.LogException(ex, true, new Dictionary<string, string>
                                                                         {
                                                                             { "where", nameof(NavigateToLink) },
                                                                             { "openin", openIn },
                                                                             { "uri", uri }
                                                                         });
                }
                return false;
            }
            else if (openIn == "handler" || openIn == "_blank" || uri.StartsWith("http://") || uri.StartsWith("mailto:") || uri.StartsWith("tel:"))
            {
                // new Uri throws for a string it cannot parse, and that exception leaves this
                // method. A false launcher result is logged with the openIn value and uri, then
                // returned.
                var opened = await Launcher.TryOpenAsync(new Uri(uri));
                if (!opened) App.ErrorTracker.LogException(new Exception("Unable to open URI " + uri), true, new Dictionary<string, string>
                                                                                                              {
                                                                                                                  { "where", nameof(NavigateToLink) },
                                                                                                                  { "openin", openIn },
                                                                                                                  { "uri", uri }
                                                                                                              });
                return opened;
            }
            if (!uri.StartsWith("https://"))
                uri = "https://" + uri;
            return await App.PushAsync(new HyperLinkScreen(uri, primColor, sponsor, shareText, chatUri));
        }

        /// <summary>
        /// Handles /events/{id}/agenda/subevent/{subId}: the sub-event is looked up in the loaded
        /// event's Subevents and opened through GetCommunityEventScreen, which may itself return
        /// null. Any other agenda link, or an id not found among the sub-events, falls back to the
        /// event list.
        /// </summary>
        protected async Task<ZALRARELContentPage> Agenda(Event zalrarelEvent, string subPath)
        {
            var agendaUrlRegex = new Regex(@"\/events\/([0-9]*)\/agenda/subevent\/([0-9]*)", RegexOptions.CultureInvariant);
            Match agendaMatch = agendaUrlRegex.Match(subPath);
            if (agendaMatch.Success && agendaMatch.Groups.Count == 3 && int.TryParse(agendaMatch.Groups[2].Value, out var subEventId))
            {
                Event subEvent = null;
                // The loop does not stop at the first hit, so if several sub-events share an id,
                // the last one is used.
                foreach (Event ev in zalrarelEvent.Subevents)
                {
                    if (ev.id == subEventId)
                    {
                        subEvent = ev;
                    }
                }

                if (subEvent != null)
                {
                    return await GetCommunityEventScreen(zalrarelEvent, subEvent);
                }
            }
            return new Views.EventListScreen(zalrarelEvent);
        }

        /// <summary>
        /// Opens one exhibitor for /events/{id}/{section}/{itemId}, or the exhibitor list
        /// otherwise. For example, /events/12/exhibitors/34 fetches item 34. /events/12/exhibitors
        /// leaves the third group empty, so TryParse fails and the list is shown. A failed or empty
        /// fetch also falls back to the list.
        /// </summary>
        protected async Task<ZALRARELContentPage> Exhibitors(Event zalrarelEvent, string subPath)
        {
            var exhibitorUrlRegex = new Regex(@"\/events\/([0-9]*)\/([a-zA-Z]*)\/?([0-9]*)", RegexOptions.CultureInvariant);
            Match exhibitorMatch = exhibitorUrlRegex.Match(subPath);
            if (exhibitorMatch.Success && exhibitorMatch.Groups.Count == 4 && int.TryParse(exhibitorMatch.Groups[3].Value, out var subId))
            {
                Exhibitor subItem = null;
                try
                {
                    subItem = await AppSessionUtil.getEvnezaService().GetExhibitorAsync(zalrarelEvent.id, subId);
                }
                catch (Exception) { }

                if (subItem != null)
                {
                    return new SponsorDetailScreen(subItem, zalrarelEvent) { PrimaryColor = zalrarelEvent.PrimaryColor };
                }
            }

            return new ExhibitorsScreen(zalrarelEvent);
        }

        /// <summary>
        /// Opens a content directory or item. The lazy [0-9/]*? lets the first numeric segment
        /// after content become the directory id. For /events/5/content/10/20, dirId is 10 and
        /// subId is 20. For the path in the comment below, dirId is 2244372 and the third group is
        /// empty because videos is not digits.
        /// </summary>
        protected async Task<ZALRARELContentPage> Content(Event zalrarelEvent, string subPath)
        {
            var contentUrlRegex = new Regex(@"\/events\/([0-9]*)\/content[0-9\/]*?\/([0-9]*)\/?([0-9]*)", RegexOptions.CultureInvariant);
            Match contentMatch = contentUrlRegex.Match(subPath);
            //content/2244372/videos/131
            if (contentMatch.Success && contentMatch.Groups.Count == 4 && int.TryParse(contentMatch.Groups[2].Value, out var dirId))
            {
                // With an item id, the directory's exhibitors are fetched and the item is found by
                // Id. A directory item opens as a nested list; any other item opens as a detail
                // screen that also receives the whole result.
                if (int.TryParse(contentMatch.Groups[3].Value, out var subId))
                {
                    ExhibitorsResult exhibitorsResult = null;
                    Exhibitor subItem = null;
                    try
                    {
                        exhibitorsResult = await AppSessionUtil.getEvnezaService().GetExhibitorsAsync(zalrarelEvent.id, null, dirId);
                        subItem = exhibitorsResult.Result.FirstOrDefault(r => r.Id == subId);
                    }
                    catch (Exception)
                    {
                        // ignore
                    }

                    if (subItem != null && exhibitorsResult != null)
                    {
                        if (subItem.Is_directory)
                            return new ExhibitorsScreen(zalrarelEvent, subItem);
                        return new SponsorDetailScreen(subItem, zalrarelEvent, exhibitorsResult) { PrimaryColor = zalrarelEvent.PrimaryColor };
                    }
                }

                // Used when the item id is empty or the item lookup produced nothing. dirId is
                // then looked up among the event's buttons and opened as a directory list or a
                // detail screen.
                var promotionalItem = zalrarelEvent.buttons.FirstOrDefault(b => b.Id == dirId);
                if (promotionalItem.Is_directory)
                    return new ExhibitorsScreen(zalrarelEvent, promotionalItem);
                return new SponsorDetailScreen(promotionalItem, zalrarelEvent, null) { PrimaryColor = zalrarelEvent.PrimaryColor };
            }
            // Reached when the content pattern does not match, for example /events/5/content with
            // no following slash, or when the directory group is empty.
            return null;
        }

        /// <summary>
        /// events/{zalrarelEvent}/meetings/create/ - booking meetings
        /// events/{zalrarelEvent}/meetings/yyyymmdd - filtering for day
        /// events/{zalrarelEvent}/meetings - meeting home
        /// events/{zalrarelEvent.id}/start-networking - bookings home
        /// </summary>
        /// <param name="zalrarelEvent"></param>
        /// <param name="subPath"></param>
        /// <returns></returns>
        protected async Task<ZALRARELContentPage> Meetings(Event zalrarelEvent, string subPath)
        {
            // Three patterns are tried in order, most specific first. A create segment followed by
            // digits that parse exactly as yyyyMMdd opens the speed-date booking screen.
            var meetingBookUrlRegexBook = new Regex(@"\/events\/([0-9]*)\/([a-zA-Z]*)\/create\/([0-9]*)", RegexOptions.CultureInvariant);
            Match meetingBookMatch = meetingBookUrlRegexBook.Match(subPath);
            if (meetingBookMatch.Success && meetingBookMatch.Groups.Count == 4 && DateTime.TryParseExact(meetingBookMatch.Groups[3].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var meetingDateBook))
            {
                return new Views.SpeeddateScreen(zalrarelEvent);
            }
            else
            {
                // A create segment without a valid date, or start-networking after the section,
                // opens the networking start screen instead.
                meetingBookUrlRegexBook = new Regex(@"\/events\/([0-9]*)\/([a-zA-Z]*)\/(create|start-networking)", RegexOptions.CultureInvariant);
                meetingBookMatch = meetingBookUrlRegexBook.Match(subPath);
                if (meetingBookMatch.Success)
                {
                    return new rallavio.Views.StartNetworkingScreen(zalrarelEvent);
                }
                else
                {
                    // Everything else is the meetings home. A trailing segment that parses as
                    // yyyyMMdd becomes meetingDate, and an empty or unparsable segment leaves it
                    // null.
                    var meetingsUrlRegex = new Regex(@"\/events\/([0-9]*)\/([a-zA-Z]*)\/?([0-9]*)", RegexOptions.CultureInvariant);
                    Match meetingsMatch = meetingsUrlRegex.Match(subPath);
                    if (meetingsMatch.Success && meetingsMatch.Groups.Count == 4)
                    {
                        DateTime? meetingDate = null;
                        DateTime meeting;
                        if (DateTime.TryParseExact(meetingsMatch.Groups[3].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out meeting))
                        {
                            meetingDate = meeting;
                        }

                        return new MeetingsScreen(zalrarelEvent, meetingDate, true);
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Example /events/{eventId}/schedule/{scheduleItem.start date in format: yyyyMMdd}/cat/{showCategory in format: all converted to lower case and stripping all non word characters (special chars)}
		/// /events/{eventId}/schedule/{scheduleItem.start date in format: yyyyMMdd}/{scheduleItem.id}
		/// /events/{eventId}/schedule/{scheduleItem.start date in format: yyyyMMdd}/{scheduleItem.id}/speakers/{speaker.id}
		/// </summary>
		/// <param name="zalrarelEvent"></param>
		/// <param name="subPath"></param>
		/// <returns></returns>
		protected async Task<ZALRARELContentPage> Schedule(Event zalrarelEvent, string subPath)
		{
			// The category form is checked first: it needs a /cat/ segment after the date segment
			// and yields one day's filtered items. If the fetch or filtering throws, the method
			// returns null without trying the other forms.
			var scheduleMatch =
				new Regex(@"\/events\/([0-9]*)\/([a-zA-Z]*)\/([0-9]*)\/cat\/([a-zA-Z]*)", RegexOptions.CultureInvariant)
					.Match(subPath);
			if (scheduleMatch.Success && scheduleMatch.Groups.Count == 5)
			{
				try
				{
					var result = (await AppSessionUtil.getEvnezaService().GetEventProgramAsync(zalrarelEvent, false))
						?.Response;
					var catQuery = scheduleMatch.Groups[4].Value;
					var date = scheduleMatch.Groups[3].Value;
					// An item is kept when its display category, lowercased with every non-word
					// character removed, equals the link's category and its start formats to the
					// link's date. For example, Key-Note! becomes keynote and matches cat/keynote.
					// The link's category is compared as given, so cat/KeyNote matches nothing.
					// Items with a blank category are skipped.
					var dailyProgram = result.Result.FindAll(obj =>
					{
						if (string.IsNullOrWhiteSpace(obj.display_category))
							return false;
						return Regex.Replace(obj.display_category.ToLower(), @"\W", "").Equals(catQuery) &&
							   obj.start.ToString("yyyyMMdd") == date;
					});
					return new ScheduleSubScreen(zalrarelEvent, dailyProgram, result, new ScheduleScreen(zalrarelEvent));
				}
				catch (Exception)
				{
				}
			}
			else
			{
				// Here the third group is the date segment and the optional fourth is the program
				// item id. /events/3/schedule/{date}/45 gives programId 45. A link ending at the
				// date leaves the fourth group empty and reaches the plain schedule screen below.
				scheduleMatch =
					new Regex(
						@"\/events\/([0-9]*)\/([a-zA-Z]*)\/([0-9]*)\/?([0-9]*)",
						RegexOptions.CultureInvariant).Match(subPath);
				if (scheduleMatch.Success && scheduleMatch.Groups.Count == 5 &&
					int.TryParse(scheduleMatch.Groups[4].Value, out var programId))
				{
					try
					{
						var result = (await AppSessionUtil.getEvnezaService().GetEventProgramAsync(zalrarelEvent, false))?.Response;
						// An id not found in the program gives null rather than the schedule list.
						var programItem = result.Result.FirstOrDefault(e => e.id == programId);
						if (programItem == null)
							return null;
						// The speaker form must carry the item id before /speakers. An empty
						// speaker id fails TryParse, so .../45/speakers opens the program item
						// detail instead.
						scheduleMatch =
							new Regex(
								@"\/events\/([0-9]*)\/([a-zA-Z]*)\/([0-9]*)\/([0-9]*)\/speakers\/?([0-9]*)",
								RegexOptions.CultureInvariant).Match(subPath);
						if (scheduleMatch.Success && scheduleMatch.Groups.Count == 6 && int.TryParse(scheduleMatch.Groups[5].Value, out var speakerId))
						{
							var speaker = programItem.speakers.FirstOrDefault(sp => sp.id == speakerId);
							if (speaker == null)
								return null;
							// The speaker is mapped into a participant for the profile screen. The
							// name goes into Last_name, the description fills both description
							// fields, and an empty photo URL becomes the image name
							// no_speaker.png.
							var part = new EventParticipant()
							{
								Last_name = speaker.name,
								Linkedin_profile_url = speaker.linkedin_url,
								Image_url = string.IsNullOrEmpty(speaker.photo_url) ? "no_speaker.png" : speaker.photo_url,
								Position = speaker.position,
								Company = speaker.company,
								user_id = speaker.user_id,
								Description = speaker.description,
								HTMLDescription = speaker.description,
								speaker_id = speaker.id,
							};
							var publicProfile = false;
							var eventSpeedDateId = 0;
							// A speed-date item passes its own id to the profile screen and any
							// other item passes 0. The profile is always opened with publicProfile
							// false.
							if (programItem is { display_type: "speeddate" })
							{
								eventSpeedDateId = programItem.id;
							}
							return new ProfileScreen(part, zalrarelEvent, publicProfile, eventSpeedDateId);
						}

						return new ProgramItemDetailScreen(zalrarelEvent, programItem, result);
					}
					catch (Exception)
					{
					}
				}
				else if (scheduleMatch.Success && scheduleMatch.Groups.Count == 5)
				{
					return new ScheduleScreen(zalrarelEvent);
				}
			}
			return null;
		}

        /// <summary>
        /// Three qa forms are tried in order. /qa/{id} opens the question screen at that id,
        /// /qa/all/question/{id} opens one fetched question's answers, and /qa/all opens the full
        /// question screen.
        /// </summary>
        protected async Task<ZALRARELContentPage> Question(Event zalrarelEvent, string subPath)
        {
            var questionUrlRegex = new Regex(@"\/events\/([0-9]*)\/qa\/([0-9]*)", RegexOptions.CultureInvariant);
            Match questionMatch = questionUrlRegex.Match(subPath);
            // The first pattern also matches /qa/all/... with an empty id group, because [0-9]*
            // can match nothing before all. TryParse then fails and the later forms are tried.
            if (questionMatch.Success && questionMatch.Groups.Count == 3 && int.TryParse(questionMatch.Groups[2].Value, out var questionId))
            {
                return new EventQuestionScreen(zalrarelEvent, questionId);
            }
            else
            {
                questionUrlRegex = new Regex(@"\/events\/([0-9]*)\/qa\/all\/question\/([0-9]*)", RegexOptions.CultureInvariant);
                questionMatch = questionUrlRegex.Match(subPath);
                if (questionMatch.Success && questionMatch.Groups.Count == 3)
                {
                    if (int.TryParse(questionMatch.Groups[2].Value, out var qId))
                    {
                        try
                        {
                            // All of the event's questions are fetched and searched by id. A
                            // missing question or a fetch error falls through to null, not to the
                            // question list.
                            var response = await AppSessionUtil.getEvnezaService().GetEventQuestionAsync(zalrarelEvent.id);

                            var question = response?.Response?.FirstOrDefault(x => x.id == qId);

                            if (question != null)
                                return new QuestionAnswerScreen(question, zalrarelEvent);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    // A qa link with neither a number nor all after it, such as /events/5/qa/,
                    // matches none of the forms and returns null.
                    questionUrlRegex = new Regex(@"\/events\/([0-9]*)\/qa\/all\/?", RegexOptions.CultureInvariant);
                    questionMatch = questionUrlRegex.Match(subPath);
                    if (questionMatch.Success && questionMatch.Groups.Count == 2)
                    {
                        return new EventQuestionScreen(zalrarelEvent);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the participant list, optionally with a filter preset from the link. A filter link
        /// first clears the event's stored filter state, so an earlier selection does not mix with
        /// the link's selection.
        /// </summary>
        protected async Task<ZALRARELContentPage> Participants(Event zalrarelEvent, string subPath)
        {
	        //deeplink url https://{app_domain}/events/{event_id}/participants?filter=category1@option11,option12,....$category2@option21,option22,option23........
	        var filterUrlRegex = new Regex(@"\/events\/([0-9]*)\/participants\/?\??filter=(.*)", RegexOptions.CultureInvariant);
            // Everything after filter= becomes the filter value, including any later query
            // parameters. It may follow ?, a slash or participants directly.
            Match filterMatch = filterUrlRegex.Match(subPath);
            if (filterMatch.Success && filterMatch.Groups.Count == 3)
            {
                //reset filter set
                if (RootModel.Root.GlobalFilterStateByEventId?.ContainsKey(zalrarelEvent.id) == true && RootModel.Root.GlobalFilterStateByEventId[zalrarelEvent.id] != null)
                {
                    RootModel.Root.GlobalFilterStateByEventId[zalrarelEvent.id]?.Clear();
                }

                ParticipantsScreen participantsScreen = new ParticipantsScreen(zalrarelEvent);

                if (!string.IsNullOrWhiteSpace(filterMatch.Groups[2].Value))
                {
					// filter format category1@option11,option12$category2@option21,option22 
					var filterSet = new Dictionary<string, List<CategoryOption>>();
					// Decoding turns escapes such as %40, and + signs, back into characters before
					// splitting. For example, Role@Speaker,Host$Country@France gives two segments:
					// Role with speaker and host, and Country with france.
					var selectedOptionsString = WebUtility.UrlDecode(filterMatch.Groups[2].Value);
					//decompose the filter string
					var selectedOptionsForCategoryString = selectedOptionsString.Split('$');
					foreach (var selectedOptions in selectedOptionsForCategoryString)
					{
						// Segments without exactly one @ are skipped.
						var keyValue = selectedOptions.Split('@');
						if (keyValue.Length == 2)
						{
							var values = keyValue[1].Split(',').Select(v => v.ToLower());
							// The server's filter categories are fetched again for each
							// well-formed segment. Category and option names are compared
							// case-insensitively with the link's values, and unknown categories
							// and options are dropped.
							var filterCategories = (await AppSessionUtil.getEvnezaService().GetEventParticipantsFilterAsync(zalrarelEvent.id)).categories;
							var category = filterCategories.FirstOrDefault(c => c.name?.ToLower() == keyValue[0]?.ToLower());
							if (category != null)
							{
								var categoryOptions = category.options?.Where(X => values.Contains(X.name.ToLower()))?.ToList();
								if (categoryOptions.Count > 0)
								{
									// Add throws if two segments resolve to the same category
									// name. That exception ends in GetInternalScreen, which
									// returns null.
									filterSet.Add(category.name, categoryOptions);
								}
							}
						}
					}
					// The stored state is replaced only when at least one option matched;
					// otherwise it stays as cleared above.
					if (filterSet.Count > 0)
					{
						RootModel.Root.GlobalFilterStateByEventId[zalrarelEvent.id] = filterSet;
					}
					
					return participantsScreen;
                }
                else
                {
	                // With an empty filter value, the list screen is pushed here. The filter
	                // picker, sharing the list's view model, is returned for the caller to push on
	                // top of it.
	                App.Navigation.PushAsync(participantsScreen);
					return new ParticipantsFilterScreen(participantsScreen.ViewModel, zalrarelEvent);
                }
            }

            // A participants link without filter= opens the plain list.
            filterUrlRegex = new Regex(@"\/events\/([0-9]*)\/participants\/?", RegexOptions.CultureInvariant);
            filterMatch = filterUrlRegex.Match(subPath);
            if (filterMatch.Success && filterMatch.Groups.Count == 2)
            {
                return new ParticipantsScreen(zalrarelEvent);
            }

            return null;
        }

        /// <summary>
        /// Opens one news item for /events/{id}/news/{newsId}, or the news list otherwise. The news
        /// is fetched with false as the second argument and searched by Id. A missing item or a
        /// failed fetch also falls back to the list.
        /// </summary>
        protected async Task<ZALRARELContentPage> News(Event zalrarelEvent, string subPath)
        {
	        try
	        {
		        var newsUrlRegex = new Regex(@"\/events\/([0-9]*)\/news\/?([0-9]*)\/?", RegexOptions.CultureInvariant);
		        Match newsMatch = newsUrlRegex.Match(subPath);
		        if (newsMatch.Success)
		        {
			        if (newsMatch.Groups.Count == 3 && int.TryParse(newsMatch.Groups[2].Value, out var newsId))
			        {
				        try
				        {
					        News news = (await AppSessionUtil.getEvnezaService().GetEventNewsAsync(zalrarelEvent.id, false))?.FirstOrDefault(x => x.Id == newsId);

					        if (news != null)
						        return new NewsDetailScreen(news, zalrarelEvent);
				        }
				        catch (Exception)
				        {
				        }
			        }

			        return new EventNews(zalrarelEvent);
		        }
	        }
	        catch (Exception)
	        {
	        }

	        return null;
        }

        /// <summary>
        /// Searches each program item's speakers for the linked id and opens the first hit through
        /// AppUtil.GetSpeakerScreen. The inner break ends the speaker loop and the outer check ends
        /// the item loop. A link without an id, an unknown id or a failed program fetch opens the
        /// speakers list.
        /// </summary>
        protected async Task<ZALRARELContentPage> Speakers(Event zalrarelEvent, string subPath)
        {
	        try
	        {
		        var speakersUrlRegex = new Regex(@"\/events\/([0-9]*)\/speakers\/?([0-9]*)\/?", RegexOptions.CultureInvariant);
		        Match speakersMatch = speakersUrlRegex.Match(subPath);
		        if (speakersMatch.Success)
		        {
			        if (speakersMatch.Groups.Count == 3 && int.TryParse(speakersMatch.Groups[2].Value, out var speakerId))
			        {
				        try
				        {
					        var scheduleResult = await AppSessionUtil.getEvnezaService().GetEventProgramAsync(zalrarelEvent);
					        Speaker backtoSpeaker = null;
					        foreach (var pItem in scheduleResult.Response.Result)
					        {
						        foreach (var pItemSpeaker in pItem.speakers)
						        {
							        if (pItemSpeaker.id == speakerId)
							        {
								        backtoSpeaker = pItemSpeaker;
								        break;
							        }
						        }

						        if (backtoSpeaker != null)
						        {
							        break;
						        }
					        }

					        if (backtoSpeaker != null)
					        {
						        return AppUtil.GetSpeakerScreen(zalrarelEvent, backtoSpeaker);
					        }
				        }
				        catch (Exception)
				        {
					        // ignore
				        }
			        }

			        return new SpeakersListScreen(zalrarelEvent);
		        }
	        }
	        catch (Exception)
	        {
	        }

	        return null;
        }
        
        /// <summary>
        /// Picks the screen for a community sub-event. A full event is sought first in the user's
        /// loaded events, then fetched when the user has joined or preview is allowed. Joinable
        /// events not found, and every agenda item, go to the join screen. A found event opens as
        /// its home, or as the closed screen when closed; otherwise the result is null.
        /// </summary>
        public async Task<ZALRARELContentPage> GetCommunityEventScreen(Event community, Event obj)
        {
            Event evFull = null;
            // An agenda item starts as its own full event, but a matching entry in
            // RootModel.Root.Events replaces it.
            if (obj.IsAgendaItem())
            {
                evFull = obj;
            }
            foreach(Event ev in RootModel.Root.Events)
            {
                if (obj.id == ev.id)
                {
                    evFull = ev;
                    break;
                }
            }

            try
            {
                var service = AppSessionUtil.getEvnezaService();
                if (evFull == null && (obj.joined || obj.Preview_Allowed))
                {
                    evFull = await service.GetUserEventAsync(obj.id);
                }
            }
            catch (Exception ex)
            {
                // A fetch failure is only logged. evFull stays null and the decision below
                // proceeds without it.
                App.ErrorTracker.LogException(ex, "EventHome::_tap_subevent");
            }
            if ((!obj.joined && evFull == null // Event is not found as active user event, otherewise - awesome for non joined communities a join-event screen
                && obj.can_join_or_register) || obj.IsAgendaItem()) // can join from life EB data
            {
                // A missing logo and missing settings are filled from the community on obj itself
                // before the join screen opens. An existing logo or settings object is left
                // unchanged.
                if (string.IsNullOrWhiteSpace(obj.logo_url))
                {
                    obj.logo_url = community.logo_url; // current community url for sub events - preloaded details url is invalid
                }

                if (obj.settings == null)
                {
                    // situation for agenda events where default icon set may not exists.
                    obj.settings = new EventSetting
                    {
                        primary_color = community.PrimaryColor.ToHex(),
                        secondary_color = community.SecondaryColor.ToHex()
                    };
                }
                return new JoinEvent(obj, community.PrimaryColor);
            }
            else if (evFull != null)
            {
                if (evFull.closed)
                {
                    return new Views.EventClosedScreen(evFull);
                }
                else
                {
                    return new EventHome(evFull, true, community.PrimaryColor);
                }
            }
            return null;
        }

        /// <summary>
        /// Needs a numeric package id: /events/5/enrich/8 opens package 8. /events/5/enrich gives
        /// an empty group, so TryParse fails and the method returns null; NavigateToLink then
        /// handles it as a non-app link.
        /// </summary>
        public async Task<ZALRARELContentPage> Enrichment(Event zalrarelEvent, string subPath)
        {
            var enrUrlRegex = new Regex(@"\/events\/([0-9]*)\/enrich\/?([0-9]*)\/?", RegexOptions.CultureInvariant);
            Match enrichmentMatch = enrUrlRegex.Match(subPath);
            if (enrichmentMatch.Success && enrichmentMatch.Groups.Count == 3 && int.TryParse(enrichmentMatch.Groups[2].Value, out var enrichmentPackageId))
            {
                return new EnrichmentScreen(zalrarelEvent, enrichmentPackageId);
            }

            return null;
        }
        
        /// <summary>
        /// Opens an app form by code in the current user's language, defaulting to en. A pending
        /// first answer is continued with its grouped form and saved answers; otherwise a new
        /// pending answer with a fresh Guid is saved and an empty form opened. Exceptions are
        /// stored on openerPage, split into WebException and general captures, and
        /// ProcessException(true) runs after either path.
        /// </summary>
        public async Task OpenAppForm(string formCode, ZALRARELContentPage openerPage)
		{
			EvnezaService evnezaService = null;
			Event zalrarelEvent = null;
			rallavio.Models.Form formDb = null;
			try
			{
				evnezaService = AppSessionUtil.getEvnezaService();
				var lang = evnezaService.CurrentUser?.Language_code ?? "en";
				formDb = await evnezaService.GetAppForm(formCode, lang);

				// create dummy zalrarelEvent to get GOLD color
				zalrarelEvent = new Event
				{
					id = 0,
					settings = new EventSetting()
					{
						primary_color = formDb.button_color
					}
				};
				
				// Only the first answer in the returned list is considered. With none, or with a
				// status other than pending, a new answer is started.
				var answers = await evnezaService.GetFormAnswerListAsyn(formDb.id);
				var formAnswer = answers.FirstOrDefault();
				var isPending = formAnswer != null && await evnezaService.GetFormStatusAsync(formDb.id, formAnswer.id.ToString()) == FormStatus.pending;
				if (isPending)
				{
					var formAnswerId = formAnswer.id.ToString();
					//opening grouped forms
					var formGroupResults = await evnezaService.GetFormByFormId(formDb.id, formAnswerId);
					var formAnswers = await evnezaService.GetAllAnswers(formDb.id, formAnswerId);

					// The push is queued on the main thread, so this method, and ProcessException
					// below, can finish before the form screen appears.
					Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
					{
						//workaround to push to navigation only if current page is same as page pushed this action
						if (App.Navigation?.CurrentPage == openerPage)
						{
							await App.PushAsync(new Views.FormScreen(new ViewModels.FormViewModel(zalrarelEvent, formDb.id, formAnswerId,
							        formGroupResults,
							        formAnswers)));
						}
					});
				}
				else
				{
					// The new answer id is saved as pending before the form opens, so the screen
					// and the stored record share it.
					Guid formAnswerId = Guid.NewGuid();
					await SaveAllForms(formDb.id, formAnswerId);
					Device.BeginInvokeOnMainThread(async () =>
					{
						//workaround to push to navigation only if current page is same as page pushed this action
						if (App.Navigation?.CurrentPage == openerPage)
						{
							await App.PushAsync(new Views.FormScreen(new ViewModels.FormViewModel(zalrarelEvent, formDb.id, formAnswerId.ToString(), formDb, null)));
						}
					});
				}

			}
			catch (WebException webEx)
			{
				// The capture keeps the exception with its original stack trace for the opener
				// page to handle in ProcessException.
				openerPage.CapturedWebException = ExceptionDispatchInfo.Capture(webEx);
			}
			catch (Exception ex)
			{
				openerPage.CapturedNormalException = ExceptionDispatchInfo.Capture(ex);
			}

			await openerPage.ProcessException(true);
		}

		/// <summary>
		/// Stores a pending answer record for the form with event_id 0 and the current user's id,
		/// or 0 when no user is set. A save failure is logged with the class name and not rethrown,
		/// so OpenAppForm goes on to open the form either way.
		/// </summary>
		private async Task SaveAllForms(int formId, Guid formAnswerId)
		{
			EvnezaService service = AppSessionUtil.getEvnezaService();
			var answer = new FormAnswerModel()
			{
				id = formAnswerId,
				form_id = formId,
				event_id = 0,
				user_id = service.CurrentUser?.Id ?? 0,
				status = FormStatus.pending
			};
			try
			{
				await service.SaveAllForms(answer);
			}
			catch (Exception ex)
			{
				var props = new Dictionary<string, string>
				{
					{ "where", GetType().Name }
				};

				App.ErrorTracker.LogException(ex, true, props);
			}
		}
	}
}
