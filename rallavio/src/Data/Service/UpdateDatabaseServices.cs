/*
 * A single shared instance pulls a change summary from the server and refreshes each kind of event
 * data for the signed-in user. Updates requests the changes, turns them into one (segment, event
 * id, timestamp) entry per event and segment, and saves them through SegmentInfoService before
 * handing the response back. Each other refresh method gets the service from AppSessionUtil on
 * every call, checks for a current user and at least one session event, then sends one request per
 * event id in turn and discards the result. WebExceptions go to _handleWebException; any other
 * exception is logged to App.ErrorTracker, tagged with the method's name.
 */
using rallavio.data.model;
using rallavio.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace rallavio.data.service
{
    /// <summary>
    /// Shared service that asks the server for changes and refreshes each kind of event data.
    /// Failures are logged and swallowed. The refresh methods return true even when they fail.
    /// </summary>
    public class UpdateDatabaseServices
    {
        #region Instance
        /// <summary>
        /// Stays null until Instance is first read. After that it holds the one object that every
        /// later read returns.
        /// </summary>
        static UpdateDatabaseServices _instance;
        /// <summary>
        /// Created lazily on first access. The constructor is protected, so other classes reach it
        /// through this property.
        /// </summary>
        public static UpdateDatabaseServices Instance
        {
            get
            {
                // The first read builds the instance and every later read skips this branch, so
                // all callers share LastUpdatesFetch.
                if (_instance == null)
                    _instance = new UpdateDatabaseServices();
                return _instance;
            }
        }
        #endregion

        /// <summary>
        /// Set in UTC just before the request, so it records when the fetch started, even if the
        /// fetch then fails.
        /// </summary>
        public System.DateTime LastUpdatesFetch { get; set; }

        /// <summary>
        /// Sets no state, so LastUpdatesFetch keeps default(DateTime) until Updates runs with a
        /// signed-in user.
        /// </summary>
        protected UpdateDatabaseServices()
        {
        }

        /// <summary>
        /// Returns null when no user is signed in, or on any failure unless propagateException is
        /// true.
        /// </summary>
        public async Task<Updates> Updates(bool propagateException = false)
        {
            try
            {
                // The service is looked up on each call rather than kept in a field, so each run
                // uses whatever AppSessionUtil returns at that moment.
                var evnezaService = AppSessionUtil.getEvnezaService();
                // With no current user, nothing is requested, LastUpdatesFetch and segment info
                // stay as they were, and the method falls through to return null.
                if (evnezaService.CurrentUser != null)
                {
                    LastUpdatesFetch = System.DateTime.UtcNow;
                    var response = await evnezaService.GetUpdatesAsync().ConfigureAwait(false);

                    // Entries are (segment, event id, last server update). Each event adds nine
                    // entries, and two app-wide entries follow, so 3 events give 29.
                    var update_list = new List<Tuple<SegmentName, int, System.DateTime?>>();
                    // If response.Events is empty, only the two app-wide entries below are saved.
                    // If it is null, the foreach throws, the general catch logs it, and the method
                    // returns null unless propagateException is true.
                    foreach (EventUpdateInfo e in response.Events)
                    {
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Event, (int)e.Id, (System.DateTime?)e.Date_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Schedule, (int)e.Id, (System.DateTime?)e.Schedule_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.MeetingLocations, (int)e.Id, (System.DateTime?)e.Meeting_Locations_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.News, (int)e.Id, (System.DateTime?)e.News_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Questions, (int)e.Id, (System.DateTime?)e.Questions_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Sponsors, (int)e.Id, (System.DateTime?)e.Sponsors_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Meetings, (int)e.Id, (System.DateTime?)e.Meetings_Updated));
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Participants, (int)e.Id, (System.DateTime?)e.Participants_Updated));
                        // Chats have no per-event timestamp, so every event gets the response-wide
                        // Chat_Updated.
                        update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Chats, (int)e.Id, (System.DateTime?)response.Chat_Updated));
                    }
                    // Event id 0 holds the app-wide entries for all chats and for the event list
                    // itself.
                    update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Chats, (int)0, (System.DateTime?)response.Chat_Updated));
                    // The event-list timestamp exists only under id 0, never per event.
                    update_list.Add(Tuple.Create<SegmentName, int, System.DateTime?>(SegmentName.Events, (int)0, (System.DateTime?)response.Events_Updated));
                    // Saved before returning, so a failed save means the response is not returned.
                    await SegmentInfoService.Instance.SaveOrUpdateSegmentInfoLastUpdate(update_list).ConfigureAwait(false);
                    // Reached only after the segment timestamps are stored, so a caller that gets
                    // a response can rely on the save having completed.
                    return response;
                }
            }
            catch (System.Net.WebException ex)
            {
                // Only some HTTP statuses are logged; see _handleWebException.
                _handleWebException(ex);
                // With propagateException true, the caller gets the same exception after
                // _handleWebException has run. Otherwise execution continues to return null.
                if (propagateException) throw ex;
            }
            catch (System.Exception ex)
            {
                // The "where" tag names the method, so logged failures from the different refresh
                // paths can be told apart.
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.Updates" },
                };
                // The exception is logged here in every case, before the propagateException check
                // decides whether to rethrow.
                App.ErrorTracker.LogException(ex, true, attributes);
                if (propagateException) throw ex;
            }
            // Shared exit for the no-user case and for any caught exception that is not rethrown.
            return null;
        }

        /// <summary>
        /// Returns null when no user is signed in or the request fails, and an empty list when the
        /// server returns no events.
        /// </summary>
        public async Task<System.Collections.Generic.IList<Event>> UpdateEventModel(bool force = false)
        {
            // Stays null unless a user is signed in and the request completes without throwing.
            System.Collections.Generic.IList<Event> returnList = null;
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService.CurrentUser != null)
                {
                    // Without ConfigureAwait(false), the copy loop below resumes on the captured
                    // context, if one exists.
                    var response = await evnezaService.CurrentUserEventsAsync(force);
                    // A new list is filled in the server's order, so three returned events give a
                    // three-item list that is separate from response.Response.
                    returnList = new System.Collections.Generic.List<Event>();
                    foreach (Event event0 in response.Response)
                    {
                        returnList.Add(event0);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // If the exception came from the copy loop after the list was created, the partly
                // filled list is returned rather than null.
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return returnList;
        }

        /// <summary>
        /// Requests news for each session event one after another, waiting for each request before
        /// the next, and passes force through unchanged.
        /// </summary>
        public async Task<bool> UpdateEventNews(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                // The null-conditional Count makes the comparison false both for a null event list
                // and for an empty one, so either case skips all requests.
                if (evnezaService.CurrentUser != null && evnezaService.SessionUserEvents?.Count > 0)
                {
                    // The loop walks a snapshot, so changes to the session's event list during the
                    // awaits do not affect it.
                    var events = new List<int>(evnezaService.SessionUserEvents);
                    foreach (int eventid in events)
                    {
                        // The result is not used here; only the request matters.
                        var response = await evnezaService.GetEventNewsAsync(eventid, force);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // The first failure ends the loop, so later events are not refreshed, and the
                // method still returns true.
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventNews" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Refreshes sponsors through the exhibitor request, one event at a time, with the same
        /// fixed second and third arguments for every event.
        /// </summary>
        public async Task<bool> UpdateEventSponsors(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService.CurrentUser != null && evnezaService.SessionUserEvents?.Count > 0)
                {
                    var events = new List<int>(evnezaService.SessionUserEvents);
                    foreach (int eventid in events)
                    {
                        // Requests run in order, so a failure for one event stops the ones after
                        // it.
                        var response = await evnezaService.GetExhibitorsAsync(eventid,"", 0, force);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventSponsors" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Refreshes each event's questions and, depending on segment staleness or force, tells the
        /// matching RootModel event that its questions changed.
        /// </summary>
        public async Task<bool> UpdateEventQuestionModel(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService.CurrentUser != null && evnezaService.SessionUserEvents?.Count > 0)
                {
                    // A copy of the session list is iterated, so the awaits below cannot
                    // invalidate the enumeration.
                    foreach (int eventid in new List<int>(evnezaService.SessionUserEvents))
                    {
                        // Read before the questions are fetched, so Stale describes the data as it
                        // was before this refresh.
                        var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Questions, eventid);
                        // The event id is passed directly; force decides whether the service may
                        // reuse what it already holds.
                        await evnezaService.GetEventQuestionAsync((int)eventid, force);
                        // Listeners are notified only when the data was stale or the refresh was
                        // forced. Events missing from RootModel are skipped.
                        if (segmentInfo.Stale || force)
                        {
                            // If RootModel.Root or its Events list is null, the null-conditional
                            // chain yields null, and the event is skipped just like a missing one.
                            var evento = RootModel.Root?.Events?.FirstOrDefault(ev => ev.id == eventid);
                            if (evento == null) continue;
                            // Subscribers to this event object receive the property name
                            // "QuestionUpdate" and not a real property name.
                            evento.OnPropertyChanged("QuestionUpdate");
                        }
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventQuestionModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Refreshes meeting points for each session event in sequence.
        /// </summary>
        public async Task<bool> UpdateEventMeetingLocationsModel(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService.CurrentUser != null && evnezaService.SessionUserEvents?.Count > 0)
                {
                    var events = new List<int>(evnezaService.SessionUserEvents);
                    foreach (int eventid in events)
                    {
                        // ConfigureAwait(false) lets the loop continue on any thread. Nothing
                        // after this await touches RootModel objects, unlike the question refresh.
                        var response = await evnezaService.GetEventMeetingPointAsync(eventid, force).ConfigureAwait(false);
                    }

                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventMeetingLocationsModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Refreshes meetings for each session event, passing force through.
        /// </summary>
        public async Task<bool> UpdateEventMeetingModel(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                // A null service skips the refresh here. In the methods that read CurrentUser
                // without ?., a null service throws and is logged by the general catch.
                if (evnezaService?.CurrentUser != null && evnezaService?.SessionUserEvents?.Count > 0)
                {
                    // The session's own list is iterated, not a copy as in the news, sponsor,
                    // question, meeting-location, participant and chat refreshes.
                    foreach (int eventid in evnezaService.SessionUserEvents)
                    {
                        var response = await evnezaService.GetMeetingsAsync(eventid, force);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventMeetingModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// The schedule request needs the full event object, so each event is loaded first and then
        /// passed to the program request.
        /// </summary>
        public async Task<bool> UpdateEventScheduleModel(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService?.CurrentUser != null && evnezaService?.SessionUserEvents?.Count > 0)
                {
                    foreach (int eventid in evnezaService.SessionUserEvents)
                    {
                        // The event is loaded without force; only the program request honours
                        // force.
                        var evento = await evnezaService.GetUserEventAsync(eventid, false);
                        // The event returned by the load above is passed in as-is; the program
                        // request receives it even if the load returned null.
                        var response = await evnezaService.GetEventProgramAsync(evento, force);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventScheduleModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Refreshes participants from the server for each session event, taken from a snapshot of
        /// the list.
        /// </summary>
        public async Task<bool> UpdateEventParticipantModel(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService?.CurrentUser != null && evnezaService?.SessionUserEvents?.Count > 0)
                {
                    foreach (int eventid in new List<int>( evnezaService.SessionUserEvents ))
                    {
                        // Every event is requested with force passed through and the same fixed
                        // third argument, false.
                        var response = await evnezaService.ServerGetEventParticipantsAsync(eventid, force, false);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateEventParticipantModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Refreshes chat sessions per session event. The per-event Chats timestamps saved by
        /// Updates all carry the same response-wide value.
        /// </summary>
        public async Task<bool> UpdateChatModel(bool force = false)
        {
            try
            {
                var evnezaService = AppSessionUtil.getEvnezaService();
                if (evnezaService?.CurrentUser != null && evnezaService?.SessionUserEvents?.Count > 0)
                {
                    foreach (int eventid in new List<int>(evnezaService.SessionUserEvents))
                    {
                        // One request per event id. A WebException on any event ends the loop and
                        // the method still reports true.
                        var response = await evnezaService.GetAllChatSession(eventid, force);
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                _handleWebException(ex);
            }
            catch (System.Exception ex)
            {
                var attributes = new Dictionary<string, string>
                {
                    { "where", "UpdateDatabaseServices.UpdateChatModel" },
                };
                App.ErrorTracker.LogException(ex, true, attributes);
            }
            return true;
        }

        /// <summary>
        /// Logs only 400, 401, 403, 404 and 500 responses. Other statuses, and WebExceptions
        /// without an HTTP response, are dropped without a log.
        /// </summary>
        private void _handleWebException(System.Net.WebException ex)
        {
            // Only responses that are HttpWebResponse get a status code to check; any other
            // response type fails this test.
            if (ex.Response is System.Net.HttpWebResponse exceptionResponse)
            {
                // For example, a 404 or 401 response is logged, while a 503 or 409 response
                // matches none of these and passes silently.
                if (exceptionResponse.StatusCode == HttpStatusCode.NotFound ||
                    exceptionResponse.StatusCode == HttpStatusCode.InternalServerError ||
                    exceptionResponse.StatusCode == HttpStatusCode.Forbidden ||
                    exceptionResponse.StatusCode == HttpStatusCode.Unauthorized ||
                    exceptionResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    // The request URI is attached so the failing endpoint can be told apart.
                    var attributes = new Dictionary<string, string>
                    {
                        { "where", "UpdateDatabaseServices" },
                        { "uri", exceptionResponse.ResponseUri.ToString() }
                    };
                    // Logged with the request URI, unlike the general catches, which only record
                    // the method name.
                    App.ErrorTracker.LogException(ex, true, attributes);
                }
            }
        }
    }
}
