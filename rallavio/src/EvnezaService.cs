/*
 * Serves the app's data needs by combining calls to the REST client with local database caches.
 * Most reads check a per-segment record (last fetch time, Stale flag), go to the server only when
 * that record is too old, stale or forced, and otherwise answer from the cache; if the network
 * fails, they fall back to cached rows unless the cache is empty or the caller forced a refresh.
 * Each cached read holds its own one-slot semaphore and runs on a thread-pool thread. Login paths
 * set CurrentUser, which resets the REST client, and then register the push token. Logout, whether
 * called directly or triggered by a "logout" message, empties the database, drops the session user
 * and rebuilds the navigation stack on a startup screen.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using rallavio;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

using rallavio.Data;
using rallavio.Data.Model;
using rallavio.Util;
using rallavio.Data.Service;
using Microsoft.Maui.Networking;
using System.Threading;
using rallavio.Services;
using Newtonsoft.Json;
using Plugin.StoreReview;
using System.Linq;
using rallavio.IClasses;
using rallavio.Models;
using Microsoft.Maui.Controls;
using System.Security.Cryptography;
using rallavio.data.model;
using CommunityToolkit.Maui.Alerts;
using Sentry;
using System.Web;
using Mopups.Services;
using rallavio.data.service;

namespace rallavio
{
    public class EvnezaService : IEvnezaService
    {
        /// <summary>
        /// Guards HandleLogoutMessage so that several "logout" messages arriving together start
        /// only one forced logout; it is set before the main-thread work is queued and cleared once
        /// ForceInvalidSessionLogout returns true.
        /// </summary>
        bool isLoggingOut = false;
        /// <summary>
        /// Backing field for RemoteAPI; created on first use of that property and then reused for
        /// the life of this service.
        /// </summary>
        private EvnezaRestAPI _api;
        private string RootURL { get; set; }

        /// <summary>
        /// The signed-in user is kept in RootModel.Root rather than in this class, so any code
        /// reading RootModel sees the same user; a null value means nobody is logged in, which
        /// Loggedin relies on.
        /// </summary>
        public SessionUser CurrentUser
        {
            get
            {
                return RootModel.Root.CurrentUser;
            }

            set
            {
                // The new user is stored first and the client reset follows, so the reset happens
                // after the change; it also runs when logout assigns null.
                RootModel.Root.CurrentUser = value;
                // Going through RemoteAPI creates the client if none exists yet, so this setter
                // never dereferences a null field.
                RemoteAPI.ResetClient();
            }
        }

        public List<int> SessionUserEvents { get; set; }

        public EvnezaRestAPI RemoteAPI
        {
            get
            {
                // Lazily builds the client with the root URL passed to the constructor; later
                // reads return the same instance.
                return _api ?? (_api = new EvnezaRestAPI { RootURL = RootURL });
            }
        }



        public EvnezaService(string root)
        {
            // The root URL must be stored before anything reads RemoteAPI, because the client
            // takes its RootURL only when it is first created.
            RootURL = root;
            SessionUserEvents = new List<int>();
            // Any "logout" message from a EvnezaRestAPI sender reaches HandleLogoutMessage,
            // which then forces a local logout.
            MessagingCenter.Subscribe<EvnezaRestAPI>(this, "logout", HandleLogoutMessage);
        }

        public bool Loggedin()
        {
            return (CurrentUser != null);
        }

        /// <summary>
        /// Registers a new account on the server; a null result means registration gave no user and
        /// leaves local state untouched.
        /// </summary>
        public async Task<SessionUser> RegisterAsync(string firstName, string lastName, string email, string password = null)
        {
            var user = await RemoteAPI.RegisterAsync(firstName, lastName, email, password);
            if (user != null)
            {
                // The user is saved locally before CurrentUser is set, so a restart can restore
                // the session even if the later token registration fails.
                await SessionUserService.Instance.SaveUser(new data.model.SessionUserModel(user)).ConfigureAwait(false);
                CurrentUser = user;
                App.ErrorTracker.SetUserIdentifier(user.Id.ToString());
                // Unlike SetupCurrentUser, this call is not wrapped in a try, but
                // RegisterDeviceToken itself catches and logs its own exceptions and returns
                // false.
                await RegisterDeviceToken().ConfigureAwait(false);
            }
            return user;
        }

        public async Task<Tuple<string, bool>> RegisterOrganizerAsync(string firstName, string lastName, string email, string password)
        {
            return await RemoteAPI.RegisterOrganizerAsync(firstName, lastName, email, password);
        }

        public async Task<int> UpgradeOrganizerAsync()
        {
            return await RemoteAPI.UpgradeOrganizerAsync();
        }

        private readonly SemaphoreSlim currentUserEventsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getEventNewsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getUserEventLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getEventQuestionLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getAllEventParticipantsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim GetExhibitorsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getEventProgramLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getMeetingsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getChatsLock = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim getEventMeetingPointLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Returns true straight away once a token has been registered during this app run.
        /// Otherwise it registers the known push token with the server, or asks the platform to
        /// obtain one, and in every other case returns false.
        /// </summary>
        public async Task<bool> RegisterDeviceToken()
        {
            if (App.PushTokenRegistered)
            {
                return true;
            }
            try
            {
                App.Logger.Log("Enter RegisterDeviceToken");
                // Push is treated as enabled when the preference has never been set, because the
                // default passed to Preferences.Get is true.
                if (!string.IsNullOrEmpty(App.PushToken) &&
                Preferences.Get(Configuration.PushNotificationsEnabledSetting, true))
                {
                    // The flag is raised before the server call so that a second caller arriving
                    // meanwhile returns true at the top instead of registering again; the server's
                    // answer then overwrites it.
                    App.PushTokenRegistered = true;
                    var registerResponse = await RemoteAPI.RegisterDeviceToken().ConfigureAwait(false);                    
                    App.PushTokenRegistered = registerResponse.Response;                    
                    return registerResponse.Response;
                } else if (Preferences.Get(Configuration.PushNotificationsEnabledSetting, true))
                {                  
                    // if push token is empty, it will register for push and retrieve the token
                    var Pn = DependencyService.Get<IPushNotifications>();
                    App.Logger.Log("EvnezaService::RegisterDeviceToken Registering for push at push provider");
                    Pn.Register();
                }
            }
            catch (Exception e)
            {
                // On any failure the flag is dropped again so that the next call retries the
                // registration.
                App.PushTokenRegistered = false;
                App.ErrorTracker.LogException(e, "RegisterDeviceToken");
            }
            return false;

        }

        /// <summary>
        /// Removes the device's token from the server only when a token exists and push is enabled,
        /// then clears the registered flag; the result is true on every path that does not throw.
        /// </summary>
        public async Task<bool> UnregisterDeviceToken()
        {
            if (!string.IsNullOrEmpty(App.PushToken) &&
                Preferences.Get(Configuration.PushNotificationsEnabledSetting, true))
            {
                await RemoteAPI.UnregisterDeviceToken().ConfigureAwait(false);
                App.PushTokenRegistered = false;
            }

            return true;
        }

        /// <summary>
        /// Logs in with e-mail and password and hands the result to SetupCurrentUser, which ignores
        /// a null user; unlike the social and LinkedIn paths, it does not store the user through
        /// SessionUserService.
        /// </summary>
        public async Task<SessionUser> LoginAsync(string email, string password)
        {
            SessionUser user = await RemoteAPI.LoginAsync(email, password).ConfigureAwait(false);

            await SetupCurrentUser(user);
            return user;

        }
        /// <summary>
        /// Social login with a provider name and either an OAuth2 code or a token; a non-null user
        /// is saved locally before becoming CurrentUser.
        /// </summary>
        public async Task<SessionUser> SocialLoginAsync(string provider, string oauth2_code = null, string token = null, string first_name = null, string last_name = null)
        {
            SessionUser user = await RemoteAPI.SocialLoginAsync(provider, oauth2_code, token, first_name, last_name);


            if (user != null)
            {
                await SessionUserService.Instance.SaveUser(new data.model.SessionUserModel(user)).ConfigureAwait(false);
                await SetupCurrentUser(user);
            }

            return user;
        }

        /// <summary>
        /// Same flow as SocialLoginAsync for a LinkedIn OAuth2 code: store the user locally, then
        /// make it current.
        /// </summary>
        public async Task<SessionUser> LoginLinkedinAsync(string oauth2_code)
        {
            SessionUser user = await RemoteAPI.LoginLinkedinAsync(oauth2_code).ConfigureAwait(false);
            if (user != null)
            {
                await SessionUserService.Instance.SaveUser(new data.model.SessionUserModel(user)).ConfigureAwait(false);
                await SetupCurrentUser(user);
            }
            return user;
        }

        /// <summary>
        /// Shared tail of the login paths: sets CurrentUser (which resets the REST client), tags
        /// error reports with the user id, then registers the device token. Registration errors are
        /// logged and never fail the login itself.
        /// </summary>
        private async Task SetupCurrentUser(SessionUser user)
        {
            if (user != null)
            {
                CurrentUser = user;
                App.ErrorTracker.SetUserIdentifier(user.Id.ToString());
                try
                {
                    await RegisterDeviceToken().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    App.ErrorTracker.LogException(e, "Login.RegisterDevice");
                }
            }
        }


        /// <summary>
        /// Add a new event for a user using an event code or id.
        /// </summary>
        /// <param name="eventCode">code of the new event</param>
        /// <param name="event_id">id of the new event</param>
        /// <returns></returns>
        public async Task<EventAddedResponse> AddEvent(string eventCode = null, int? event_id = null)
        {
            // Passes either the code or the id through to the server; the event is not stored
            // locally here.
            return await RemoteAPI.AddEvent(eventCode, event_id).ConfigureAwait(false);
        }

        /// <summary>
        /// Remove an event from the user.
        /// </summary>
        /// <param name="zalrarelEvent">the event object to unregister</param>
        /// <returns></returns>
        public async Task<EventUnregisteredResponse> UnregisterEvent(Event zalrarelEvent)
        {
            // The server call comes first; if it throws, none of the local copies below are
            // changed.
            var zalrarelEventUnregistered = await RemoteAPI.UnregisterEvent(zalrarelEvent.id);
            zalrarelEvent.joined = zalrarelEventUnregistered.is_joined;
            // After unregistering, the event is marked locally as joinable again and flagged as
            // unregistered so views can show that state.
            zalrarelEvent.can_join = true;
            zalrarelEvent.unregistered = true;

            // The stored row is dropped first, as only joined events are stored, then the change is
            // mirrored into the in-memory copies. These are the top-level event and, for a
            // subevent, the entry in its parent's Subevents list.
            await rallavio.data.service.EventService.Instance.DeleteEvent(zalrarelEvent.id).ConfigureAwait(false);

            Event eventObj = RootModel.Root.Events.FirstOrDefault(e => e.id == zalrarelEvent.id);
            if (eventObj != null)
            {
                eventObj.joined = zalrarelEventUnregistered.is_joined;
                eventObj.unregistered = true;
                eventObj.can_join = true;
            }
            // A positive parent_id marks a subevent; its copy inside the parent's Subevents list
            // is a separate object and has to be updated on its own.
            if (zalrarelEvent.parent_id > 0)
            {
                Event eventObj1 = RootModel.Root.Events.FirstOrDefault(e => e.id == zalrarelEvent.parent_id);
                if (eventObj1 != null)
                {
                    Event subevent = eventObj1.Subevents.FirstOrDefault(e => e.id == zalrarelEvent.id);
                    if (subevent != null)
                    {
                        // Copies from zalrarelEvent, which already carries the server's joined value
                        // set above.
                        subevent.joined = zalrarelEvent.joined;
                        subevent.can_join = zalrarelEvent.can_join;
                        subevent.unregistered = zalrarelEvent.unregistered;
                    }
                }
            }
            return zalrarelEventUnregistered;
        }

        /// <summary>
        /// Select or de-select a program item.
        /// </summary>
        /// <param name="status">true to select program item, false to de-select</param>
        /// <param name="programItem">The object representing the program session</param>
        /// <returns></returns>
        public async Task<EventScheduleSelectResult> SelectProgram(bool status, EventSchedule programItem)
        {
            // Sends the selection to the server, mirrors the outcome into every stored row for
            // this program id, and only then checks the server's error flags. The cached rows are
            // therefore written even when the call ends in an exception.
            int programId = programItem.id;
            EventScheduleSelectResult response = await RemoteAPI.SelectProgram(status, programId);


            // Several stored rows can share one program id, so all of them are loaded; an empty
            // list skips the database update.
            var DbSchedules = await rallavio.data.service.EventScheduleService.Instance
                .GetSchedulesByPK(programId);
            if (DbSchedules.Count > 0)
            {
                // On a successful select, the server may return ids in deselected. For example,
                // selecting item 12 with deselected [7] marks every row of 12 as selected and
                // every row of 7 as unselected, all written in one UpdateModel call.
                if (response.selected)
                {
                    var todo = new List<data.model.EventScheduleModel>();
                    foreach (var dbSchedule in DbSchedules)
                    {
                        dbSchedule.is_selected = true;
                        // UpdateSessionContent copies the server's program_item into the row; per
                        // the inline note, this carries the conflict data.
                        dbSchedule.UpdateSessionContent(response.program_item); //set Conflict                                                    
                        todo.Add(dbSchedule);
                    }
                    foreach (var x in response.deselected)
                    {
                        foreach (var dbSchedule in await rallavio.data.service.EventScheduleService.Instance.GetSchedulesByPK((int)x))
                        {
                            dbSchedule.is_selected = false;
                            todo.Add(dbSchedule);
                        }
                    }
                    await rallavio.data.service.EventScheduleService.Instance
                        .UpdateModel(todo);
                }                
                else
                {
                    // When the server reports the item as not selected, only the first stored row
                    // is changed, while the caller's object is cleared at once.
                    programItem.is_selected = false;
                    DbSchedules[0].is_selected = false;
                    DbSchedules[0].UpdateSessionContent(response.program_item); //set Conflict
                    await rallavio.data.service.EventScheduleService.Instance
                        .UpdateModel(DbSchedules[0]);
                } 
            }
            
            if (response.error)
            {
                // A full session is stored as full locally before the exception is thrown, so
                // cached views show the capacity state even though the caller sees an error.
                if (response.is_full)
                {
                    programItem.is_full = true;
                    if (DbSchedules.Count > 0)
                    {
                        DbSchedules[0].is_full = true;
                        await rallavio.data.service.EventScheduleService.Instance
                                .UpdateModel(DbSchedules[0]);
                    }
                    throw new ProgramItemCapacityException();
                }
                else
                {
                    throw new Exception("Unexpected program selection error");
                }
            }

            // Reached only without an error: the caller's object takes the server's selected state
            // and session content last.
            programItem.is_selected = response.selected;

            programItem.UpdateSessionContent(response.program_item);//set Conflict

            return response;

        }

        /// <summary>
        /// Rate a program item.
        /// </summary>
        /// <param name="rating">Rating value from user.</param>
        /// <param name="es">The object representing the program session.</param>
        /// <returns>True when the rating was registered. The program item gets its new rating values,
        /// e.g. its new average rating in its rate_average property.</returns>
        public async Task<bool> RateProgram(int rating, EventSchedule es)
        {
            // The result is true only when the server echoes a positive rate_mine, for example 4
            // after rating 4. The cached row and the caller's object are updated from any non-null
            // response, whatever that value is.
            bool return_value = false;

            EventScheduleRateResult response = await RemoteAPI.RateProgram(rating, es.id).ConfigureAwait(false);
            if (response != null && response.rate_mine > 0)
            {
                return_value = true;
            }

            var DbSchedules = await rallavio.data.service.EventScheduleService.Instance.GetSchedulesByPK(es.id)
                .ConfigureAwait(false);
            if (DbSchedules.Count > 0 && response != null)
            {
                var dbSchedule = DbSchedules[0];
                // Each chained assignment writes the server value into both the stored row and the
                // caller's object. With rate_mine 4, rate_count 10 and rate_average 3.8, both end
                // with those three values before the row is saved.
                es.rate_mine = dbSchedule.rate_mine = response.rate_mine;
                es.rate_count = dbSchedule.rate_count = response.rate_count;
                es.rate_average = dbSchedule.rate_average = response.rate_average;
                await rallavio.data.service.EventScheduleService.Instance.UpdateModel(dbSchedule).ConfigureAwait(false);
            }

            return return_value;
        }

        /// <summary>
        /// Thin pass-through to the server; nothing is cached for messages.
        /// </summary>
        public async Task<MessageStatus> SendMessage(int sponsor_id, string subject, string message)
        {
            return await RemoteAPI.SendMessage(sponsor_id, subject, message).ConfigureAwait(false); ;
        }
        public async Task<MessageStatus> SendMessageToUser(int reciever_id, string subject, string message)
        {
            return await RemoteAPI.SendMessageToUser(reciever_id, subject, message).ConfigureAwait(false); ;
        }
        public async Task<MessageStatus> SendPoke(int eventId, int reciever_id, string message)
        {
            return await RemoteAPI.SendPoke(eventId, reciever_id, message).ConfigureAwait(false); ;
        }
        /// <summary>
        /// Writes a schedule row straight to the schedule cache, bypassing the server.
        /// </summary>
        public Task<int> Update(EventScheduleModel model)
        {
            return EventScheduleService.Instance.UpdateModel(model);
        }

        /// <summary>
        /// Returns the user's events, refreshed from the server when the Events segment was last
        /// fetched more than 30 minutes ago, is flagged stale, or force is set. Otherwise the
        /// events come from the cache with their stored action logs attached.
        /// </summary>
        public async Task<APIResponse<IEnumerable<Event>>> CurrentUserEventsAsync(bool force = false)
        {
            // Holds currentUserEventsLock for the whole check, fetch and save, so two callers
            // cannot interleave writes to the event cache.
            async Task<APIResponse<IEnumerable<Event>>> eventsList()
            {
                try
                {
                    await currentUserEventsLock.WaitAsync();

                    var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Events, 0);
                    // The cast truncates to whole minutes: a fetch 30.9 minutes ago gives 30,
                    // which is not above 30, so no refresh; at 31 minutes it refreshes.
                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;
                    const int RefereshInterval = 30;

                    var DbEvents = await EventService.Instance.GetEvents();
                    IList<Event> events = new List<Event>();

                    if ((difference > RefereshInterval || segmentInfo.Stale) || force)
                    {
                        EventsResult res = null;
                        try
                        {
                            res = await RemoteAPI.GetCurrentUserEventsAsync();
                        }
                        catch (Exception ex)
                        {
                            // A network error is thrown only when nothing is cached or the caller
                            // forced the refresh; otherwise execution falls through to the cached
                            // branch below. The inner exception is thrown when there is one.
                            if (DbEvents.Count == 0 || force)
                            {
                                // Throws the inner exception when the caught one wraps another, so
                                // callers see the underlying error rather than the wrapper.
                                throw ex?.InnerException ?? ex;
                            }
                        }

                        if (res != null)
                        {
                            foreach (var zalrarelEvent in res.Result)
                            {
                                events.Add(zalrarelEvent.Event);
                            }
                            // The cache is rewritten before the segment record is saved, so the
                            // record never claims a fetch whose rows were not stored.
                            await CurrentUserEventsAsyncDBCall(res);
                            // Records the segment's new_update_server value as the last one
                            // applied, and the server's fetch time as the new basis for the
                            // 30-minute check.
                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = res.Fetch_Time;
                            await SegmentInfoService.Instance.SaveOrUpdateSegmentInfo(segmentInfo);
                            // A server-sourced answer is never stale; the server's events are
                            // returned directly, not the re-read cache.
                            return new APIResponse<IEnumerable<Event>> { Response = events, Stale = false };
                        }
                    }

                    // All action logs are loaded once and matched to each cached event by EventId.
                    // An event with no matching log keeps ActionLogs as it came from its model.
                    var logs = await ActionLogService.Instance.GetAll();

                    foreach (EventModel m in DbEvents)
                    {
                        Event ev = new Event(m);
                        events.Add(ev);

                        foreach (ActionLogModel log in logs)
                        {
                            if (log.EventId == ev.id)
                            {
                                if (ev.ActionLogs == null)
                                {
                                    ev.ActionLogs = new List<EventActionLog>();
                                }
                                ev.ActionLogs.Add(log.ToEventActionLog());
                            };
                        }
                    }
                    // The cached answer carries the segment's Stale flag so callers can tell that
                    // the data may be out of date.
                    return new APIResponse<IEnumerable<Event>> { Response = events, Stale = segmentInfo.Stale };
                }
                finally
                {
                    currentUserEventsLock.Release();
                }
            }

            // Off the thread pool, for example on the UI thread, the work is moved to Task.Run; a
            // caller already on a pool thread runs it inline.
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                return await eventsList();
            }
            else
            {
                return await Task.Run(eventsList).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Replaces the cached event list with the server's list and returns the count reported by
        /// SaveEventAll. Events missing from the server result are deleted: with {1, 2, 3} stored
        /// and {2, 4} returned, 1 and 3 are removed, 2 and 4 are saved, and segment records are
        /// written for 2 and 4.
        /// </summary>
        public async Task<int> CurrentUserEventsAsyncDBCall(EventsResult eventsresult)
        {

            IList<rallavio.data.model.EventModel> eventsDbList = new List<rallavio.data.model.EventModel>();
            foreach (var ev in eventsresult.Result)
            {
                eventsDbList.Add(new rallavio.data.model.EventModel(ev.Event));
            }
            // Deletion runs before the save so that only the server's current set remains.
            await EventService.Instance.DeleteEventsNotIn(eventsDbList.Select(ev => ev.id).ToList());

            int SaveAllEvents = await rallavio.data.service.EventService.Instance
                .SaveEventAll(eventsDbList).ConfigureAwait(false);
            //update SegmentInfo for each event
            var segmentList = new List<Tuple<SegmentName, int>>();
            // Each event gets its own Event segment record stamped with this fetch time, so
            // GetUserEventAsync sees them as fetched together with the list.
            foreach (var e in eventsDbList)
            {
                segmentList.Add(Tuple.Create(SegmentName.Event, e.id));
            }

            await rallavio.data.service.SegmentInfoService.Instance
                .SaveOrUpdateSegmentInfo(segmentList, eventsresult.Fetch_Time).ConfigureAwait(false);
            //update SegmentInfo for events
            await rallavio.data.service.SegmentInfoService.Instance
                .SaveOrUpdateSegmentInfo(SegmentName.Events, 0, eventsresult.Fetch_Time).ConfigureAwait(false);


            return SaveAllEvents;
        }

        /// <summary>
        /// Pass-through to the server's password recovery; nothing is stored locally.
        /// </summary>
        public async Task<APIResponse<bool>> RecoverPassword(string email)
        {
            return await RemoteAPI.RecoverPassword(email).ConfigureAwait(false);
        }

        /// <summary>
        /// Enrichments are sent to and read from the server only; they are not cached here.
        /// </summary>
        public async Task<APIResponse<Enrichment>> SaveEnrichment(int eventId, Enrichment enrichment)
        {
            return await RemoteAPI.SaveEnrichment(eventId, enrichment).ConfigureAwait(false);
        }
        public async Task<List<Enrichment>> GetEventEnrichmentsAsync(int eventId)
        {
            return await RemoteAPI.GetEventEnrichmentsAsync(eventId).ConfigureAwait(false);
        }
        /// <summary>
        /// Returns the event's news, cached first and replaced from the server when the News
        /// segment is older than 15 minutes, stale, or forced. An exception from the server call is
        /// not caught here and reaches the caller, even when cached news exist.
        /// </summary>
        public async Task<ResponseCollection<News>> GetEventNewsAsync(int eventId, bool force = false)
        {
            async Task<ResponseCollection<News>> eventsNews()
            {
                var result = new ResponseCollection<News>();

                try
                {
                    await getEventNewsLock.WaitAsync();
                    // Cached news are loaded first so they are the answer when no refresh is
                    // needed or the server returns no result.
                    result = await rallavio.data.service.EventService.Instance.GetDbEventNews(eventId);

                    // Determine whether to go over the network.
                    var segmentInfo = await rallavio.data.service.SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.News, eventId);
                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;
                    const int RefereshInterval = 15;
                    NewsResult response = null;
                    if ((difference > RefereshInterval || segmentInfo.Stale) || force)
                    {
                        response = await RemoteAPI.GetEventNewsAsync(eventId);
                    }

                    // A response with a null Result leaves the cached news and the segment record
                    // as they were.
                    if (response != null && response.Result != null)
                    {
                        result = new ResponseCollection<News>(response.Result);
                        // Clear old news and save in db
                        await rallavio.data.service.EventService.Instance.DeleteEventNewsByEventId(eventId);
                        await rallavio.data.service.EventService.Instance.SaveEventNewsAll(result);

                        segmentInfo.last_update_server = segmentInfo.new_update_server;
                        segmentInfo.last_fetch_server = response.fetch_time;
                        await rallavio.data.service.SegmentInfoService.Instance.SaveOrUpdateSegmentInfo(segmentInfo);
                    }
                }
                finally
                {
                    getEventNewsLock.Release();
                }
                return result;
            }

            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                return await eventsNews();
            }
            else
            {
                return await Task.Run(eventsNews).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetches updates from the server without touching the cache.
        /// </summary>
        public async Task<Updates> GetUpdatesAsync()
        {
            Updates updates = await RemoteAPI.GetUpdatesAsync().ConfigureAwait(false);

            return updates;
        }

        /// <summary>
        /// Reads a user profile straight from the server; nothing is cached.
        /// </summary>
        public async Task<APIResponse<User>> GetUserAsync(int id)
        {
            return await RemoteAPI.GetUserAsync(id).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one event, from the server when it is not cached, when its segment is stale, or
        /// when force is set; otherwise it is built from the cached row. The result is merged into
        /// RootModel on the main thread, and the stored action logs are attached before it is
        /// returned.
        /// </summary>
        public async Task<Event> GetUserEventAsync(int id, bool force = false)
        {
            // Both locals are captured and written by the getUserEvent local function below, so
            // their values after the call depend on which path it took.
            Event CurrentEvent = null;
            IList<rallavio.data.model.EventModel> DbEvent = null;
            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                CurrentEvent = await getUserEvent();
            }
            else
            {
                CurrentEvent = await Task.Run(getUserEvent).ConfigureAwait(false);
            }

            // On the cached path getUserEvent leaves CurrentEvent null, so the event is built here
            // from the first cached row. The same happens when the network fails with a row in
            // cache.
            if (CurrentEvent == null && DbEvent?.Count > 0)
            {
                CurrentEvent = new Event(DbEvent[0]);
            }

            if (CurrentEvent == null)
            {
                // Null means the event is neither cached nor returned by the server.
                return null;
            }

            // AddOrUpdateEvent runs on the main thread and is awaited, so the lines below use the
            // event it returns.
            var eventToMerge = CurrentEvent;
            CurrentEvent = await MainThread.InvokeOnMainThreadAsync(() => RootModel.Root.AddOrUpdateEvent(eventToMerge)).ConfigureAwait(false);

            // Action logs always come from the cache and replace whatever list the merged event
            // held.
            var logs = await ActionLogService.Instance.GetActionByEvent(CurrentEvent.id).ConfigureAwait(false);
            CurrentEvent.ActionLogs = new List<EventActionLog>();
            foreach (ActionLogModel log in logs)
            {
                CurrentEvent.ActionLogs.Add(log.ToEventActionLog());
            }

            return CurrentEvent;

            // Runs under getUserEventLock. It fetches from the server only when needed and stores
            // the result only if the user has joined the event, so events the user has not joined
            // are never cached.
            async Task<Event> getUserEvent()
            {
                try
                {
                    await getUserEventLock.WaitAsync();
                    var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Event, id);

                    DbEvent = await EventService.Instance.GetEvent(id);

                    // Unlike the list methods, there is no time-based refresh here: a cached,
                    // non-stale event is served until it is marked stale or forced.
                    if ((DbEvent.Count == 0 || segmentInfo.Stale) || force)
                    {
                        try
                        {
                            CurrentEvent = await RemoteAPI.GetUserEventAsync(id);
                        }
                        catch
                        {
                            // The error is swallowed when a cached row exists and the call was not
                            // forced, leaving CurrentEvent null so the caller falls back to the
                            // cache.
                            if (DbEvent.Count == 0 || force)
                            {
                                throw;
                            }
                        }

                        if (CurrentEvent != null && CurrentEvent.joined)
                        {
                            await EventService.Instance.SaveOrUpdateEvent(new rallavio.data.model.EventModel(CurrentEvent));
                            // The segment's fetch time is not updated here; only the last-applied
                            // update marker is advanced.
                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            await SegmentInfoService.Instance.SaveOrUpdateSegmentInfo(segmentInfo);
                        }
                    }

                    return CurrentEvent;
                }
                finally
                {
                    getUserEventLock.Release();
                }

            }

        }

        /// <summary>
        /// Subscribes on the server and copies the server's subscribed flag onto the caller's
        /// object, which is returned.
        /// </summary>
        public async Task<QuestionCategory> SubscribeQuestionCategoryAsync(QuestionCategory qc)
        {
            QuestionCategory question = await RemoteAPI.SubscribeQuestionCategoryAsync(qc.id);
            qc.subscribed = question.subscribed;
            return qc;
        }
        public async Task<QuestionCategory> UnsubscribeQuestionCategoryAsync(QuestionCategory qc)
        {
            // The local flag is cleared only after the server call completes without throwing.
            await RemoteAPI.UnsubscribeQuestionCategoryAsync(qc.id);
            qc.subscribed = false;
            return qc;
        }

        /// <summary>
        /// Returns the event's questions from the cache after an optional refresh. The refresh is
        /// incremental from the last stored update time unless force is set, in which case
        /// everything is fetched again and the cached set is replaced.
        /// </summary>
        public async Task<APIResponse<IList<AskedQuestion>>> GetEventQuestionAsync(int eventId, bool force = false)
        {


            IList<AskedQuestion> AskedQuestionList = new List<AskedQuestion>();
            // Stays 0 when forced or when no update time is known for this event; 0 tells the
            // refresh below to fetch everything and clear old rows first.
            long limit = 0;
            // Set to false when a refresh is tried and back to true if it fails. The returned
            // Stale flag is true only if the segment is stale and no fresh data replaced it.
            var serveStale = true;

            SegmentInfo segmentInfo = null;
            IList<rallavio.data.model.AskedQuestionModel> DbEventQA = null;

            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                await createEventQA();
            }
            else
            {
                await Task.Run(createEventQA).ConfigureAwait(false);
            }

            if (DbEventQA?.Count > 0)
            {
                foreach (var answerModel in DbEventQA)
                {
                    AskedQuestionList.Add(new AskedQuestion(answerModel));

                }
            }
            // The answer is always built from cached rows, re-read after a successful refresh, so
            // new and old questions come back in one list.
            return new APIResponse<IList<AskedQuestion>> { Response = AskedQuestionList, Stale = segmentInfo.Stale && serveStale };

            // Runs under getEventQuestionLock and leaves its results in the captured locals
            // segmentInfo, limit, DbEventQA and serveStale, which the outer method then reads.
            async Task createEventQA()
            {
                try
                {
                    await getEventQuestionLock.WaitAsync();
                    segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Questions, eventId);


                    // With force, the last update time is skipped, so limit stays 0 and a full
                    // reload follows.
                    if (!force)
                    {
                        var lastUpdateTimes = await EventQuestionService.Instance.GetLastQuestionUpdateTimes();
                        if (lastUpdateTimes.ContainsKey(eventId))
                        {
                            // Example: if the event's last stored question update is 1700000000,
                            // that value is sent as limit and only questions changed since then
                            // are requested.
                            limit = lastUpdateTimes[eventId];
                        }
                    }


                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;
                    const int RefreshInterval = 15;
                    DbEventQA = await EventQuestionService.Instance.GetAskedQuestionModels(eventId, 0);
                    if ((difference > RefreshInterval || segmentInfo.Stale) || force)
                    {
                        serveStale = false;
                        EventQuestionResponse question = null;
                        try
                        {
                            question = await RemoteAPI.GetEventQuestionAsync(eventId, limit);

                        }
                        catch (Exception ex)
                        {
                            // The error is thrown only with no cached questions or a forced call;
                            // otherwise the cached list is served and flagged by serveStale.
                            if (DbEventQA?.Count == 0 || force)
                            {
                                throw ex?.InnerException ?? ex;
                            }
                            serveStale = true;
                        }

                        if (question != null)
                        {
                            // Clear old question and answers and save new
                            if (limit == 0)
                            {
                                await EventQuestionService.Instance.DeleteByEventId(eventId);
                            }
                            var AskedQuestionModelList = new List<rallavio.data.model.AskedQuestionModel>();
                            foreach (AskedQuestion Aqmodel in question.Result)
                            {
                                AskedQuestionModelList.Add(new rallavio.data.model.AskedQuestionModel(Aqmodel));
                            }

                            await SaveAskedQuestionModels(question.deleted, AskedQuestionModelList, eventId, question.Fetch_Time);

                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = question.Fetch_Time;
                            await SegmentInfoService.Instance.SaveOrUpdateSegmentInfo(segmentInfo);

                            // Re-reads from the cache so that incremental changes are merged with
                            // the rows already stored.
                            DbEventQA = await EventQuestionService.Instance.GetAskedQuestionModels(eventId, 0);
                        }
                    }
                }
                finally
                {
                    getEventQuestionLock.Release();
                }
            }
        }

        /// <summary>
        /// Fetches one question from the server and stores it; any failure is logged and reported
        /// as null.
        /// </summary>
        public async Task<AskedQuestion> GetEventQuestionById(int eventId, int questionId)
        {
            try
            {
                AskedQuestion question = await RemoteAPI.GetEventQuestionById(eventId, questionId);
                await EventQuestionService.Instance.SaveAskedQuestion(new rallavio.data.model.AskedQuestionModel(question));
                return question;
            }
            catch (Exception e)
            {
                App.Logger?.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Server-only lookup of one answer; errors are logged and give null.
        /// </summary>
        public async Task<AnswerData> GetAnswerById(int questionId, int answerId)
        {
            try
            {
                AnswerData data = await RemoteAPI.GetAnswerById(questionId, answerId);
                return data;
            }
            catch (Exception e)
            {
                App.Logger?.Error(e);
            }
            return null;
        }

        /// <summary>
        /// Removes the question ids the server reported as deleted, saves the new rows and stamps
        /// the Questions segment with the fetch time. Any failure is logged and swallowed, so the
        /// caller cannot tell whether the cache was updated.
        /// </summary>
        public async Task SaveAskedQuestionModels(List<int> deletedQuestionId, List<rallavio.data.model.AskedQuestionModel> AskedQuestionModelList, int eventId, DateTime fetchTime)
        {
            try
            {
                await EventQuestionService.Instance.DeleteById(deletedQuestionId).ConfigureAwait(false);
                await EventQuestionService.Instance.SaveAskedQuestionAll(AskedQuestionModelList).ConfigureAwait(false);

                await SegmentInfoService.Instance
                .SaveOrUpdateSegmentInfo(SegmentName.Questions, eventId, fetchTime).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                App.Logger?.Error(e);
            }
        }

        /// <summary>
        /// Posts on the server first and caches the server's version of the question, not the
        /// caller's draft.
        /// </summary>
        public async Task<AskedQuestion> PostEventQuestionAsync(AskedQuestion postQuestion, List<string> GuidResults)
        {
            AskedQuestion response = await RemoteAPI.PostEventQuestionAsync(postQuestion, GuidResults);

            await EventQuestionService.Instance.SaveAskedQuestion(new rallavio.data.model.AskedQuestionModel(response))
                .ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Builds the result header from the first stored result row for the event; it expects at
        /// least one such row, since an empty list makes the [0] index throw.
        /// </summary>
        public async Task<EventParticipantResult> GetEventParticipantsFilterAsync(int EventId)
        {

            var eventsresult = await EventParticipantResultService.Instance.GetEventParticipants(EventId).ConfigureAwait(false);

            var eventQAresult = new EventParticipantResult(eventsresult[0]);

            return eventQAresult;

        }

        /// <summary>
        /// Refreshes the event's participant cache when it is empty, older than 15 minutes, stale,
        /// or forced, and returns the stored result rows either way.
        /// </summary>
        public async Task<List<EventParticipantResultModel>> ServerGetEventParticipantsAsync(
            int eventId, bool force = false, bool include_hidden = false)
        {
            async Task<List<EventParticipantResultModel>> participants()
            {
                EventParticipantResult eventsresult = null;
                List<EventParticipantResultModel> DbEventParticipants;
                try
                {
                    await getAllEventParticipantsLock.WaitAsync();
                    var segmentInfo = await SegmentInfoService.Instance
                        .GetSegmentInfoByName(SegmentName.Participants, eventId);
                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;
                    const int RefereshInterval = 15;

                    DbEventParticipants = await EventParticipantResultService.Instance.GetEventParticipants(eventId);

                    if ((DbEventParticipants.Count == 0 || difference > RefereshInterval || segmentInfo.Stale) || force)
                    {
                        try
                        {
                            eventsresult = await RemoteAPI.GetEventParticipantsAsync(eventId, null, include_hidden);
                        }
                        catch (Exception ex)
                        {
                            // An error with cached participants and no force is swallowed, and the
                            // existing rows are returned.
                            if (DbEventParticipants.Count == 0 || force)
                            {
                                throw ex?.InnerException ?? ex;
                            }
                        }

                        if (eventsresult != null)
                        {
                            // The cache is cleared only after the server call returns, then
                            // rewritten at once. A save failure reaches the caller and the
                            // segment is not marked fresh.
                            await EventParticipantResultService.Instance.DeleteByEventId(eventId);
                            // Passes null as the query value, so the stored header row belongs to
                            // an unfiltered fetch.
                            await GetEventParticipantsAsyncDBCall(eventsresult, eventId, null);

                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = eventsresult.Fetch_Time;
                            await SegmentInfoService.Instance
                                .SaveOrUpdateSegmentInfo(segmentInfo);

                            // The return value is always read back from the database, so callers
                            // see exactly what was stored.
                            DbEventParticipants = await EventParticipantResultService.Instance
                                .GetEventParticipants(eventId);
                        }
                    }
                }
                finally
                {
                    getAllEventParticipantsLock.Release();
                }
                return DbEventParticipants;
            }

            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                return await participants();
            }
            else
            {
                return await Task.Run(participants).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Answers from the local participant cache only.
        /// </summary>
        public async Task<int?> GetOnlineParticipantsCount(int eventId, int? programId)
        {
            return await EventParticipantResultService.Instance.GetOnlineParticipantsCount(eventId, programId)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up participants in the cache, fills the cache from the server when needed, and
        /// then filters in memory by free text or by category. The filter type chooses the category
        /// key before any lookup.
        /// </summary>
        public async Task<EventParticipantResult> GetEventParticipantsAsync(int EventId, AppUtil.ParticipantsFilter filterType,
             string queryParamValue, bool ignoreDB, string queryParamCategory = null, bool include_hidden = false)
        {
            if (filterType == AppUtil.ParticipantsFilter.program)
            {
                // Program and question-category filters are matched through fixed category keys;
                // any other filter type keeps the queryParamCategory the caller passed.
                queryParamCategory = "program_selection";
            }
            else if (filterType == AppUtil.ParticipantsFilter.question_category)
            {
                queryParamCategory = "in_question_categories";
            }

            List<EventParticipantResultModel> DbEventParticipants =
                await EventParticipantResultService.Instance.GetEventParticipants(EventId).ConfigureAwait(false);

            EventParticipantResult result = null;

            //Offline use
            var EPM =
                await EventParticipantResultService.Instance.GetEventParticipants(EventId, filterType,
                queryParamValue).ConfigureAwait(false);

            // A search term or a non-query filter takes this branch. The server is called only
            // when neither the result rows nor the matches exist locally, or when ignoreDB is set.
            if (!String.IsNullOrEmpty(queryParamValue) || filterType != AppUtil.ParticipantsFilter.query)
            {
                // Example: a first search on an event with an empty cache has 0 result rows and 0
                // matches, so the server is queried and the filtered rows are read again.
                if ((DbEventParticipants.Count == 0 && EPM.Count == 0) || ignoreDB)
                {
                    DbEventParticipants = await ServerGetEventParticipantsAsync(EventId, ignoreDB,
                        include_hidden);
                    //Look again in database
                    EPM =
                        await EventParticipantResultService.Instance.GetEventParticipants(EventId, filterType,
                        queryParamValue).ConfigureAwait(false);
                }
                result = populateParticipant(DbEventParticipants, EPM);
            }
            else
            {
                // Listing all participants (query filter, empty value) uses the cache only if both
                // lists have rows and ignoreDB is false; otherwise it fetches from the server.
                if (DbEventParticipants.Count > 0 && EPM.Count > 0 && ignoreDB == false)
                {
                    result = populateParticipant(DbEventParticipants, EPM);
                }
                else
                {
                    DbEventParticipants =
                        await ServerGetEventParticipantsAsync(EventId, ignoreDB, include_hidden);

                    result = populateParticipant(DbEventParticipants, EPM);
                }
            }

            // Empty querystring to fetch all participants
            if (!String.IsNullOrWhiteSpace(queryParamValue))
            {
                List<EventParticipant> searchResult = new List<EventParticipant>();
                foreach (var item in result.Result)
                {
                    // A query filter checks the text against any field via MatchesAny; other
                    // filters match one category key against the value via Matches.
                    if (filterType == AppUtil.ParticipantsFilter.query && item.MatchesAny(queryParamValue))
                    {
                        searchResult.Add(item);
                    }
                    else if (queryParamCategory != null && queryParamValue != null &&
                        item.Matches(queryParamCategory, queryParamValue))
                    {
                        searchResult.Add(item);
                    }
                }
                result.Result = searchResult;
            }

            return result;
        }

        /// <summary>
        /// Same cache-then-server flow as GetEventParticipantsAsync, but with several selected
        /// category options at once and an optional search text. With the category filter, each
        /// participant gets a match score.
        /// </summary>
        public async Task<EventParticipantResult> GetEventParticipantsAsyncMultipleSelection(int EventId, AppUtil.ParticipantsFilter filterType,
             Dictionary<string, List<CategoryOption>> selectedFilters, string searchText = null, bool ignoreDB = false, bool includePartialMatches = false, bool include_hidden = false)
        {
            List<EventParticipantResultModel> DbEventParticipants =
                await EventParticipantResultService.Instance.GetEventParticipants(EventId).ConfigureAwait(false);

            EventParticipantResult result = null;

            //Offline use
            var EPM =
                await EventParticipantResultService.Instance.GetEventParticipantsOnMultipleSelection(EventId, filterType,
                selectedFilters, searchText).ConfigureAwait(false);

            // Any search text, any selected filter or a non-query filter type counts as a filtered
            // lookup here.
            if (!String.IsNullOrEmpty(searchText) || (selectedFilters.Count > 0) || filterType != AppUtil.ParticipantsFilter.query)
            {
                if ((DbEventParticipants.Count == 0 && EPM.Count == 0) || ignoreDB)
                {
                    DbEventParticipants = await ServerGetEventParticipantsAsync(EventId, ignoreDB, include_hidden);
                    //Look again in database
                    EPM =
                        await EventParticipantResultService.Instance.GetEventParticipantsOnMultipleSelection(EventId, filterType,
                        selectedFilters, searchText);
                }
                result = populateParticipant(DbEventParticipants, EPM);
            }
            else
            {
                if (DbEventParticipants.Count > 0 && EPM.Count > 0 && ignoreDB == false)
                {
                    result = populateParticipant(DbEventParticipants, EPM);
                }
                else
                {
                    DbEventParticipants =
                        await ServerGetEventParticipantsAsync(EventId, ignoreDB, include_hidden);

                    result = populateParticipant(DbEventParticipants, EPM);
                }
            }

            // Unlike the branch choice above, this check tolerates a null selectedFilters before
            // reading its Count.
            if (!String.IsNullOrWhiteSpace(searchText) || (selectedFilters != null && selectedFilters.Count > 0))
            {
                List<EventParticipant> matchedParticipants = new List<EventParticipant>();
                foreach (var item in result.Result)
                {
                    if (filterType == AppUtil.ParticipantsFilter.query && item.MatchesAny(searchText))
                    {
                        matchedParticipants.Add(item);
                    }
                    else if (filterType == AppUtil.ParticipantsFilter.category)
                    {
                        var matchScore = item.MatchesFilter(selectedFilters);
                        // && binds tighter than ||, so the test is (includePartialMatches && score
                        // ≥ 0.01) || score ≥ 0.99. A score of 0.5 is kept only when partial
                        // matches are allowed; 0.995 is always kept.
                        if ((includePartialMatches && matchScore >= 0.01 || matchScore >= 0.99) &&
                            !matchedParticipants.Contains(item))
                        {
                            item.matchScore = matchScore;
                            matchedParticipants.Add(item);
                        }
                    }
                }
                result.Result = matchedParticipants;
            }

            return result;
        }

        /// <summary>
        /// Prefers the cached participant; a server result used as fallback is returned but not
        /// stored.
        /// </summary>
        public async Task<EventParticipant> GetEventParticipantAsync(int EventId, int userId)
        {
            EventParticipant participant = null;
            EventParticipantModel dbEventParticipant =
                await EventParticipantResultService.Instance.GetEventParticipant(EventId, userId)
                .ConfigureAwait(false);
            if (dbEventParticipant != null)
            {
                participant = new EventParticipant(dbEventParticipant);
            }
            else
            {
                participant = await RemoteAPI.GetEventParticipantAsync(EventId, userId).ConfigureAwait(false);
            }

            return participant;
        }
        /// <summary>
        /// Cache first; a sponsor fetched from the server is stored before it is returned, so the
        /// next call is served locally.
        /// </summary>
        public async Task<Exhibitor> GetExhibitorAsync(int eventId, int exhibitorId)
        {
            Exhibitor maybeExhibitor = await EventService.Instance.GetEventSponsor(eventId, exhibitorId);
            if (maybeExhibitor != null)
            {
                return maybeExhibitor;
            }
            else
            {
                Exhibitor exhbit = await RemoteAPI.GetExhibitorAsync(eventId, exhibitorId).ConfigureAwait(false);
                if (exhbit != null)
                {
                    await EventService.Instance.SaveSponsorAsyncDBCall(exhbit).ConfigureAwait(false);
                }

                return exhbit;
            }
        }

        /// <summary>
        /// Returns the event's sponsors, optionally filtered by query and parent, from the cache
        /// when it has rows, is at most 30 minutes old and not stale. Otherwise it asks the server
        /// for changes since the last fetch, applies them, and re-reads the cache.
        /// </summary>
        public async Task<ExhibitorsResult> GetExhibitorsAsync(int eventId, string query = "", int parent_id = 0, bool force = false)
        {
            async Task<ExhibitorsResult> exhibitors()
            {
                try
                {
                    await GetExhibitorsLock.WaitAsync();
                    var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Sponsors, eventId);
                    ExhibitorsResult eventsResult = null;

                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;
                    const int RefereshInterval = 30;

                    var DbSponsors = await EventService.Instance.GetEventSponsors(eventId, query, parent_id).ConfigureAwait(continueOnCapturedContext: false);

                    // Example: 12 cached sponsors fetched 20 minutes ago and not stale are
                    // returned at once; at 31 minutes the server is asked for changes.
                    if ((DbSponsors?.Result?.Count > 0 && difference <= RefereshInterval && !segmentInfo.Stale) && !force)
                    {
                        return DbSponsors;
                    }

                    try
                    {
                        // Forced calls send 0, which makes the server return everything. Otherwise
                        // the last fetch time in Unix seconds limits the answer to changes since
                        // then.
                        var last_updated = force ? 0 : DateUtil.ToUnixTime(segmentInfo.last_fetch_server);
                        // Clamps any negative value to 0 so a never-fetched segment is treated as
                        // a full fetch.
                        last_updated = Math.Max(last_updated, 0);

                        // The ids stored locally are sent so that the server can report which of
                        // them were deleted.
                        var deleted = await EventService.Instance.GetEventSponsorIds(eventId, parent_id).ConfigureAwait(false);
                        // The server call always uses an empty query; the caller's query is
                        // applied only when the cache is re-read below.
                        eventsResult = await RemoteAPI.GetExhibitorsAsync(eventId, string.Empty, parent_id, last_updated, deleted);

                        if (last_updated == 0)
                        {
                            // A full fetch replaces the cached sponsors for this parent, so stale
                            // entries cannot survive it.
                            await EventService.Instance.DeleteSponsorsByEventId(eventId, parent_id);
                        }

                        if (eventsResult?.deleted?.Count > 0)
                        {
                            await EventService.Instance.DeleteSponsorsByIds(eventId, eventsResult?.deleted);
                        }

                        await EventService.Instance.SaveSponsorsAsyncDBCall(eventsResult, eventId, parent_id);

                        // Only a top-level fetch (parent_id 0) advances the segment record,
                        // because the Sponsors segment is keyed by event only.
                        if (eventsResult is not null && parent_id == 0)
                        {
                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = eventsResult.Fetch_Time;

                            await SegmentInfoService.Instance.SaveOrUpdateSegmentInfo(segmentInfo);
                        }

                        var savedSponsors = await EventService.Instance.GetEventSponsors(eventId, query, parent_id).ConfigureAwait(true);
                        // Falls back to the raw server result when re-reading the cache gives
                        // null.
                        return savedSponsors ?? eventsResult;
                    }
                    catch (Exception ex)
                    {
                        // Errors reach the caller only when nothing was cached or the call was
                        // forced; otherwise the cached sponsors are returned.
                        if (!(DbSponsors?.Result?.Count > 0) || force)
                        {
                            throw ex?.InnerException ?? ex;
                        }
                    }

                    return DbSponsors;
                }
                finally
                {
                    GetExhibitorsLock.Release();
                }
            }

            if (Thread.CurrentThread.IsThreadPoolThread)
                return await exhibitors();
            else
                return await Task.Run(exhibitors).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the result header from the first stored result row and the participant list from
        /// EPM; returns null when there are no result rows, whatever EPM holds.
        /// </summary>
        private EventParticipantResult populateParticipant(List<EventParticipantResultModel> DbEventParticipants, List<EventParticipantModel> EPM)
        {
            if (DbEventParticipants == null || DbEventParticipants.Count == 0)
            {
                return null;
            }

            EventParticipantResult Result = new EventParticipantResult(DbEventParticipants[0]);
            List<EventParticipant> Participants = new List<EventParticipant>();
            foreach (var i in EPM)
            {
                Participants.Add(new EventParticipant(i));
            }
            Result.Result = Participants;

            return Result;
        }

        /// <summary>
        /// Stores one result header row for the event and query, then every participant row with
        /// program id 0. It returns the count from SaveEventParticipantsAll, not counting the
        /// header.
        /// </summary>
        public async Task<int> GetEventParticipantsAsyncDBCall(EventParticipantResult eventsresult, int EventId, string queryParamValue)
        {
            int ProgramId = 0;

            rallavio.data.model.EventParticipantResultModel eventsDbItem;
            IList<rallavio.data.model.EventParticipantModel> eventsDbList = new List<rallavio.data.model.EventParticipantModel>();
            //Save event Participant result
            eventsDbItem = new rallavio.data.model.EventParticipantResultModel(eventsresult, EventId, queryParamValue);
            eventsDbItem.event_id = EventId;
            await EventParticipantResultService.Instance.SaveEventParticipantsResult(eventsDbItem)
                .ConfigureAwait(false);

            //save participants
            foreach (var result in eventsresult.Result)
            {
                eventsDbList.Add(new rallavio.data.model.EventParticipantModel(EventId, result, ProgramId));
            }
            var SaveAll = await EventParticipantResultService.Instance.SaveEventParticipantsAll(eventsDbList)
                .ConfigureAwait(false);

            return SaveAll;

        }

        /// <summary>
        /// Server-only fetch of the user's contacts at an event; not cached.
        /// </summary>
        public async Task<EventParticipantResult> GetMyEventContactParticipantsAsync(int EventId)
        {
            EventParticipantResult result = await RemoteAPI.GetMyEventContactParticipantsAsync(EventId).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// Get list of event participants with whom user has a relationship.
        /// </summary>
        /// <returns>connections.</returns>
        public async Task<EventParticipantResult> GetConnectionsAsync(bool forceRestCall = false)
        {
            // forceRestCall has no effect here; the server is always called and nothing is cached.
            EventParticipantResult result = await RemoteAPI.GetConnectionsAsync().ConfigureAwait(false);

            return result;
        }


        /// <summary>
        /// Server-only fetch of a program seen on behalf of another user or participant; the result
        /// is wrapped without a Stale flag and not cached.
        /// </summary>
        public async Task<APIResponse<EventScheduleResult>> GetEventProgramOnBehalfAsync(int eventId, int user_id = 0, int participant_id = 0)
        {
            EventScheduleResult result = await RemoteAPI.GetEventProgramOnBehalfAsync(eventId, user_id, participant_id);

            return new APIResponse<EventScheduleResult> { Response = result };

        }

        /// <summary>
        /// Returns the event's program, from the server when the Schedule segment is older than 30
        /// minutes, empty, stale or forced, otherwise built from cached rows. An event whose
        /// settings disable the schedule gets an empty result without any lookup.
        /// </summary>
        public async Task<APIResponse<EventScheduleResult>> GetEventProgramAsync(Event zalrarelEvent, bool force = false)
        {
            EventScheduleResult result = new();
            int eventId = zalrarelEvent.id;

            if (zalrarelEvent?.settings?.disable_schedule ?? false)
            {
                return new APIResponse<EventScheduleResult> { Response = result };
            }

            List<EventScheduleModel> DbSchedules = null;
            List<EventScheduleResultModel> scheduleResult = null;
            // Turns false only once a server program has been received and stored; while true, the
            // answer is built from the cache.
            var serveStale = true;

            SegmentInfo segmentInfo = null;


            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                DbSchedules = await getEventProgram();
            }
            else
            {
                DbSchedules = await Task.Run(getEventProgram).ConfigureAwait(false);
            }


            // With a fresh server result, serveStale is false and the server object is returned as
            // is. Otherwise the cached header (if any) and cached rows form the answer.
            if (DbSchedules.Count > 0 && serveStale)
            {
                if (scheduleResult.Count > 0)
                {
                    result = scheduleResult[0].ToRestModel();
                }

                List<EventSchedule> Event_schedules = new List<EventSchedule>();
                foreach (var s in DbSchedules)
                {
                    Event_schedules.Add(new EventSchedule(s));
                }
                result.Result = Event_schedules;

            }

            // Stale is reported only when cached data was served and the segment record is marked
            // stale.
            return new APIResponse<EventScheduleResult> { Response = result, Stale = serveStale && segmentInfo.Stale };

            // Runs under getEventProgramLock; assigns result from the server and leaves the cached
            // rows and header in the captured locals for the outer method.
            async Task<List<EventScheduleModel>> getEventProgram()
            {
                try
                {
                    await getEventProgramLock.WaitAsync();
                    const int RefereshInterval = 30;
                    segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Schedule, eventId);

                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;

                    DbSchedules = await EventScheduleService.Instance.GetSchedules(eventId);
                    scheduleResult = await EventScheduleService.Instance.GetScheduleResult(eventId);

                    // Example: 20 rows cached 10 minutes ago and not stale gives no server call;
                    // with 0 rows cached, the server is called whatever the age.
                    if ((difference > RefereshInterval || DbSchedules.Count == 0 ||
                    segmentInfo.Stale) || force)
                    {

                        try
                        {
                            result = await RemoteAPI.GetEventProgramAsync(eventId);
                        }
                        catch (Exception ex)
                        {
                            // An error is rethrown only when forced or nothing is cached;
                            // otherwise result keeps its initial empty object and the cached rows
                            // are served.
                            if (force || DbSchedules.Count == 0)
                            {
                                throw ex;
                            }
                        }

                        if (result != null && result.Result != null)
                        {
                            serveStale = false;
                            // Old rows are removed only after a usable server result arrives, so a
                            // failed fetch never empties the cache.
                            await EventScheduleService.Instance.DeleteByEventId(eventId);
                            await SaveEventProgramAsyncDBCall(eventId, result);

                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = result.Fetch_Time;

                            await SegmentInfoService.Instance
                                .SaveOrUpdateSegmentInfo(segmentInfo);
                        }
                    }
                    // Returns the rows read before any refresh; when a refresh succeeded, the
                    // outer method ignores them because serveStale is false.
                    return DbSchedules;
                }
                finally
                {
                    getEventProgramLock.Release();
                }
            }

        }

        /// <summary>
        /// Saves each program item as a schedule row, then the result header for the event; returns
        /// the count reported for the item rows.
        /// </summary>
        public async Task<int> SaveEventProgramAsyncDBCall(int eventId, EventScheduleResult eventResult)
        {
            IList<EventScheduleModel> Schedulemodel = new List<EventScheduleModel>();
            foreach (var result in eventResult.Result)
            {
                Schedulemodel.Add(new EventScheduleModel(result));
            }

            int SaveAll = await EventScheduleService.Instance.SaveEventSchedulesAll(Schedulemodel)
                .ConfigureAwait(false);
            EventScheduleResultModel model = new EventScheduleResultModel(eventResult, eventId);
            await EventScheduleService.Instance.SaveModel(model)
                .ConfigureAwait(false);

            return SaveAll;
        }

        /// <summary>
        /// Pass-through to the server; the returned user is not cached.
        /// </summary>
        public async Task<User> AddParticipantAliases(int eventId, int participantId)
        {
            var user = await RemoteAPI.AddParticipantAliases(eventId, participantId).ConfigureAwait(false);

            return user;
        }

        /// <summary>
        /// Gets possible meeting slots for an event. To limit result to specific users, provide their ID's via 'userIds'.
        /// </summary>
        /// <param name="eventId"></param>
        /// <param name="userIds">Zero or more users can be included</param>
        /// <param name="speakerIds">Zero or more speakers can be included</param>
        /// <returns>Possible meeting slots.</returns>
        public async Task<List<MeetingSlot>> GetMeetingAvailabilityAsync(int eventId, List<int> userIds = null, List<int> speakerIds = null)
        {
            MeetingSlotResponse response = await RemoteAPI.GetMeetingAvailabilityAsync(eventId, userIds, speakerIds);
            // Returns only the slot list from the server's response; nothing is cached.
            return response.Result;
        }

        /// <summary>
        /// Reads meetings between two users from the cache only.
        /// </summary>
        public async Task<List<Meeting>> GetMeetingsBetween(int eventId, int userIdA, int userIdB)
        {
            var list = await rallavio.data.service.MeetingService.Instance
                .GetMeetingsBetween(eventId, userIdA, userIdB).ConfigureAwait(false);

            return list.Select(m => new Meeting(m)).ToList();
        }

        /// <summary>
        /// Returns the event's meetings, refreshed from the server when the Meetings segment is
        /// older than 15 minutes, stale or forced. It also schedules or cancels a local reminder 15
        /// minutes before each unblocked meeting.
        /// </summary>
        public async Task<List<Meeting>> GetMeetingsAsync(int eventId, bool force = false)
        {
            List<MeetingModel> DbEventMeetings = null;

            List<Meeting> resultList = new List<Meeting>();
            var RefereshInterval = 15;

            async Task<List<MeetingModel>> meetings()
            {
                try
                {
                    await getMeetingsLock.WaitAsync();
                    var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Meetings, eventId);

                    DbEventMeetings = await MeetingService.Instance.GetMeetings(eventId);
                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;

                    if ((difference > RefereshInterval || segmentInfo.Stale) || force)
                    {
                        try
                        {
                            MeetingResult meetingresult = await RemoteAPI.GetEventMeetingAsync(eventId);

                            if (meetingresult != null && meetingresult.Result != null)
                            {
                                // The returned list of models becomes the answer directly,
                                // replacing the list read from the cache before the fetch.
                                DbEventMeetings = await GetEventMeetingAsyncDBCall(eventId, meetingresult);

                                segmentInfo.last_update_server = segmentInfo.new_update_server;
                                segmentInfo.last_fetch_server = meetingresult.Fetch_Time;
                                await SegmentInfoService.Instance
                                    .SaveOrUpdateSegmentInfo(segmentInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            // && binds tighter than ||: a failure is rethrown only if nothing is
                            // cached and the last fetch was over 1440 minutes (24 hours) ago, or
                            // if the call was forced. With an empty cache fetched 2 hours ago, the
                            // error is swallowed and an empty list is returned.
                            if (DbEventMeetings.Count == 0 && difference > 1440 || force)//24 hours
                            {
                                throw ex;
                            }
                        }
                    }
                }
                finally
                {
                    getMeetingsLock.Release();
                }

                return DbEventMeetings;
            }

            List<MeetingModel> asyncMeetings
                = Thread.CurrentThread.IsThreadPoolThread ? await meetings() : await Task.Run(meetings).ConfigureAwait(false);

            // AddMeetingAlarm walks DbEventMeetings, which holds the same list as asyncMeetings
            // once the local function has returned.
            return asyncMeetings != null ? AddMeetingAlarm() : resultList;

            // Converts each model to a Meeting and adds it to the result. For unblocked meetings
            // it also syncs a reminder job whose Id is the meeting id, so scheduling and
            // cancelling refer to the same job.
            List<Meeting> AddMeetingAlarm()
            {
                foreach (MeetingModel m in DbEventMeetings)
                {
                    Meeting meeting = new Meeting(m);
                    if (!meeting.blocked)
                    {
                        var notificationJobs = new NotificationJob()
                        {
                            Id = (int)meeting.id,
                            EventId = (int)eventId,
                            Type = (int)Enums.NotificationType.Meeting,
                            Message = string.Format(MessageUtil.getValue("message.notification-alarm"), meeting.start_utc.ToLocalTime().ToString(App.ShortTimeFormat), meeting.location.name),
                            Title = MessageUtil.getValue("title.notification-alarm"),
                            RunOn = meeting.start_utc.DateTime.Subtract(TimeSpan.FromMinutes(15))
                        };
                        // State 1 without cancellation schedules the reminder; a cancelled meeting
                        // or state -1 cancels it; any other state leaves the job as it is.
                        if (meeting.state == 1 && meeting.cancelled == false)
                        {
                            // The scheduler may not exist yet, so both actions are skipped when
                            // Instance is null.
                            if (JobSchedular.Instance != null)
                                JobSchedular.Instance.Schedule(notificationJobs);
                        }
                        else if (meeting.cancelled == true || meeting.state == -1)
                        {
                            if (JobSchedular.Instance != null)
                                JobSchedular.Instance.CancelJob(notificationJobs);
                        }

                    }
                    resultList.Add(meeting);
                }
                return resultList;
            }

        }

        /// <summary>
        /// Merges organized meetings with the other meetings by id, replaces all cached meetings of
        /// the event and stamps the Meetings segment. Example: organized {1, 2} and Result {2, 3}
        /// store 1, 2 and 3, with 2 taken from organized.
        /// </summary>
        private async Task<List<MeetingModel>> GetEventMeetingAsyncDBCall(int eventId, MeetingResult meetingresult)
        {
            List<int> MeetingIDs = new List<int>();
            List<MeetingModel> modelsList = new List<MeetingModel>();
            if (meetingresult.organized != null)
            {
                foreach (var meeting in meetingresult.organized)
                {
                    modelsList.Add(new MeetingModel(meeting));
                    MeetingIDs.Add(meeting.id);
                }
            }
            if (meetingresult.Result != null)
            {
                foreach (var meeting in meetingresult.Result)
                {
                    // An id already taken from the organized list is skipped, so the organized
                    // version wins.
                    if (!MeetingIDs.Contains(meeting.id))
                    {
                        modelsList.Add(new MeetingModel(meeting));
                    }
                }
            }

            await MeetingService.Instance.ReplaceEventMeetingAll(eventId, modelsList)
                .ConfigureAwait(false);

            //update SegmentInfo for Meetings
            await SegmentInfoService.Instance
                .SaveOrUpdateSegmentInfo(SegmentName.Meetings, eventId, meetingresult.Fetch_Time).ConfigureAwait(false);

            return modelsList;

        }

        /// <summary>
        /// Gets a chat object either from the database or via the API.
        /// </summary>
        /// <param name="eventId">The ID of the event for this chat.</param>
        /// <param name="partnerId">The user ID of the chat partner.</param>
        /// <returns>Chat object, containing information about chat participants, if available, else null.</returns>
        public async Task<Chat> getChatObject(int eventId, int partnerId)
        {
            // First see if there's a Chat object in the database.
            List<Chat> DBChat = await ChatService.Instance.GetChat(eventId, partnerId).ConfigureAwait(false);
            // Stays null when a cached chat exists; the server is asked only on a cache miss.
            Chat ChatResponse = null;
            if (DBChat.Count == 0)
            {
                ChatResponse = await RemoteAPI.GetChatAsync(eventId, partnerId).ConfigureAwait(false);
                if (ChatResponse != null)
                {
                    // A failed save is logged only; the fetched chat is still returned.
                    try
                    {
                        // Save new chat in database.
                        await ChatService.Instance.SaveChat(ChatResponse).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        App.Logger?.Error(e);
                    }
                }
            }
            // Reached with a cached chat, or when the server returned nothing and the cache was
            // empty, in which case null is returned.
            if (ChatResponse == null && DBChat.Count > 0)
            {
                ChatResponse = DBChat[0];
            }

            return ChatResponse;
        }

        /// <summary>
        /// Gets the objects for all of your chats with the given partner, either from the database
        /// or via the API.
        /// </summary>
        /// <param name="partnerId">The user ID of the chat partner.</param>
        /// <returns>List of Chat objects between you and the chat partner, if available, else null.</returns>
        public async Task<List<Chat>> GetAllChatObjects(int partnerId)
        {
            // First see if there's a Chat object in the database.
            List<Chat> ChatResponse = await ChatService.Instance.GetChat(null, null, partnerId).ConfigureAwait(false);
            // The server is asked only when the lookup returned an empty list; a null result from
            // the database is returned as null.
            if (ChatResponse != null && ChatResponse.Count == 0)
            {
                ChatResponse = await RemoteAPI.GetChatsAsync(partnerId).ConfigureAwait(false);
                try
                {
                    // Save new chat(s) in database.
                    foreach(var chat in ChatResponse)
                    { 
                        await ChatService.Instance.SaveChat(chat).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    App.Logger?.Error(e);
                }
            }

            return ChatResponse;
        }

        /// <summary>
        /// Get all your chats from the API.
        /// </summary>
        /// <returns>List of Chat objects between you and any other user.</returns>
        public async Task<List<Chat>> GetAllYourChatObjects()
        {
            // get all your chats
            List<Chat> ChatResponse = await ChatService.Instance.GetChat(null, null, CurrentUser.Id).ConfigureAwait(false);
            if (ChatResponse != null && ChatResponse.Count == 0)
            {
                ChatResponse = await RemoteAPI.GetYourChatsAsync(CurrentUser.Id).ConfigureAwait(false);
                try
                {
                    // Save chats in database.
                    foreach (var chat in ChatResponse)
                    {
                        await ChatService.Instance.SaveChat(chat).ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    App.Logger?.Error(e);
                }
            }

            return ChatResponse;
        }

        /// <summary>
        /// Cache-only lookup of chats between two users at an event.
        /// </summary>
        public async Task<List<Chat>> GetChatsBetween(int eventId, int userIdA, int userIdb)
        {
            return await ChatService.Instance.GetChat(eventId, userIdA, userIdb).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends through the server and caches the server's version of the message.
        /// </summary>
        public async Task<ChatMessage> sendChatMessage(int eventId, int partnerId, string message)
        {
            ChatMessage response = await RemoteAPI.SendChatMessageAsync(eventId, partnerId, message).ConfigureAwait(false);

            await ChatService.Instance.SaveChatMessage(response).ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Serves cached messages unless none exist or forceRest is set; otherwise it fetches all
        /// messages and stores them.
        /// </summary>
        public async Task<ChatMessagesResult> getChatMessage(int chatId, bool forceRest = false)
        {
            ChatMessagesResult chatMessagesResult = new ChatMessagesResult();
            var chatMessages = await ChatService.Instance.GetChatMessages(chatId).ConfigureAwait(false);

            if (chatMessages.Count > 0 && !forceRest)
            {
                chatMessagesResult.messages = new List<ChatMessage>();
                chatMessagesResult.messages.AddRange(chatMessages);
            }
            else
            {
                chatMessagesResult = await RemoteAPI.GetChatMessagesAsync(chatId).ConfigureAwait(false);
                if (forceRest)
                {
                    // A forced reload clears the chat's cached messages first, so messages removed
                    // on the server do not remain.
                    await ChatService.Instance.DeleteByChatId(chatId).ConfigureAwait(false);
                }

                await ChatService.Instance.SaveChatMessages(chatMessagesResult.messages).ConfigureAwait(false);

            }


            return chatMessagesResult;




        }

        /// <summary>
        /// Returns the event's session chats: the server's list when a refresh ran and succeeded,
        /// otherwise the cached chats added to an empty result. The refresh runs when the Chats
        /// segment is older than 15 minutes, stale or forced.
        /// </summary>
        public async Task<SessionChatResult> GetAllChatSession(int eventId, bool force = false)
        {
            List<Chat> DbSessionChats;
            SessionChatResult sessionChatResult = new SessionChatResult();
            sessionChatResult.Result = new List<Chat>();

            // Assume the DB is fresh, unless we can't refresh it.
            var serveStale = true;

            async Task<List<Chat>> getSessionChats()
            {
                try
                {
                    await getChatsLock.WaitAsync();
                    DbSessionChats = await ChatService.Instance.GetSessionChats(eventId).ConfigureAwait(false);
                    var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.Chats, eventId);
                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;
                    const int RefereshInterval = 15;
                    if ((difference > RefereshInterval || segmentInfo.Stale) || force)
                    {
                        try
                        {
                            sessionChatResult = await RemoteAPI.GetAllChatSessionsAsync(eventId);

                            // Set right after the server answers, before the cache is rewritten; a
                            // later save failure still leaves the server result as the answer.
                            serveStale = false;

                            // Clear old chat in DB and save new
                            if (DbSessionChats?.Count > 0)
                            {
                                // Old chats are removed only when some exist, then the server's
                                // list is saved.
                                await ChatService.Instance.DeleteByEventId(eventId);
                            }

                            // Save new chat in database.
                            await ChatService.Instance.SaveChats(sessionChatResult.Result);
                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = sessionChatResult.Fetch_Time;
                            await SegmentInfoService.Instance.SaveOrUpdateSegmentInfo(segmentInfo);
                        }
                        catch (Exception ex)
                        {                         
                            // The error reaches the caller only when nothing is cached or the call
                            // was forced.
                            if (DbSessionChats?.Count == 0 || force)
                            {
                                throw ex?.InnerException ?? ex;
                            }
                        }
                    }
                }
                finally
                {
                    getChatsLock.Release();
                }
                return DbSessionChats;
            }

            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                DbSessionChats = await getSessionChats();
            }
            else
            {
                DbSessionChats = await Task.Run(async () => await getSessionChats()).ConfigureAwait(false);
            }

            // With a fresh server result, serveStale is false and the cached chats are not added,
            // so there are no duplicates.
            if (DbSessionChats?.Count > 0 && serveStale)
            {
                sessionChatResult.Result.AddRange(DbSessionChats);
            }

            return sessionChatResult;
        }

        /// <summary>
        /// Records an action on an event: the log entry is added to the in-memory event before the
        /// server call and stays there whatever the outcome, but it is written to the action log
        /// table only when the server reports success.
        /// </summary>
        public async Task<bool> MarkAction(Event ev, string action, int object_id = 0)
        {
            EventActionLog eal = new EventActionLog
            {
                Action = action,
                Date_Updated = DateTime.UtcNow                
            };

            if (ev.ActionLogs == null)
            {
                ev.ActionLogs = new List<EventActionLog>();
            }
            ev.ActionLogs.Add(eal);

            var success = await RemoteAPI.MarkAction(ev, action);
            if (success)
            {
                await rallavio.data.service.ActionLogService.Instance.LogAction(new ActionLogModel(ev.id, eal));
            }

            return success;
        }

        /// <summary>
        /// Server-only calls; read state for questions and notifications is not cached here.
        /// </summary>
        public async Task<bool> markQuestionsAsRead(int eventId, DateTime marker)
        {
            bool response = await RemoteAPI.markQuestionsAsRead(eventId, marker).ConfigureAwait(false);

            return response;
        }

        public async Task<bool> markNotificationAsRead(int notificationId)
        {
            bool response = await RemoteAPI.markNotificationAsRead(notificationId).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Marks the chat as read on the server, then zeroes the unread count of the first cached
        /// row for that chat; it returns the server's raw response text.
        /// </summary>
        public async Task<string> markChatAsRead(int chatId)
        {
            var responseBodyAsText = await RemoteAPI.MarkChatAsReadAsync(chatId).ConfigureAwait(false);

            // Update any existing Chat object
            var DBChat = await ChatService.Instance.GetChat(chatId).ConfigureAwait(false);
            if (DBChat.Count > 0)
            {
                DBChat[0].unread = 0;
                await ChatService.Instance.UpdateChat(DBChat[0]).ConfigureAwait(false);
            }

            return responseBodyAsText;
        }

        /// <summary>
        /// Returns the event's meeting points, from the server when the MeetingLocations segment is
        /// older than 30 minutes, stale or forced; otherwise it builds them from the first cached
        /// row. Null is returned when neither source has data.
        /// </summary>
        public async Task<MeetingPointsResult> GetEventMeetingPointAsync(int eventId, bool force = false)
        {
            MeetingPointsResult meetingPointResult = null;
            List<MeetingPointsResultModel> DbEventMeetingPoints = null;
            MeetingPointsResultService mpService = MeetingPointsResultService.Instance;
            var RefereshInterval = 30;
            async Task<List<MeetingPointsResultModel>> meetingpoint()
            {
                try
                {
                    await getEventMeetingPointLock.WaitAsync();
                    var segmentInfo = await SegmentInfoService.Instance.GetSegmentInfoByName(SegmentName.MeetingLocations, eventId);                    

                    DbEventMeetingPoints = await mpService.GetEventMeetingPoints(eventId);
                    var difference = (int)(DateTime.UtcNow - segmentInfo.last_fetch_server).TotalMinutes;

                    if ((difference > RefereshInterval || segmentInfo.Stale) || force)
                    {
                        try
                        {
                            meetingPointResult =
                            await RemoteAPI.GetEventMeetingPointAsync(eventId, false);

                            // Deletes cached rows by the event ids they carry, collected from the
                            // rows just read, before the new result is saved.
                            if (DbEventMeetingPoints.Count > 0)
                            {
                                List<int> eventIDs = new List<int>();
                                foreach (var item in DbEventMeetingPoints)
                                {
                                    eventIDs.Add(item.event_id);
                                }
                                await mpService.DeleteByEventId(eventIDs);
                            }
                            // The server result is saved as one result row for the event.
                            await mpService.SaveEventMeetingPointResult(new MeetingPointsResultModel(meetingPointResult, eventId));

                            segmentInfo.last_update_server = segmentInfo.new_update_server;
                            segmentInfo.last_fetch_server = meetingPointResult.Fetch_Time;
                            await SegmentInfoService.Instance
                                .SaveOrUpdateSegmentInfo(segmentInfo);
                        }
                        catch (Exception ex)
                        {
                            // The error is thrown only when nothing is cached or the call was
                            // forced; otherwise cached points are served.
                            if (DbEventMeetingPoints.Count == 0 || force)
                            {
                                throw ex?.InnerException ?? ex;
                            }
                        }
                    }
                    return DbEventMeetingPoints;
                }
                finally
                {
                    getEventMeetingPointLock.Release();
                }
            }

            if (Thread.CurrentThread.IsThreadPoolThread)
            {
                DbEventMeetingPoints = await meetingpoint();
            }
            else
            {
                DbEventMeetingPoints = await Task.Run(async () => await meetingpoint()).ConfigureAwait(false);
            }

            // A non-null meetingPointResult means the server answered, and that object is returned
            // as is.
            if (DbEventMeetingPoints.Count > 0 && meetingPointResult == null)
            {
                meetingPointResult = new MeetingPointsResult(DbEventMeetingPoints[0]);
            }

            return meetingPointResult;
        }

        /// <summary>
        /// Sends the edit to the server, updates the visibility data from the submitted user, then
        /// stores the user the server returned.
        /// </summary>
        public async Task<SessionUser> EditUserAsync(SessionUser user, bool IsPassword = false)
        {
            SessionUser response = await RemoteAPI.EditUserAsync(user, IsPassword).ConfigureAwait(false);

            await SessionUserService.Instance.UpdateVisibilityEvent(user);

            await SessionUserService.Instance.Update(new data.model.SessionUserModel(response)).ConfigureAwait(false);

            return response;
        }

        public async Task<SessionUser> ResetPassword(string oldPassword, string newPassword)
        {
            // Unlike EditUserAsync, both local updates use the user the server returned.
            SessionUser response = await RemoteAPI.ResetPassword(oldPassword, newPassword).ConfigureAwait(false);

            await SessionUserService.Instance.UpdateVisibilityEvent(response);

            await SessionUserService.Instance.Update(new data.model.SessionUserModel(response)).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Books a blocking entry for a slot's time range with no location (0) and no invitees; the
        /// ninth argument is true here and false in AddEventMeetingAsync. The meeting is stored
        /// only when the response reports success.
        /// </summary>
        public async Task<Meeting> BlockMeetingSlotAsync(Event _event, MeetingSlot slot)
        {
            var response = await RemoteAPI.AddEventMeetingAsync(_event, slot.Start, slot.End, 0, null, null, null, null, true, null).ConfigureAwait(false);

            if (response != null && response.Success)
            {
                await rallavio.data.service.MeetingService.Instance.SaveMeetingResult(new MeetingModel(response.Response))
                                .ConfigureAwait(false);
            }
            return response.Response;
        }

        /// <summary>
        /// Creates a meeting on the server and stores it on success. If the server also returns a
        /// rejected meeting, oldMeeting is updated from it through UpdateMeetingStatus.
        /// </summary>
        public async Task<APIResponse<NewMeetingResponse>> AddEventMeetingAsync(Event _event, DateTime startDate,
            DateTime endDate, int meetingLocationId, List<EventParticipant> invitedUsers,
            AskedQuestion askedQuestion = null, string? name = null, string? note = null, Meeting? oldMeeting = null)
        {
            var response = await RemoteAPI.AddEventMeetingAsync(_event, startDate, endDate, meetingLocationId, invitedUsers, askedQuestion, name, note, false, oldMeeting).ConfigureAwait(false);

            // Save to db
            if (response.Success)
            {
                await rallavio.data.service.MeetingService.Instance.SaveMeetingResult(new MeetingModel(response.Response))
                    .ConfigureAwait(false);

                // Update previously rejected meeting.
                if (response.Response != null && response.Response.rejected_meeting != null)
                {
                    var rejected_by_invited = response.Response.rejected_meeting;
                    await UpdateMeetingStatus(rejected_by_invited, oldMeeting);
                }
            }

            return response;
        }

        /// <summary>
        /// The server delete comes first; the cached question is removed only if it succeeds.
        /// </summary>
        public async Task DeleteQuestionAsync(int eventId, int questionId)
        {
            await RemoteAPI.DeleteQuestionAsync(eventId, questionId);
            await EventQuestionService.Instance.DeleteById(questionId, eventId);
        }

        /// <summary>
        /// Returns true whenever the server call completes without throwing, whether or not the
        /// question was cached. The cached copy takes the new content, timestamps and
        /// JSON-serialized attachments from the server.
        /// </summary>
        public async Task<bool> EditQuestionAsync(int eventId, int questionId, string newContent, List<string> GuidResults)
        {
            var question = await RemoteAPI.EditQuestionAsync(eventId, questionId, newContent, GuidResults).ConfigureAwait(false);

            var DBEventQuestion = await EventQuestionService.Instance.GetAskedQuestionModelById(questionId)
                .ConfigureAwait(false);

            if (DBEventQuestion != null)
            {
                DBEventQuestion.lastUpdate = question.lastUpdate;
                DBEventQuestion.lastUpdateTimestamp = question.lastUpdateTimestamp;
                DBEventQuestion.content = newContent;
                DBEventQuestion.attachments = JsonConvert.SerializeObject(question.attachments);
                await EventQuestionService.Instance.UpdateAskedQuestionModel(DBEventQuestion).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Deletes on the server, then removes the answer from the question's cached answers JSON.
        /// Any local failure is logged only, so the server delete stands either way.
        /// </summary>
        public async Task DeleteAnswerAsync(int questionId, int answerId)
        {
            await RemoteAPI.DeleteAnswerAsync(questionId, answerId);

            try
            {
                var DBEventQuestion = await EventQuestionService.Instance.GetAskedQuestionModelById(questionId)
                    .ConfigureAwait(false);

                if (DBEventQuestion != null)
                {
                    // Answers are stored as one JSON text on the question row; it is parsed,
                    // edited and written back as a whole.
                    QuestionAnswers qa = await Task.Run(() => { return JsonConvert.DeserializeObject<QuestionAnswers>(DBEventQuestion.answers); }).ConfigureAwait(false);
                    List<AnswerData> answers = qa.data;
                    // Only the first answer with the id is removed, and the count fields in the
                    // JSON are left as they were.
                    for (int i = 0; i < answers.Count; i++)
                    {
                        if (answers[i].id == answerId)
                        {
                            answers.RemoveAt(i);
                            break;
                        }
                    }
                    qa.data = answers;
                    DBEventQuestion.answers = await Task.Run(() => { return JsonConvert.SerializeObject(qa); }).ConfigureAwait(false);
                    await EventQuestionService.Instance.UpdateAskedQuestionModel(DBEventQuestion).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                App.ErrorTracker.LogException(e, "RallavioService::DeleteAnswerAsync");
            }
        }

        /// <summary>
        /// Updates the cached answer's content from the caller and its attachments from the server;
        /// returns true once the server call succeeds.
        /// </summary>
        public async Task<bool> EditAnswerAsync(int questionId, int answerId, string newContent, List<string> GuidResults)
        {
            AnswerData data = await RemoteAPI.EditAnswerAsync(questionId, answerId, newContent, GuidResults).ConfigureAwait(false);

            var DBEventQuestion = await EventQuestionService.Instance.GetAskedQuestionModelById(questionId)
                .ConfigureAwait(false);

            if (DBEventQuestion != null)
            {
                QuestionAnswers qa = await Task.Run(() => { return JsonConvert.DeserializeObject<QuestionAnswers>(DBEventQuestion.answers); }).ConfigureAwait(false);
                List<AnswerData> answers = qa.data;
                foreach (AnswerData a in answers)
                {
                    if (a.id == answerId)
                    {
                        a.content = newContent;
                        a.attachments = data.attachments;
                        break;
                    }
                }
                qa.data = answers;
                DBEventQuestion.answers = await Task.Run(() => { return JsonConvert.SerializeObject(qa); }).ConfigureAwait(false);
                await EventQuestionService.Instance.UpdateAskedQuestionModel(DBEventQuestion).ConfigureAwait(false);
            }

            return true;
        }

        /// <summary>
        /// Returns a question's answers from the cached answers JSON. With ignoreDB, it first runs
        /// GetEventQuestionAsync, which refreshes only if the segment is due, and takes the answers
        /// from there. It falls back to the server when the question is not cached.
        /// </summary>
        public async Task<AskedQuestionAnswers> GetAnswerAsync(int questionId, bool ignoreDB = false)
        {
            AskedQuestionAnswers response = null;

            var DBEventQuestion = await EventQuestionService.Instance.GetAskedQuestionModelById(questionId)
                .ConfigureAwait(false);
            response = null;
            QuestionAnswers qa = null;
            if (DBEventQuestion != null)
            {
                qa = await Task.Run(() => { return JsonConvert.DeserializeObject<QuestionAnswers>(DBEventQuestion.answers); }).ConfigureAwait(false);
                if (ignoreDB)
                {
                    // force is false, so this may return cached questions without a server call
                    // when the Questions segment is fresh.
                    var data = await GetEventQuestionAsync(DBEventQuestion.event_id, false).ConfigureAwait(false);
                    foreach (AskedQuestion AQ in data.Response)
                    {
                        if (AQ.id == questionId)
                        {
                            qa = AQ.answers;
                            break;
                        }
                    }
                }
            }

            if (qa != null)
            {
                response = new AskedQuestionAnswers
                {
                    result = qa.data,
                    my_answer_count = qa.mine
                };
            }
            else
            {
                // Reached when the question is not cached, or its answers JSON parsed to null.
                response = await RemoteAPI.GetAnswerAsync(questionId).ConfigureAwait(false);
            }


            // Force an non-null, sorted lists
            if (response.result == null)
            {
                response.result = new List<AnswerData>();
            }
            else
            {
                // The comparison has y before x, so answers sort newest first: one created at
                // 12:00 comes before one created at 10:00.
                response.result.Sort((x, y) => DateTime.Compare(y.date_created, x.date_created));
            }

            return response;
        }

        /// <summary>
        /// Posts an answer and appends the server's version to the cached question's answers JSON,
        /// raising both the total count and the user's own count by one.
        /// </summary>
        public async Task<AnswerData> PostQuestionAnswerAsync(AnswerData answerData, List<string> GuidResults)
        {
            AnswerData response = await RemoteAPI.PostQuestionAnswerAsync(answerData, GuidResults).ConfigureAwait(false);

            var DBEventQuestion = await EventQuestionService.Instance.GetAskedQuestionModelById(answerData.question_id)
                .ConfigureAwait(false);
            if (DBEventQuestion != null)
            {
                QuestionAnswers qa = await Task.Run(() => { return JsonConvert.DeserializeObject<QuestionAnswers>(DBEventQuestion.answers); }).ConfigureAwait(false);
                List<AnswerData> answers = qa.data;
                if (answers == null)
                {
                    answers = new List<AnswerData>();
                }
                answers.Add(response);
                qa.count += 1;
                qa.mine += 1;
                qa.data = answers;
                DBEventQuestion.answers = await Task.Run(() => { return JsonConvert.SerializeObject(qa); }).ConfigureAwait(false);
                // The cached question's lastUpdate is set to the local UTC time, not a server
                // value.
                DBEventQuestion.lastUpdate = DateTime.UtcNow;
                await EventQuestionService.Instance.UpdateAskedQuestionModel(DBEventQuestion).ConfigureAwait(false);
            }


            return response;
        }

        /// <summary>
        /// Marks a program item as a favorite on the server, sets the flag on the UI thread and
        /// writes it to the cache; it returns the server's answer.
        /// </summary>
        public async Task<bool> FavoriteProgramAsync(EventSchedule pi)
        {
            bool response = await RemoteAPI.FavoriteProgramAsync(pi.id).ConfigureAwait(false);

            // The UI-bound flag is set on the main thread and awaited before the database write.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                pi.is_favorite = true;
            });
            await EventService.Instance.ChangeProgramItemFavorite(pi);
            
            return response;
        }

        public async Task DeleteFavoriteProgramAsync(EventSchedule pi)
        {
            await RemoteAPI.DeleteFavoriteProgramAsync(pi.id);
            // Unlike FavoriteProgramAsync, the flag change is queued with BeginInvoke and not
            // awaited, so the database call that follows is not ordered after it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                pi.is_favorite = false;

            });
            await EventService.Instance.ChangeProgramItemFavorite(pi);
        }

        /// <summary>
        /// Marks a sponsor item as a favorite on the server, then sets and stores the local flag;
        /// the server's item is returned.
        /// </summary>
        public async Task<PromotionalItem> FavoriteSponsorAsync(PromotionalItem pi)
        {
            PromotionalItem response = await RemoteAPI.FavoriteSponsorAsync((int)pi.Id).ConfigureAwait(false);

            pi.Is_Favorite = true;
            await EventService.Instance.ChangePromotionalItemFavorite(pi);
            
            return response;
        }

        public async Task DeleteFavoriteSponsorAsync(PromotionalItem pi)
        {
            await RemoteAPI.DeleteFavoriteSponsorAsync((int)pi.Id);
            pi.Is_Favorite = false;
            await EventService.Instance.ChangePromotionalItemFavorite(pi);
        }

        /// <summary>
        /// Neither task is awaited: the method returns at once, the local flag is set before either
        /// call starts, and any failure of either call is not seen by the caller.
        /// </summary>
        public void FavoriteEventParticipantAsync(EventParticipant ep)
        {
            ep.Is_favorite = true;

            EventParticipantResultService.Instance.SaveFavoriteParticipants(ep)
                .ConfigureAwait(false);

            RemoteAPI.FavoriteEventParticipantAsync(ep.participant_id, ep.user_id)
                .ConfigureAwait(false);

        }

        /// <summary>
        /// Same fire-and-forget pattern as FavoriteEventParticipantAsync, with the server call
        /// started before the local save.
        /// </summary>
        public void DeleteFavoriteEventParticipantAsync(EventParticipant ep)
        {
            ep.Is_favorite = false;
            RemoteAPI.DeleteFavoriteEventParticipantAsync(
                ep.participant_id, ep.user_id).ConfigureAwait(false);
            EventParticipantResultService.Instance.SaveFavoriteParticipants(ep)
                .ConfigureAwait(false);
        }

        public async Task DeleteFavoriteAsync(AskedQuestion question)
        {
            await RemoteAPI.DeleteFavoriteAsync(question.id);
            question.is_favorite = false;
            // The count never goes below zero locally, whatever the server holds.
            if (question.favorite_count > 0)
            {
                question.favorite_count--;
            }

        }

        /// <summary>
        /// Favorites on the server and copies the server's favorite count into the cached row and
        /// the caller's object.
        /// </summary>
        public async Task<AskedQuestion> FavoriteQuestionAsync(AskedQuestion question)
        {
            {
                AskedQuestion response = await RemoteAPI.FavoriteQuestionAsync(question.id).ConfigureAwait(false);
                var DBEventQuestion = await EventQuestionService.Instance.GetAskedQuestionModelById(response.id)
                    .ConfigureAwait(false);
                if (DBEventQuestion != null)
                {
                    DBEventQuestion.is_favorite = true;
                    DBEventQuestion.favorite_count = response.favorite_count;
                    await EventQuestionService.Instance.UpdateAskedQuestionModel(DBEventQuestion).ConfigureAwait(false);
                }
                question.is_favorite = true;
                question.favorite_count = response.favorite_count;
                return response;
            }            
        }

        /// <summary>
        /// Logs the user out step by step; each step has its own try so one failure cannot stop the
        /// rest. The token is unregistered and the server is told while the session still exists;
        /// the user row is deleted while CurrentUser is still set; the in-memory state is cleared
        /// and navigation is reset last.
        /// </summary>
        public async Task<bool> Logout()
        {
            try
            {
                await UnregisterDeviceToken();
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "RallavioService::Logout");
            }

            EvneZaDatabase db = new EvneZaDatabase();

            try
            {
                await RemoteAPI?.LogoutAsync();
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "RallavioService::Logout");
            }

            try
            {
                // Empties all cached tables, so the next user starts with no data from this one.
                await db?.EmptyDatabaseAsync();
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "RallavioService::Logout");
            }

            try
            {
                // Public_key identifies the stored session row and is read before CurrentUser is
                // cleared below.
                if (!string.IsNullOrWhiteSpace(CurrentUser?.Public_key))
                {
                    await SessionUserService.Instance.DeleteSessionUser(CurrentUser.Public_key);
                }
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "RallavioService::Logout");
            }

            // Setting null also resets the REST client through the CurrentUser setter.
            CurrentUser = null;
            RootModel.Root.Clear();
            App.ErrorTracker.SetUserIdentifier("");

            // With a stack [A, B, C], a StartupScreen is inserted under A and PopToRootAsync
            // leaves only the StartupScreen.
            var page = App.Navigation.Navigation.NavigationStack.FirstOrDefault();

            if (page != null)
            {
                App.Navigation.Navigation.InsertPageBefore(new StartupScreen(), page);
            }

            await App.Navigation.PopToRootAsync();

            return true;
        }

        /// <summary>
        /// Deletes on the server, cancels the reminder job with the meeting's id, then removes the
        /// cached meeting. A server error stops it before either local step.
        /// </summary>
        public async Task DeleteMeetingAsync(Meeting meeting)
        {
            await RemoteAPI.DeleteMeetingAsync(meeting.event_id, meeting.id);

            var notificationJobs = new NotificationJob()
            {
                Id = (int)meeting.id,
                EventId = (int)meeting.event_id,
                Type = (int)Enums.NotificationType.Meeting,
                Message = string.Format(MessageUtil.getValue("message.notification-alarm"), meeting.start_utc.ToLocalTime().ToString(App.ShortTimeFormat), meeting.location.name),
                Title = MessageUtil.getValue("title.notification-alarm"),
                RunOn = meeting.start_utc.DateTime.Subtract(TimeSpan.FromMinutes(15))
            };
            JobSchedular.Instance.CancelJob(notificationJobs);

            await rallavio.data.service.MeetingService.Instance.DeleteById((int)meeting.id).ConfigureAwait(false);

        }

        /// <summary>
        /// Server-only deletes; nothing cached is touched here.
        /// </summary>
        public async Task DeleteEventAsync(Event eventModel)
        {
            await RemoteAPI.DeleteEventAsync(eventModel);
        }

        public async Task DeleteNetworkAccountAsync(Event eventModel)
        {
            await RemoteAPI.DeleteNetworkAccountAsync(eventModel);
        }


        /// <summary>
        /// Applies a server invitation response to a meeting on the UI thread, then reschedules its
        /// reminder and stores it. A null response changes nothing. The reminder is scheduled
        /// whatever the meeting's state.
        /// </summary>
        private async Task UpdateMeetingStatus(Invited response, Meeting meeting)
        {
            if (response != null)
            {
                // meeting.Update runs on the main thread and is awaited, so the reminder and the
                // database row built below see the updated values.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    meeting.Update(response);
                });
                var notificationJobs = new NotificationJob()
                {
                    Id = (int)meeting.id,
                    EventId = (int)meeting.event_id,
                    Type = (int)Enums.NotificationType.Meeting,
                    Message = string.Format(MessageUtil.getValue("message.notification-alarm"), meeting.start_utc.ToLocalTime().ToString(App.ShortTimeFormat), meeting.location.name),
                    Title = MessageUtil.getValue("title.notification-alarm"),
                    RunOn = meeting.start_utc.DateTime.Subtract(TimeSpan.FromMinutes(15))
                };
                JobSchedular.Instance.Schedule(notificationJobs);

                await rallavio.data.service.MeetingService.Instance
                .UpdateMeeting(new MeetingModel(meeting)).ConfigureAwait(false);
            }



        }
        /// <summary>
        /// Sends the user's action on a meeting (the action string is passed through as is) and
        /// applies the server's response locally.
        /// </summary>
        public async Task<Invited> SetMeetingConfirmationAsync(Meeting meeting, string action, string reason = "", int reject_code = 0)
        {
            Invited response = await RemoteAPI.SetMeetingConfirmationAsync(meeting, action, reason, reject_code).ConfigureAwait(false);

            await UpdateMeetingStatus(response, meeting);

            return response;
        }

        /// <summary>
        /// Server-only re-invite; the meeting is not updated locally.
        /// </summary>
        public async Task<Invited> meetingReInvite(Meeting meeting, Invited invited)
        {
            return await RemoteAPI.MeetingReInviteAsync(meeting, invited).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads the photo stream; the caller keeps ownership of the stream.
        /// </summary>
        public async Task<bool> UploadPhotoAsync(Stream photoBytes)
        {
            var success = await RemoteAPI.UploadPhotoAsync(photoBytes).ConfigureAwait(false);
            return success;
        }

        /// <summary>
        /// Stores the form answers under the form and answer ids; eventId is not passed on.
        /// </summary>
        public async Task SaveFormAnswerQuestionModels(int formId, int eventId, string answerId, List<FormAnswerQuestionModel> formAnswerModels)
        {
            await rallavio.Data.Service.FormAnswerService.Instance.SaveFormAnswerQuestionModel(formId, answerId, formAnswerModels).ConfigureAwait(false);
        }

        public async Task<int> SaveAllForms(FormAnswerModel formAnswerModel)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.SaveFormAnswerModel(formAnswerModel).ConfigureAwait(false);
        }

        public async Task<List<FormAnswerModel>> GetFormAnswerListAsyn(int formId)
        {
            // Passes 0 as the second argument to the form answer lookup.
            return await rallavio.Data.Service.FormAnswerService.Instance.GetFormAnswerModelAsync(formId, 0).ConfigureAwait(false);
        }

        public async Task<List<FormAnswerQuestionModel>> GetAnswerQuestionListAsync(int formId)
        {
            // Only answers with pending status are returned.
            return await rallavio.Data.Service.FormAnswerService.Instance.GetAnswerQuestionList(FormStatus.pending, formId).ConfigureAwait(false);
        }

        public async Task<List<FormAnswerQuestionModel>> GetAnswerQuestionListByFormAnswerIdAsync(int formId, string formAnswerID)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.GetAnswerQuestionListByFormAnswerId(formId, formAnswerID).ConfigureAwait(false);
        }

        public async Task<List<FormAnswerQuestionModel>> GetAllAnswers(int formId, string formAnswerID)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.GetAllAnswers(formId, formAnswerID).ConfigureAwait(false);

        }

        public async Task<FormStatus> GetFormStatusAsync(int formId, string formAnswerId)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.GetFormStatus(formId, formAnswerId).ConfigureAwait(false);
        }

        public async Task<IEnumerable<FormAnswerModel>> GetFormsWithStatusAsync(FormStatus status)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.GetFormsWithStatus(status).ConfigureAwait(false);
        }

        public async Task<int> UpdateFormStatusAsync(FormAnswerModel formAnswerModel)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.UpdateFormStatus(formAnswerModel).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads a cached form with its groups and prepares it for a new answer: every group is
        /// stamped with the answer id and every option is unchecked. Returns null when the form is
        /// not cached.
        /// </summary>
        public async Task<Form> GetFormByFormId(int formId, string formAnswerId)
        {
            Form form = null;

            FormModel formModel = await rallavio.Data.Service.FormAnswerService.Instance.GetForm(formId);
            if (formModel != null)
            {
                formModel.groups = await rallavio.Data.Service.FormAnswerService.Instance.GetFormGroupList(formId);

                form = formModel.Form;
                var tempGroups = new List<FormGroupModel>();

                foreach (var group in form.groups)
                {
                    // formAnswerId must be a GUID string; any other value makes Guid.Parse throw.
                    group.formAnswerId = Guid.Parse(formAnswerId);
                    foreach (var question in group.questions)
                    {
                        if (question.options?.Count > 0)
                        {
                            foreach (var option in question.options)
                            {
                                option.isChecked = false;
                            }
                        }
                    }
                    tempGroups.Add(new FormGroupModel(group));
                }
            }

            return form;
        }

        public async Task<int> SaveForm(Form form)
        {
            return await rallavio.Data.Service.FormAnswerService.Instance.SaveFormModel(new FormModel(form));
        }

        public async Task<List<FormQuestionOption>> GetFormOptionsOnline(int form_question_id, List<FormAnswerQuestionModel> depending_answers)
        {
            return await RemoteAPI.GetFormOptions(form_question_id, depending_answers);
        }

        /// <summary>
        /// Fetches the form from the server and caches it; on any failure or a null result it falls
        /// back to the cached form and its groups. The server's error is rethrown when the cache
        /// has nothing, and a not-found exception is thrown when there was no error either.
        /// </summary>
        public async Task<Form> GetForm(int formId)
        {
            Exception webException = null;
            Form? form = null;
            try
            {
                form = await RemoteAPI.GetFormByFormId(formId);
                // If saving fails after a successful fetch, the error is recorded but the fetched
                // form is still returned, since the fallback runs only when form is null.
                await SaveForm(form);
            }
            catch (Exception e)
            {
                webException = e;
            }
            if (form == null)
            {
                FormModel? dbForm = await rallavio.Data.Service.FormAnswerService.Instance.GetForm(formId);
                if (dbForm == null && webException != null)
                {
                    throw webException;
                }
                else if (dbForm == null)
                {
                    throw new Exception($"Form with id {formId} not found!");
                }
                form = dbForm.Form;
                var groups = await rallavio.Data.Service.FormAnswerService.Instance.GetFormGroupList(formId);
                if (groups != null)
                {
                    form.groups = groups.Select(g => new FormGroup(g)).ToList();
                }
            }
            return form;
        }

        /// <summary>
        /// Same server-then-cache flow as GetForm, with the form looked up by code and language;
        /// the stored model is tagged with both so it can be found offline.
        /// </summary>
        public async Task<Form> GetAppForm(string code, string lang = "en")
        {
            Exception webException = null;
            Form? form = null;
            try
            {
                form = await RemoteAPI.GetAppFormByCode(code, lang);
                FormModel fModel = new FormModel(form);
                fModel.lang = lang;
                fModel.code = code;
                await rallavio.Data.Service.FormAnswerService.Instance.SaveFormModel(fModel);

            }
            catch (Exception e)
            {
                webException = e;
            }

            if (form == null)
            {
                FormModel? dbForm = await rallavio.Data.Service.FormAnswerService.Instance.GetAppForm(code, lang);
                if (dbForm == null && webException != null)
                {
                    throw webException;
                }
                else if (dbForm == null)
                {
                    throw new Exception($"Form with code {code} and lang {lang} not found!");
                }
                form = dbForm.Form;
                // The groups are read by the cached form's own id, since code and language are not
                // group keys.
                var groups = await rallavio.Data.Service.FormAnswerService.Instance.GetFormGroupList(form.id);
                if (groups != null)
                {
                    form.groups = groups.Select(g => new FormGroup(g)).ToList();
                }
            }
            return form;
        }

        public async Task<List<LiveVoting>> GetLiveVotings(int event_id)
        {
            return await RemoteAPI.GetLiveVotings(event_id);
        }

        /// <summary>
        /// Submits the answers. On success the local copy is deleted; on any failure, including a
        /// thrown exception, the local answer is marked unsubmitted so it can be sent later. It
        /// returns whether the server accepted it.
        /// </summary>
        public async Task<bool> PostAnswers(int formId, string formAnswerId, int eventId, List<FormAnswerQuestionModel> formAnswerQuestionModels)
        {
            bool success = false;

            try
            {
                var response = await RemoteAPI.PostAnswers(formId, eventId, formAnswerQuestionModels);

                success = response.Success;
            }
            catch (Exception)
            {
                success = false;
            }

            if (success)
            {
                 await rallavio.Data.Service.FormAnswerService.Instance.DeleteFormAnswer(formId, formAnswerId, formAnswerQuestionModels);              
            }
            else
            {
                var list = await rallavio.Data.Service.FormAnswerService.Instance.GetFormAnswerModelBYFormAnswerIdAsync(formId, formAnswerId);

                // An answer already marked unsubmitted is not written again.
                if (list.status == FormStatus.unsubmitted)
                {
                    return success;
                }

                list.status = FormStatus.unsubmitted;

                await rallavio.Data.Service.FormAnswerService.Instance.UpdateFormStatus(list);
            }

            return success;
        }

        /// <summary>
        /// Server-only pass-throughs for flyers, file uploads, tracking and event previews; nothing
        /// is cached.
        /// </summary>
        public async Task<MessageStatus> RequestFlyerAsync(string name, string email)
        {
            var response = await RemoteAPI.RequestFlyerAsync(name, email).ConfigureAwait(false);

            return response;
        }

        public async Task<Tuple<string, string>> Permission2UploadFile(int eventid, string key, string filePath)
        {
            var res = await RemoteAPI.Permission2UploadFile(eventid, key, filePath);
            return res;
        }

        public async Task<bool> UpdateStatusEventFile(string uid, string status)
        {
            var res = await RemoteAPI.UpdateStatusEventFile(uid, status);
            return res;
        }

        public async Task<bool> SendTrackingMessage(DateTime timestamp, int eventId, string objectType, string action, int? objectId = null, string objectDetail = null, string context = null)
        {
            var res = await RemoteAPI.SendTrackingMessage(timestamp, eventId, objectType, action, objectId, objectDetail, context);
            return res;
        }

        public async Task<EventPreview> GetEventPreview(string eventCode)
        {
            var res = await RemoteAPI.GetEventPreview(eventCode);
            return res;
        }

        /// <summary>
        /// Message handler for "logout" from the REST client. It acts only when a user is signed in
        /// and no forced logout is running, and it does the work on the main thread because it
        /// rebuilds the navigation stack.
        /// </summary>
        void HandleLogoutMessage(EvnezaRestAPI obj)
        {
            if (isLoggingOut == false && CurrentUser != null)
            {
                isLoggingOut = true;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // ForceInvalidSessionLogout returns true unless it throws, which clears the
                    // guard for the next session.
                    if (await ForceInvalidSessionLogout())
                    {
                        isLoggingOut = false;
                    }
                });
            }
        }

        /// <summary>
        /// Same local cleanup and navigation reset as Logout, but without unregistering the device
        /// token or calling the server's logout.
        /// </summary>
        private async Task<bool> ForceInvalidSessionLogout()
        {
            EvneZaDatabase db = new EvneZaDatabase();
            try
            {
                await db?.EmptyDatabaseAsync();
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "RallavioService::Logout");
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(CurrentUser?.Public_key))
                {
                    await SessionUserService.Instance.DeleteSessionUser(CurrentUser.Public_key);
                }
            }
            catch (Exception ex)
            {
                App.ErrorTracker.LogException(ex, "RallavioService::Logout");
            }

            CurrentUser = null;
            RootModel.Root.Clear();
            App.ErrorTracker.SetUserIdentifier("");

            var page = App.Navigation.Navigation.NavigationStack.FirstOrDefault();

            if (page != null)
            {
                App.Navigation.Navigation.InsertPageBefore(new StartupScreen(), page);
            }

            await App.Navigation.PopToRootAsync();


            return true;
        }


    }

}
