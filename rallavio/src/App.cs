/*
 * Serves as the app's root: it builds the single NavigationPage every screen lives in, loads the
 * stored session user, and turns incoming pushes and deep-link URIs into refreshed models and
 * opened screens. Most members are static, so the navigation stack, the push lists (pushes,
 * handledPushes, pendingPushes), PendingPushInfo and QueuedUri are shared by every caller.
 * HandlePush serializes push handling behind a one-slot semaphore on a worker thread and hands UI
 * work back to the main thread. NavigateToPush and OpenTargetScreen record the current top of the
 * stack, push the target screens, optionally slip an EventHome underneath them, and then remove
 * the pages that were below. HandleUri with onStart true only queues a URI; TryQueuedUriLoad opens
 * it later. OnSleep stops background database updates and OnResume starts a new updater.
 */
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Mopups.Pages;
using Mopups.Services;
using rallavio.data;
using rallavio.data.model;
using rallavio.data.service;
using rallavio.Data.Background;
using rallavio.Helpers;
using rallavio.Services;
using rallavio.Util;
using rallavio.Views;
using Newtonsoft.Json;
using SQLite;

namespace rallavio
{
    /// <summary>
    /// Besides the lifecycle overrides, only StartDatabaseUpdates and StopDatabaseUpdates are
    /// instance members; all other state and navigation helpers are static and rely on the
    /// constructor having run, because it creates Navigation and pendingPushes.
    /// </summary>
    public class App : Microsoft.Maui.Controls.Application
    {
        public static double ScreenWidth;
        public static double ScreenHeight;
        /// <summary>
        /// Custom .NET DateTime pattern for a 24-hour clock with two-digit hour and minute, so 2:05
        /// PM formats as "14:05".
        /// </summary>
        public static string ShortTimeFormat = "HH:mm";
        /// <summary>
        /// Cached database instance, created lazily by GetDatabase; the silent-update branch of
        /// HandlePush deliberately does not use it and opens its own instance.
        /// </summary>
        private static EvneZaDatabase database;

        /// <summary>
        /// Used without a null check in the navigation handlers, in user loading and in push
        /// handling, so it has to be assigned before the first page is pushed.
        /// </summary>
        public static IErrorTracker ErrorTracker { get; set; }

        /// <summary>
        /// Holds the updater created by the latest StartDatabaseUpdates call, so that
        /// StopDatabaseUpdates can stop it when the app sleeps.
        /// </summary>
        private static IUpdateDatabase UpdateDatabase { get; set; }

        public static string PushToken { get; set; }
        public static bool PushTokenRegistered { get; set; }
        /// <summary>
        /// Re-entrancy flags for the static PushAsync and PopAsync; while one is set, another call
        /// to the same method returns at once without navigating.
        /// </summary>
        private static bool _isPushing = false;
        private static bool _ispopping = false;

        /// <summary>
        /// Root NavigationPage; its Navigation.Navigation.NavigationStack is the list that every
        /// helper below indexes, with index 0 the StartupScreen and the last entry the visible
        /// page.
        /// </summary>
        public static Microsoft.Maui.Controls.NavigationPage Navigation { get; set; }

        public static ILogger Logger { get; set; }
        /// <summary>
        /// Sets up the logger, the root navigation page and its event hooks, and the per-event push
        /// dictionary; static helpers that touch pendingPushes fail until this has run.
        /// </summary>
        public App()
        {
            // The root page of your application
            Logger = new DefaultLogger();
            // StartupScreen becomes the root page at index 0; PopAsync and the stack-cleaning
            // loops never remove index 0, so it stays at the bottom.
            Navigation = new Microsoft.Maui.Controls.NavigationPage(new StartupScreen())
            {
                BarBackgroundColor = Microsoft.Maui.Graphics.Color.FromRgb(90, 90, 90),
                BarTextColor =  Microsoft.Maui.Graphics.Colors.White,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.Black
            };
            
            MainPage = Navigation;

            // Pushed is raised only for pages pushed through the navigator, so pages added with
            // InsertPageBefore elsewhere get their AfterPush called manually instead of through
            // this handler.
            Navigation.Pushed += async (object sender, Microsoft.Maui.Controls.NavigationEventArgs e) =>
            {
                // Records the name of the now visible page with every error report, so later
                // exceptions show which screen was on top.
                ErrorTracker.AddExtraData("CurrentPage", Navigation.CurrentPage.GetType().Name);
                
                if(Navigation.CurrentPage is ZALRARELContentPage p)
                {
                    // A newly pushed page gets AfterPush first and AfterAppearing second.
                    await p.AfterPush();
                    await p.AfterAppearing();
                }
            };

            // After a pop, the page that is visible again gets AfterReappear and then
            // AfterAppearing, and only afterwards does the removed page, e.Page, get AfterPop.
            Navigation.Popped += async (object sender, Microsoft.Maui.Controls.NavigationEventArgs e) =>
            {
                ErrorTracker.AddExtraData("CurrentPage", Navigation.CurrentPage.GetType().Name);
                
                if(Navigation.CurrentPage is ZALRARELContentPage p)
                {
                    await p.AfterReappear();
                    await p.AfterAppearing();
                }
                if(e.Page is ZALRARELContentPage p2)
                    await p2.AfterPop();
            };
            
            
            // Keyed by event id; each list holds the pushes for that event that have not yet been
            // marked read or cleared.
            pendingPushes = new Dictionary<int, List<PushMessageInfo>>();
        }

        /// <summary>
        /// Loads the first stored session user into the service, but only when the service has no
        /// current user yet; unlike InitializeUser it makes no server call.
        /// </summary>
        public static async Task GetUserFromDatabase()
        {
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
            if (evnezaService?.CurrentUser != null)
            {
                return; //already fetched;
            }
            if (database == null)
            {
                // Makes sure the shared database has been created and initialized before the
                // stored users are read.
                database = await GetDatabase();
            }
            var users = await SessionUserService.Instance.GetUsers();
            if (users != null && users.Any())
            {
                // Only the first stored user is used; any further entries are ignored.
                evnezaService.CurrentUser = new SessionUser(users[0]);
                if (evnezaService.CurrentUser != null)
                {
                    ErrorTracker.SetUserIdentifier(evnezaService.CurrentUser.Id.ToString());
                }
            }
        }

        /// <summary>
        /// Always reads the stored user and then refreshes it from the server, returning the
        /// service's current user, or null when nothing is stored.
        /// </summary>
        public static async Task<SessionUser> InitializeUser()
        {
            Console.Out.WriteLine("InitializeUser before GetDatabase");
            // GetDatabase returns the cached instance when there is one, so calling it again here
            // does not open a second database.
            database = await GetDatabase();
            Console.Out.WriteLine("InitializeUser after GetDatabase");
            var users = await SessionUserService.Instance.GetUsers();
            Console.Out.WriteLine("InitializeUser Users in DB? " + users.Count);
            if (users.Any())
            {
                EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                // The stored user becomes the current user before the server call, so a network
                // failure still leaves a usable offline user.
                evnezaService.CurrentUser = new SessionUser(users[0]);
                Console.Out.WriteLine("InitializeUser CurrentUser set");
                if (evnezaService.CurrentUser != null)
                {
                    ErrorTracker.SetUserIdentifier(evnezaService.CurrentUser.Id.ToString());
                    Console.Out.WriteLine("InitializeUser errortracker user identifier set");
                }
                try
                {
                    // Server refresh of the user record; on success the fresh info is merged into
                    // the session user and written back to local storage.
                    var u = await evnezaService.GetUserAsync(evnezaService.CurrentUser.Id);
                    Console.Out.WriteLine(
                        "InitializeUser GetUserAsync =>" + u.Success);
                    if (u.Success)
                    {
                        var usr = u.Response;
                        evnezaService.CurrentUser.UpdateWithUserInfo(usr);
                        await SessionUserService.Instance.Update(new SessionUserModel(evnezaService.CurrentUser));
                        Console.Out.WriteLine("InitializeUser User updated");
                    }
                    else if (u.Forbidden)
                    {
                        Console.Out.WriteLine("InitializeUser will logout");
                        await evnezaService.Logout();
                    }
                }
                catch (System.Net.WebException)
                {
                    //ignore network errors from here, we will fetch it later or on the splash screen.
                }
                catch (Exception e)
                {
                    ErrorTracker.LogException(e, true,
                        new Dictionary<string, string>() { { "where", "App::InitializeUser" } });
                }

                return evnezaService.CurrentUser;
            }

            return null;
        }

        /// <summary>
        /// Starts background updates only for a logged-in user, and creates a new updater each time
        /// it is called.
        /// </summary>
        public void StartDatabaseUpdates()
        {
            if (AppSessionUtil.getEvnezaService().Loggedin())
            {
                UpdateDatabase = new BackgroundDatabaseUpdater();
                UpdateDatabase.UpdateDatabase();
            }
        }

        public void StopDatabaseUpdates()
        {
            if (UpdateDatabase != null)
            {
                UpdateDatabase.Stop();
            }
        }

        /// <summary>
        /// True as soon as any page on the stack is a MyEvneZaScreen or a subclass of it;
        /// HandlePush uses this to choose between navigating now and parking a push.
        /// </summary>
        public static bool IsActiveUser()
        {
            var pages = Navigation.Navigation.NavigationStack;

            foreach (var page in pages)
            {
                if (page is MyEvneZaScreen)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Puts the page directly under the visible one, so for a stack [A, B] the result is [A,
        /// page, B]. InsertPageBefore does not raise Pushed, so AfterPush is called here by hand;
        /// AfterAppearing is not, because the page is not visible.
        /// </summary>
        public static async Task InsertBeforeLast(Microsoft.Maui.Controls.ContentPage page)
        {
            var stack = Navigation.Navigation.NavigationStack;
            Navigation.Navigation.InsertPageBefore(page, stack.Last());
            if (page is ZALRARELContentPage p)
            {
                await p.AfterPush();
            }
        }

        /// <summary>
        /// Returns the zero-based position of the first page whose type is exactly T, or -1;
        /// subclasses of T do not match, unlike the is-checks used elsewhere.
        /// </summary>
        public static int FindIndex<T>() where T : Microsoft.Maui.Controls.Page
        {
            int index = 0;
            foreach(var p in Navigation.Navigation.NavigationStack)
            {
                if(p.GetType() == typeof(T))
                {
                    return index;
                }
                index++;
            }
            return -1;
        }
        
        /// <summary>
        /// Finds the lowest page of type T and pops until it is on top; for [Startup, Home, A, B],
        /// PopTo&lt;Home&gt; pops twice. When no such page exists nothing is popped and null is
        /// returned. These pops bypass the _ispopping guard and the disposal done in PopAsync.
        /// </summary>
        public static async Task<T> PopTo<T>(bool animated = true) where T: Microsoft.Maui.Controls.Page
        {
            T page = Navigation.Navigation.NavigationStack.FirstOrDefault(p => p is T) as T;
            while(page != null && page != Navigation.CurrentPage)
            {
                await Navigation.Navigation.PopAsync(animated);
            }

            return page;
        }

        /// <summary>
        /// Pushes the new page first and then removes the page that was on top, so [A, B] becomes
        /// [A, B, page] and then [A, page]; the removed page loses its binding context and is
        /// disposed if it implements IDisposable.
        /// </summary>
        public static async Task ReplaceAsync(Microsoft.Maui.Controls.ContentPage page, bool animated = true)
        {
            await Navigation.PushAsync(page, animated);
            var stack = Navigation.Navigation.NavigationStack;
            // After the push the stack always has at least two entries, because the root page is
            // never removed, so Count - 2 is a valid index.
            var prev = stack[stack.Count - 2];
            Navigation.Navigation.RemovePage(prev);
            prev.BindingContext = null;
            if(prev is IDisposable d)
                d.Dispose();
        }

        /// <summary>
        /// Returns false without navigating when another push through this method is still running;
        /// returns true once the push completes.
        /// </summary>
        public static async Task<bool> PushAsync(Microsoft.Maui.Controls.ContentPage page, bool animated = true)
        {
            if (_isPushing == false)
            {
                _isPushing = true;
                try
                {
                    await Navigation.PushAsync(page, animated);
                }
                finally
                {
                    // Resetting the flag in finally keeps a failed push from blocking every later
                    // push; the exception itself still reaches the caller.
                    _isPushing = false;
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the popped page, or null when a pop is already running, when only the root is
        /// left, or when the pop throws; the popped page is disposed if it implements IDisposable.
        /// </summary>
        public static async Task<Microsoft.Maui.Controls.Page> PopAsync(bool animated = true)
        {
            if (_ispopping == false)
            {
                Microsoft.Maui.Controls.Page page = null;
                _ispopping = true;
                // Requiring more than one page means the root page can never be popped; a null
                // stack makes the lifted comparison false, so nothing is popped.
                if (Navigation.Navigation?.NavigationStack?.Count > 1)
                {
                    try
                    {
                        page = await Navigation.PopAsync(animated);
                        if(page is IDisposable d)
                            d.Dispose();
                    }
                    catch (Exception)
                    {
                        // catch when two pops happen at the same time
                    }
                }
                // Every exception inside the pop is caught above, so this reset is always reached
                // and the flag cannot stay set.
                _ispopping = false;
                return page;
            }

            return null;
        }

        /// <summary>
        /// False when LinkManager resolves no screen or when the push is refused by the PushAsync
        /// guard.
        /// </summary>
        public static async Task<bool> NavigateToCommunityEvent(Event community, Event obj)
        {
            var page = await LinkManager.Instance.GetCommunityEventScreen(community, obj);
            return page != null && await PushAsync(page);
        }

        /// <summary>
        /// A local push is navigated to immediately only once the main screen MyEvneZaScreen is
        /// on the stack. Before that it waits in PendingPushInfo.
        /// </summary>
        public static async void AddLocalPush(PushMessageInfo push)
        {
            // Checks for the exact MyEvneZaScreen type, while IsActiveUser also accepts
            // subclasses. Because the method is async void, exceptions from NavigateToPush are not
            // returned to the caller.
            if (Navigation.Navigation.NavigationStack.Any(p => p.GetType() == typeof(MyEvneZaScreen)))
            {
                await NavigateToPush(push, null, false);
            }
            else
            {
                PendingPushInfo = push;
            }
        }

        /// <summary>
        /// Opens the screens that match a push on top of the current stack, optionally adds an
        /// EventHome underneath them, and with cleanStack removes the pages that were showing
        /// before. A loading popup covers the whole operation. Returns false when the event cannot
        /// be loaded, when the target item no longer exists, or when anything throws.
        /// </summary>
        public static async Task<bool> NavigateToPush(PushMessageInfo push, Event _event = null, bool replaceCurrent = false, bool pushEvent = true, bool forceFetch = false)
        {
            LoadingPopup l = new LoadingPopup();
            // The loading popup is shown first; every exit path dismisses it, either through the
            // explicit TryPopAllPopups calls or through the finally block further down.
            await MopupService.Instance.PushAsync(l, false);
            if(forceFetch)
                await FetchUpdates(push);
            // Clearing the parked push up front means a push that was waiting for the main screen
            // is not handled twice.
            App.PendingPushInfo = null;
            EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
            
            if (_event == null)
            {
                // Looks the event up in the loaded model; there is no break, so if several entries
                // share the id the last one is used.
                foreach (var t in RootModel.Root.Events)
                {
                    if (t.id == push.event_id)
                    {
                        _event = t;
                    }
                }
                if (_event == null)
                {
                    // Falls back to the server; on failure the popup is dismissed and false is
                    // returned before the stack is touched.
                    try
                    {
                        _event = await evnezaService.GetUserEventAsync(push.event_id);
                    }
                    catch (Exception e)
                    {
                        ErrorTracker.LogException(e, "NavigateToPush::getUserEventAsync");
                        await TryPopAllPopups();
                        return false;
                    }
                }
            }
            
            bool cleanStack = false;
            var stack = Navigation.Navigation.NavigationStack;
            // Index of the page that was on top before any navigation. Pages are only pushed or
            // inserted above this index, so the indices from 0 to currentOffset still point at the
            // old pages when the cleanup loop runs.
            int currentOffset = stack.Count - 1;
            try
            {
                if (push.message_type == PushMessageInfo.EVENT_MESSAGE)
                {
                    if (push.data.ContainsKey("target"))
                    {
                        // The target string decides the screen through OpenTargetScreen, and
                        // whether a screen was opened becomes the cleanStack decision.
                        cleanStack = await OpenTargetScreen(_event, push.data["target"].ToString());
                        await TryPopAllPopups();
                    }
                    else if (push.data.ContainsKey("newsId"))
                    {
                        int selectedId = int.Parse(push.data["newsId"].ToString());
                        // News is loaded first with false and, when the id is not found, loaded
                        // again with true; the item is looked for after each load.
                        _event.News = await evnezaService.GetEventNewsAsync(push.event_id, false);
                        News selectedNew = _event.News.FirstOrDefault(x => x.Id == selectedId);
                        if (selectedNew == null)
                        {
                            _event.News = await evnezaService.GetEventNewsAsync(push.event_id, true);
                            selectedNew = _event.News.FirstOrDefault(x => x.Id == selectedId);
                        }

                        await TryPopAllPopups();
                        // A deleted news item shows a localized message and marks its push read,
                        // so it does not stay unread; the stack is left as it is.
                        if (selectedNew == null)
                        {
                            ShowMessage(MessageUtil.getValue("news.deleted"));
                            MarkNewsRead(push.event_id, selectedId);
                            return false;
                        }

                        await Navigation.PushAsync(new NewsDetailScreen(selectedNew, _event), true);
                        cleanStack = true;
                    }
                    else if (push.data.ContainsKey("_newsId"))
                    {
                        // A push with "_newsId" only marks the matching push read; no screen is
                        // opened and the stack is not cleaned.
                        int selectedId = int.Parse(push.data["_newsId"].ToString());
                        MarkRead(push.event_id, PushMessageInfo.EVENT_MESSAGE, "_newsId", selectedId);
                    }
                    else
                    {
                        // no target, nop for now, just refresh
                        await TryPopAllPopups();
                    }
                }
                else if (push.message_type == PushMessageInfo.TASK_UPDATE)
                {
                    // A task update always opens the schedule target and marks the push read; when
                    // that target opens, the old stack is cleaned.
                    cleanStack = await OpenTargetScreen(_event, "program");
                    MarkRead(push.event_id, PushMessageInfo.TASK_UPDATE);
                    await TryPopAllPopups();
                }
                else if (push.message_type == PushMessageInfo.NEW_CHAT_MESSAGE)
                {
                    // A chat that is not yet known is fetched from the server, using the partner
                    // id from the push data, and added to the event's chats.
                    int chatId = int.Parse(push.data["chatId"].ToString());
                    if (_event.Chats == null || !_event.Chats.Any(x => x.id == chatId))
                    {
                        // refresh chats
                        var c = await evnezaService.getChatObject(_event.id, int.Parse(push.data["partnerId"].ToString()));
                        _event.Chats.Add(c);
                    }
                    await TryPopAllPopups();
                    Chat selectedChat = _event.Chats.FirstOrDefault(x => x.id == chatId);
                    if (selectedChat != null)
                    {
                        // The chat detail is pushed and the chat list is inserted beneath it, so
                        // pressing back leads to the list. cleanStack is set even when the chat is
                        // not found.
                        ChatDetail d = new ChatDetail(selectedChat, _event);
                        await Navigation.PushAsync(d, true);
                        await InsertBeforeLast(new ChatListScreen(_event));
                    }

                    cleanStack = true;
                }
                else if (push.message_type == PushMessageInfo.MEETING_CONFIRM_OR_REJECT || push.message_type == PushMessageInfo.MEETING_INVITE)
                {
                    // Newtonsoft.Json stores JSON integers as boxed long values in an object
                    // dictionary, which is why the value is unboxed as long.
                    long meetingId = (long)push.data["meetingId"];
                    // The meetings are reloaded only when the list is missing or does not contain
                    // the id, and reloaded again with true when the meeting is still not found.
                    if(_event.Meetings == null || !_event.Meetings.Any(x => x.id == meetingId))
                        _event.Meetings = await evnezaService.GetMeetingsAsync(_event.id, false);
                    Meeting meeting = _event.Meetings.FirstOrDefault(x => x.id == meetingId);
                    
                    if (meeting == null)
                    {
                        _event.Meetings = await evnezaService.GetMeetingsAsync(_event.id, true);
                        meeting = _event.Meetings.FirstOrDefault(x => x.id == meetingId);
                    }
                    
                    await TryPopAllPopups();
                    if (meeting != null)
                    {
                        await Navigation.PushAsync(new MeetingDetailScreen(_event, meeting), true);
                        await InsertBeforeLast(new MeetingsScreen(_event, meeting.start.Date, true));
                        cleanStack = true;
                    }
                    else
                    {
                        // A missing meeting shows a message and returns false; unlike news and
                        // questions, its push is not marked read here.
                        ShowMessage(MessageUtil.getValue("message.meeting.deleted"));
                        return false;
                    }
                }
                else if (push.message_type == PushMessageInfo.NEW_ANSWER)
                {
                    // Questions are always reloaded, first with false and then with true when the
                    // answered question is missing; a question that is still missing shows a
                    // message and marks its push read.
                    var r = await evnezaService.GetEventQuestionAsync(_event.id, false);
                    _event.Questions = r.Response;
                    int questionId = int.Parse(push.data["questionId"].ToString());
                    AskedQuestion question = _event.Questions.FirstOrDefault(x => x.id == questionId);
                    if (question == null)
                    {
                        r = await evnezaService.GetEventQuestionAsync(_event.id, true);
                        _event.Questions = r.Response;
                        question = _event.Questions.FirstOrDefault(x => x.id == questionId);
                    }

                    await TryPopAllPopups();
                    if (question == null)
                    {
                        ShowMessage(MessageUtil.getValue("quest.deleted"));
                        MarkQuestionRead(push.event_id, questionId);
                        return false;
                    }

                    var anwserScreen = new QuestionAnswerScreen(question, _event);
                    await Navigation.PushAsync(anwserScreen, true);
                    // The answer screen is pushed and the question list is inserted underneath it,
                    // so pressing back goes to the list.
                    await InsertBeforeLast(new EventQuestionScreen(_event));
                    cleanStack = true;
                }

                // For message types not matched above, no screen is opened and cleanStack stays
                // false, so only this EventHome step (default on) changes the stack.
                if (pushEvent)
                {
                    EventHome e = new EventHome(_event);
                    // If screens were pushed above the old top, the EventHome goes just under them
                    // at currentOffset + 1; otherwise it is pushed on top as a normal page.
                    if (stack.Count > currentOffset + 1)
                    {
                        // when adding a page under another paths, we need to perform a manual afterpush (since it's not recognized by the navigator);
                        Navigation.Navigation.InsertPageBefore(e, stack[currentOffset + 1]);
                        await e.AfterPush();
                    }
                    else
                    {
                        await PushAsync(e, true);
                    }
                }

                if (cleanStack)
                {
                    // Runs from the old top down to index 1, keeping the root at index 0 and the
                    // newly added pages above. Going downward means removing a page never shifts
                    // the indices still to visit. Example: from [Start, Main, X], with [EventHome,
                    // QuestionList, Answer] added above, X and then Main are removed, leaving
                    // [Start, EventHome, QuestionList, Answer].
                    for (int index = currentOffset; index > 0; index--)
                    {
                        if (index >= 0 && index < stack.Count)
                        {
                            try
                            {
                                var p = stack[index];
                                Navigation.Navigation.RemovePage(p);
                                
                                // Detaches each removed page from its view model and disposes it
                                // if it implements IDisposable, so the old screens release what
                                // they hold.
                                p.BindingContext = null;

                                if (p is IDisposable d)
                                    d.Dispose();

                            }
                            catch (ArgumentOutOfRangeException aoorex)
                            {
                                ErrorTracker.LogException(aoorex, "NavigateToPush::cleanStack");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the navigation steps, for example int.Parse on bad push data,
                // ends the call with false after logging.
                ErrorTracker.LogException(e, "NavigateToPush::");
                return false;
            }
            finally
            {
                await TryPopAllPopups();
            }

            return true;
        }

        /// <summary>
        /// Closes every popup without animation; the two exceptions are swallowed so a failed close
        /// never breaks the push flow that calls this.
        /// </summary>
        private static async Task TryPopAllPopups()
        {
            try
            {
               await MopupService.Instance.PopAllAsync(false);
            }
            catch (IndexOutOfRangeException)
            {
                // happens when a regular modal is open (eg action sheet)when a push comes in	
            }
            catch (InvalidOperationException) {
                
            }
            
        }

        /// <summary>
        /// Tries LinkManager's internal screen mapping first and then falls back to the
        /// "/notification/{id}" and "/events/{id}" paths; returns true only when something was
        /// opened.
        /// </summary>
        public static async Task<bool> OpenUri(Uri uri)
        {
            var page = await LinkManager.Instance.GetInternalScreen(uri.ToString());
            if (page != null)
            {
                await PushAsync(page, true);
                var eventHome = await LinkManager.Instance.GetEventHome(uri.ToString());
                if (eventHome != null)
                {
                    // The EventHome is not pushed through the navigator, so its AfterPush is
                    // called by hand before it is inserted under the page that was just pushed.
                    await eventHome.AfterPush();
                    Navigation.Navigation.InsertPageBefore(eventHome, page);
                }
                return true;
            }
            string path = uri.AbsolutePath;
            string notfpath = "/notification/";
            string eventpath = "/events/";
            Logger?.Log("Open path" + path);
            
            if (path.StartsWith(notfpath, StringComparison.Ordinal))
            {
                int id = 0;
                // The id is everything after the prefix, so "/notification/42" gives 42, while
                // "/notification/42/x" fails TryParse and opens nothing.
                if (int.TryParse(path.Substring(notfpath.Length), out id))
                {
                    
                    var notification =
                        RootModel.Root.Notifications.FirstOrDefault(n => n.Id == id);
                    if (notification != null)
                    {
                        // The notification must already be in the model; fresh updates are then
                        // fetched and the notification is looked up again in them, so the latest
                        // content is navigated to.
                        var u = await UpdateDatabaseServices.Instance.Updates(false);
                        notification = u.Notifications.FirstOrDefault(n => n.Id == id);
                        await RootModel.Root.ProcessUpdates(u);

                        await NavigateToPush(notification.Content);
                        return true;
                    }
                    else
                    {
                        Logger?.Log("missing notification???" + id);
                    }
                }
            }else if (path.StartsWith(eventpath, StringComparison.Ordinal))
            {
                int id = 0;
                // As with notifications, "/events/7" opens event 7 while "/events/7/extra" fails
                // TryParse and falls through to false.
                if (int.TryParse(path.Substring(eventpath.Length), out id))
                {
                    var userEvent = await AppSessionUtil.getEvnezaService().GetUserEventAsync(id);
                    await PushAsync(new EventHome(userEvent));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the screen named by trg and, when requested, adds an EventHome under it and
        /// removes the pages above the nearest EventHome. Returns whether a target screen was
        /// opened.
        /// </summary>
        public static async Task<bool> OpenTargetScreen(Event _event, string trg, bool cleanStack = false, bool pushEvent = false)
        {
            var stack = Navigation.Navigation.NavigationStack;
            int currentOffset = stack.Count - 1;
            int clearUpTo = currentOffset;
            if (cleanStack)
            {
                // Scans down from the top for the closest EventHome; when none is found clearUpTo
                // ends at 0, so only the root survives the cleanup.
                while (clearUpTo > 0)
                {
                    if (stack[clearUpTo] is EventHome)
                    {
                        break;
                    }
                    clearUpTo--;
                }
            }

            bool res = await _OpenTargetScreen(_event, trg);
            if (pushEvent && _event != null)
            {
                EventHome e = new EventHome(_event);
                // When a target screen was opened, the EventHome is inserted under it, with a
                // manual AfterPush because insertion raises no Pushed event; otherwise the
                // EventHome is pushed as the visible page.
                if (res)
                {
                    Navigation.Navigation.InsertPageBefore(e, stack.Last());
                    await e.AfterPush();
                }
                else
                {
                    await PushAsync(e, true);
                }
            }

            if (cleanStack)
            {
                // Removes the old pages above clearUpTo, from the top downward. Example: [Start,
                // EventHome, A, B] with target T becomes [Start, EventHome, T] after B and A are
                // removed.
                for (int index = currentOffset; index > clearUpTo; index--)
                {
                    var p = stack[index];
                    Navigation.Navigation.RemovePage(p);
                    p.BindingContext = null;
                    if (p is IDisposable d)
                        d.Dispose();
                }
            }

            return res;
        }

        /// <summary>
        /// The segment before the first '/' selects the screen; an unknown target pushes nothing
        /// and returns false.
        /// </summary>
        private static async Task<bool> _OpenTargetScreen(Event _event, string trg)
        {
            string[] parts = trg.Split('/');
            string target = parts[0];
            Microsoft.Maui.Controls.ContentPage page = null;
            if (target == "enrich_profile")
            {
                page = new EnrichmentScreen(_event, EnrichmentCategory.PROFILE, true);
            }
            else if (target == "vote")
            {
                page = new EnrichmentScreen(_event, EnrichmentCategory.VOTE, true);
            }
            else if (target == "questionaire")
            {
                page = new EnrichmentScreen(_event, EnrichmentCategory.QUESTIONAIRE, true);
            }
            else if (target == "custom_enrich")
            {
                page = new EnrichmentScreen(_event, EnrichmentCategory.CUSTOM, true);
            }
            else if (target == "program")
            {
                page = new ScheduleScreen(_event);
            }
            else if (target == "participants")
            {
                page = new ParticipantsScreen(_event);
            }
            else if (target == "questions")
            {
                page = new EventQuestionScreen(_event);
            }
            else if (target == "news")
            {
                page = new EventNews(_event);
            }
            else if (target == "events" && parts.Length == 1)
            {
                page = new EventListScreen(_event);
            }

            bool res = false;
            // "events/12" navigates to sub-event 12 if it exists and counts as handled even when
            // it does not; a non-numeric id makes int.Parse throw to the caller.
            if (parts.Length > 1 && target == "events")
            {
                int targetId = int.Parse(parts[1]);
                Event subevent = _event.Subevents.FirstOrDefault(arg => arg.id == targetId);
                if (subevent != null)
                {
                    await NavigateToCommunityEvent(_event, subevent);
                }
                res = true;
            }

            if (page != null)
            {
                await PushAsync(page, true);
                res = true;
            }

            // Every call, whether or not a screen was opened, marks the pushes matching this
            // target as read, using the full trg string as the detail.
            await MarkRead(_event.id, 6, "target", trg);
            return res;
        }

        private static void ShowMessage(string message)
        {
            // The alert task is not awaited, so the caller continues while the dialog is still
            // showing.
            Navigation.CurrentPage.DisplayAlert(MessageUtil.getValue("label.error"), message, "Ok");
        }

        /// <summary>
        /// Filled by HandleUri during startup and consumed by TryQueuedUriLoad.
        /// </summary>
        public static Uri QueuedUri { get; set; }

        /// <summary>
        /// Opens the queued URI without queuing it again and then forgets it; always returns true,
        /// whatever the open result.
        /// </summary>
        public static async Task<bool> TryQueuedUriLoad()
        {
            if (QueuedUri != null)
            {
                await HandleUri(QueuedUri, false);
                QueuedUri = null;
            }
            return true;
        }

        /// <summary>
        /// With onStart true the URI is only stored and false is returned. Otherwise it is opened
        /// at once, and any exception is logged and turned into false.
        /// </summary>
        public static async Task<bool> HandleUri(Uri uri, bool onStart = true)
        {
            if (onStart)
            {
                QueuedUri = uri;
                Logger?.Log("URI queued for later: " +uri);
                // do nothing here, but queue the url to open later when all models are loaded.
            }
            else
            {
                Logger?.Log("Open URI " + uri?.ToString());
                try
                {
                    return await OpenUri(uri);
                }
                catch (Exception e)
                {
                    Logger?.Log(e);
                    ErrorTracker.LogException(e, "App::HandleUri");
                }
            }

            return false;
        }

        /// <summary>
        /// Pushes received and not yet read, oldest first; MarkRead and ClearPush remove from it,
        /// and LastPush() returns its last entry.
        /// </summary>
        public static List<PushMessageInfo> pushes = new List<PushMessageInfo>();

        /// <summary>
        /// Every accepted push is added here and this class never removes any, so HandlePush can
        /// recognise a push that is delivered again even after it was read.
        /// </summary>
        public static List<PushMessageInfo> handledPushes = new List<PushMessageInfo>();

        /// <summary>
        /// Created with one slot, so at most one HandlePush body runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim handlePushLock = new SemaphoreSlim(1, 1);
        
        private static Dictionary<int, List<PushMessageInfo>> pendingPushes { get; set; }

        /// <summary>
        /// Empties an event's pending list only if the event already has one; the same pushes stay
        /// in the shared pushes list.
        /// </summary>
        public static void ClearPushesForEvent(int eventId)
        {
            List<PushMessageInfo> pushesForEvent = null;
            pendingPushes.TryGetValue(eventId, out pushesForEvent);
            if (pushesForEvent != null)
            {
                pendingPushes[eventId] = new List<PushMessageInfo>();
            }
        }

        /// <summary>
        /// Most recent pending push for the event, or null when the event has no list or an empty
        /// one.
        /// </summary>
        public static PushMessageInfo LastPush(int eventId)
        {
            List<PushMessageInfo> pushesForEvent = null;
            pendingPushes.TryGetValue(eventId, out pushesForEvent);
            if (pushesForEvent != null && pushesForEvent.Count > 0)
            {
                return pushesForEvent[pushesForEvent.Count - 1];
            }

            return null;
        }

        public static PushMessageInfo LastPush()
        {
            if (pushes.Count > 0)
            {
                return pushes[pushes.Count - 1];
            }

            return null;
        }

        /// <summary>
        /// These helpers turn a detail id into the string form used by Matches; MarkMeetingRead
        /// passes no detail, so it clears invite and confirm pushes for the whole event.
        /// </summary>
        public static void MarkChatRead(int event_id, int detail_id)
        {
            MarkRead(event_id, PushMessageInfo.NEW_CHAT_MESSAGE, "chatId", detail_id);
        }

        public static void MarkQuestionRead(int event_id, int detail_id)
        {
            MarkRead(event_id, PushMessageInfo.NEW_ANSWER, "questionId", detail_id);
        }

        public static void MarkMeetingRead(int event_id)
        {
            MarkRead(event_id, PushMessageInfo.MEETING_INVITE);
            MarkRead(event_id, PushMessageInfo.MEETING_CONFIRM_OR_REJECT);
        }

        public static void MarkNewsRead(int event_id, int detail_id)
        {
            MarkRead(event_id, PushMessageInfo.EVENT_MESSAGE, "newsId", detail_id);
        }

        /// <summary>
        /// Positive ids become their decimal text, so 15 becomes "15"; zero or negative ids become
        /// an empty detail string.
        /// </summary>
        public static async Task MarkRead(int event_id, int message_type, string detail_field, int detail_id)
        {
            string det = "";
            if(detail_id > 0)
                det = detail_id +"";
            await MarkRead(event_id, message_type, detail_field, det);
        }
        
        /// <summary>
        /// Removes the first matching push from the local lists, then marks every matching unread
        /// notification read on the server and, if any changed, refreshes the model. All failures
        /// are logged or ignored, so callers never see an exception.
        /// </summary>
        public static async Task MarkRead(int event_id, int message_type, string detail_field = null, string detail_id = null)
        {
            try
            {
                PushMessageInfo matchedInfo = null;
                foreach (var p in pushes.ToList()) // make copy of list to prevent the iterator from breaking
                {
                    if (p.Matches(event_id, message_type, detail_field, detail_id))
                    {
                        matchedInfo = p;
                        break;
                    }
                }

                if (matchedInfo != null)
                {
                    // Only the first match is removed; any further pushes that also match stay in
                    // the lists.
                    pushes.Remove(matchedInfo);
                    if (pendingPushes.ContainsKey(matchedInfo.event_id))
                    {
                        pendingPushes[matchedInfo.event_id].Remove(matchedInfo);
                    }
                }

                if (RootModel.Root.CurrentUser != null)
                {
                    EvnezaService evnezaService = AppSessionUtil.getEvnezaService();
                    bool stateChanged = false;
                    foreach (var notification in RootModel.Root.Notifications)
                    {
                        if (notification.Content.Matches(event_id, message_type, detail_field, detail_id))
                        {
                            // A Read value that is null or DateTime.MinValue counts as unread; any
                            // other timestamp is skipped.
                            if (notification.Read != null && notification.Read != DateTime.MinValue)
                            {
                                continue;// already marked as read
                            }
                            try
                            {
                                await evnezaService.markNotificationAsRead(notification.Id);
                                stateChanged = true;
                            }
                            catch (Exception)
                            {
                                // fail silently to update on server, we will try this again later in our queue
                            }
                        }
                    }
                    //trigget refresh updates if we found and updated
                    if (stateChanged)
                    {
                        try
                        {
                            // ConfigureAwait(false) may resume on a worker thread, so the model
                            // update is posted back to the main thread; it is not awaited and this
                            // method does not wait for it.
                            var up = await UpdateDatabaseServices.Instance.Updates(false).ConfigureAwait(false);
                            Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(
                                async () =>
                                {
                                    RootModel.Root.ProcessUpdates(up);
                                });
                        }
                        catch (Exception)
                        {
                            
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var data = new Dictionary<string, string>() {{"where", "App.MarkRead"}};
                ErrorTracker.LogException(e, true, data);
                
            }
        }

        /// <summary>
        /// Removes the push from its event list and from pushes but not from handledPushes, so a
        /// repeat delivery is still seen as a duplicate.
        /// </summary>
        public static void ClearPush(PushMessageInfo info)
        {
            if (info == null)
            {
                return;
            }

            if (pendingPushes.ContainsKey(info.event_id))
            {
                pendingPushes[info.event_id].Remove(info);
            }

            pushes.Remove(info);
        }
        
        /// <summary>
        /// Newtonsoft.Json stores JSON integers as boxed long, so the value is unboxed as long
        /// before the int cast; a missing key leaves res null, and the unboxing then throws
        /// NullReferenceException.
        /// </summary>
        public static int TryGetIntValue(Dictionary<string, object> d, string key)
        {
            object res = null;
            d.TryGetValue(key, out res);
            return (int)(long)res;
        }

        /// <summary>
        /// Ignores null pushes and those with no positive event id; an accepted push replaces the
        /// whole list stored under key 0 and is not added to pushes.
        /// </summary>
        public static void AddPush(PushMessageInfo pushMessageInfo)
        {
            if (pushMessageInfo == null || pushMessageInfo.event_id <= 0)
            {
                return;
            }

            pendingPushes[0] = new List<PushMessageInfo>() { pushMessageInfo };
        }

        /// <summary>
        /// Parses the push payload, skips empty, zero-type and duplicate pushes, records new ones
        /// in the push lists, refreshes the related data, and then navigates now or parks the push
        /// in PendingPushInfo. Runs on the thread pool under handlePushLock and always returns
        /// true, logging errors instead of throwing.
        /// </summary>
        public static async Task<bool> HandlePush(string message, string jsonData, bool onStart, bool activated = false)
        {
            return await Task.Run(async () =>
            {
                try
                {
                    try
                    {
                        Logger?.Log("Push received: " + message + ", onStart:" + onStart + ", data: " + jsonData);
                        // The wait is inside the try whose finally releases the lock, so the early
                        // returns below also free it for the next push.
                        await handlePushLock.WaitAsync();
                        if (string.IsNullOrWhiteSpace(jsonData))
                        {
                            return true;
                        }

                        // The payload is read as a plain string-to-object dictionary;
                        // PushMessageInfo reads its event id, message type and modal flag from
                        // this data.
                        Dictionary<string, object> d = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonData);
                        Logger?.Log(d);
                        PushMessageInfo pushInfo = new PushMessageInfo()
                        {
                            LocalMessage = message,
                            data = d
                        };
                        
                        int eventId = pushInfo.event_id;
                        if (pushInfo.message_type == 0) // ignore push messages to clear busyness
                        {
                            Logger?.Log("doei");
                            return true; 
                        }

                        // A silent update opens a fresh EvneZaDatabase instance and empties
                        // it. It does not go through the cached static database, and it returns
                        // before any duplicate check or navigation.
                        if (pushInfo.message_type == PushMessageInfo.SILENT_UPDATE)
                        {
                            // Initialized and emptied on its own, so the cached database field
                            // stays untouched; the push is not recorded anywhere.
                            EvneZaDatabase db = new EvneZaDatabase();
                            await db.InitializeAsync();
                            await db.EmptyDatabaseAsync();
                            return true;
                        }

                        bool handled = false; // guard for double handled pushes
                        
                        Logger?.Log("Push received for event: "+eventId);
                        UpdateDatabaseServices updateService = UpdateDatabaseServices.Instance;
                        // Pushes without a positive event id skip duplicate tracking, so handled
                        // stays false and they still go through the refresh step below.
                        if (eventId > 0)
                        {
                            Logger?.Log("got event related data");
                            
                            List<PushMessageInfo> pushesForEvent = null;
                            pendingPushes.TryGetValue(eventId, out pushesForEvent);
                            if (pushesForEvent == null)
                            {
                                pendingPushes[eventId] = new List<PushMessageInfo>();
                            }

                            // A push counts as handled when it matches any push seen before, for
                            // example the same push delivered both while running and again when it
                            // is tapped.
                            foreach (PushMessageInfo m in handledPushes.ToList()) // copy to make the iteration crash proof
                            {
                                if (m.Matches(pushInfo))
                                {
                                    handled = true; // already received!
                                }
                            }
                            
                            if(!handled)
                            {
                                handledPushes.Add(pushInfo); // store for later comparison
                                pendingPushes[eventId].Add(pushInfo);
                                pushes.Add(pushInfo);

                                EvnezaService service = AppSessionUtil.getEvnezaService();
                                if (service.CurrentUser == null)
                                {
                                    await GetUserFromDatabase(); // load save user when not present
                                }

                                Logger?.Log("Current user " + service.CurrentUser);
                                // The event id is added to the session's event list only when that
                                // list exists and does not contain it yet.
                                if (service.SessionUserEvents != null && !service.SessionUserEvents.Contains(eventId))
                                {
                                    service.SessionUserEvents.Add(eventId);
                                }

                                // Activated pushes skip this refresh here because NavigateToPush
                                // is later called with forceFetch set to activated, which performs
                                // the same FetchUpdates.
                                if (!activated)
                                {
                                    await FetchUpdates(pushInfo);
                                }
                            }
                        }

                        // The user counts as active only while a MyEvneZaScreen is on the
                        // navigation stack. Before that, an activated, non-modal push is parked in
                        // PendingPushInfo rather than navigated to.
                        if (IsActiveUser())
                        {
                            if (!handled)
                            {
                                // Fetched on the worker thread; applying the updates and raising
                                // PushReceived are posted to the main thread.
                                var u = await updateService.Updates(false);
                                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
                                {
                                    // Update 
                                    await RootModel.Root.ProcessUpdates(u); // this will trigger the push navigation via event 
                                    if (PushReceived != null)
                                    {
                                        PushReceived(pushInfo); // trigger the push flow if needed
                                    }
                                });
                            }

                            // An activated, non-modal push is removed from the unread lists right
                            // away and opened on the main thread; the navigation runs after this
                            // call has released the lock.
                            if (activated == true && pushInfo.modal == false)
                            {
                                ClearPush(pushInfo);
                                    
                                Microsoft.Maui.Controls.Device.BeginInvokeOnMainThread(async () =>
                                {
                                    // trigger navigation to open the push
                                    await NavigateToPush(pushInfo, null, false, true, activated);
                                });
                            }
                        }
                        else
                        {
                            if (activated && pushInfo.modal == false)
                            {
                                // Only the latest parked push is kept; a later activated push
                                // overwrites the earlier one.
                                PendingPushInfo = pushInfo;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger?.Log(e);
                        ErrorTracker.LogException(e, "App::HandlePush");
                    }
                }
                finally
                {
                    handlePushLock.Release();
                }
                return true;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Refreshes only the model that the push type affects; other message types, including
        /// event messages, fetch nothing here.
        /// </summary>
        private static async Task FetchUpdates(PushMessageInfo pushInfo)
        {
            UpdateDatabaseServices updateService = UpdateDatabaseServices.Instance;
            if (pushInfo.message_type == PushMessageInfo.EVENT_ADDED)
            {
                await updateService.UpdateEventModel(true); // on important push
            }
            else if (pushInfo.message_type == PushMessageInfo.NEW_CHAT_MESSAGE)
            {
                await updateService.UpdateChatModel(true); // on important push
            }
            else if (pushInfo.message_type == PushMessageInfo.NEW_ANSWER)
            {
                await updateService.UpdateEventQuestionModel(true);
            }
            else if (pushInfo.message_type == PushMessageInfo.TASK_UPDATE)
            {
                await updateService.UpdateEventScheduleModel(true);
            }
            else if (pushInfo.message_type == PushMessageInfo.MEETING_CONFIRM_OR_REJECT  || pushInfo.message_type == PushMessageInfo.MEETING_INVITE)
            {
                await updateService.UpdateEventMeetingModel(true);
            }
        }

        /// <summary>
        /// Raised on the main thread by HandlePush after a new push's updates have been applied,
        /// and only while IsActiveUser is true.
        /// </summary>
        public static event PushReceivedEventHandler PushReceived;

        /// <summary>
        /// Without a current user nothing is registered and true is returned; otherwise the
        /// service's registration result is returned.
        /// </summary>
        public static async Task<bool> RegisterPushToken()
        {
            EvnezaService nas = AppSessionUtil.getEvnezaService();
            if (nas.CurrentUser == null)
            {
                return true;
            }
            return await nas.RegisterDeviceToken();
         }

        /// <summary>
        /// Creates and initializes the shared database on first use and returns the cached instance
        /// afterwards.
        /// </summary>
        private async static Task<EvneZaDatabase> GetDatabase()
        {
            if (database == null)
            {
                database = new EvneZaDatabase();
                await database.InitializeAsync();
            }
            return database;
        }

        protected override void OnStart()
        {
            base.OnStart();

            // Push notifications are switched on in preferences at every start, replacing any
            // earlier stored value.
            Microsoft.Maui.Storage.Preferences.Default.Set(Configuration.PushNotificationsEnabledSetting, true);
            RestQueueService.Instance.OnAppResume();
            // OnStart resumes the REST queue and the tick service but does not start the
            // background database updater; only OnResume does that.
            TickService.Instance.Start();
        }

        /// <summary>
        /// Stops the REST queue, the background database updater and the tick service while the app
        /// is in the background; OnResume starts them again.
        /// </summary>
        protected override void OnSleep()
        {
            // do stuff on sleep
            RestQueueService.Instance.OnAppSleep();
            
            base.OnSleep();
             StopDatabaseUpdates();
             TickService.Instance.Pause();
             
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Starts a new updater when the user is logged in, matching the Stop call made in
            // OnSleep.
            StartDatabaseUpdates();
            RestQueueService.Instance.OnAppResume();
            TickService.Instance.Start();
        }

        /// <summary>
        /// Holds one push that arrived before the main screen was on the stack; NavigateToPush sets
        /// it back to null when it runs.
        /// </summary>
        public static PushMessageInfo PendingPushInfo = null;
    }
}
