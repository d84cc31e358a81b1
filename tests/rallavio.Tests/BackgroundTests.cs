/*
 * Runs the app through a device session and drives what happens off screen: push messages,
 * notification taps, alarms, deep links, sleep and resume, going offline, the keyboard and error
 * tracking. The app is driven by text commands, while the backend is checked or changed over HTTP
 * with clients from Api, often while the app sleeps so that resume or the sync has something to
 * pick up. Eventually polls for results that arrive late, and Printed isolates what one command
 * printed. ServerDown and ServerUp reach the harness's private server process and its Run method
 * by reflection to take the backend away and bring a fresh one back. BackgroundRulesTests calls
 * the app's model and error-tracker classes in process.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

// What runs without a screen, delivered as Android would: pushes, notification taps, alarms, links,
// sleep and resume, airplane mode, the keyboard.
public class BackgroundTests
{
    /// <summary>
    /// Base of the Open Summit deep links, with event 101 in the path.
    /// </summary>
    const string Summit = "https://app.sample-host.example/events/101/";

    static DeviceSession LogIn(string email = "bob@example.org", string password = "bob12345") => DeviceSession.LogIn(email, password);

    static DeviceSession OpenSummit(DeviceSession d) => d.OpenSummit();

    static HttpClient Api(DeviceSession d, string email, string password) => d.Api(email, password);

    /// <summary>
    /// Throws on any non-success status, so a rejected post fails the test where it happens.
    /// </summary>
    static void Post(HttpClient http, string path, object body) => http.PostAsJsonAsync(path, body).Result.EnsureSuccessStatusCode();

    static JsonArray Get(HttpClient http, string path) => JsonNode.Parse(http.GetStringAsync(path).Result).AsArray();

    /// <summary>
    /// Builds a chat push for event 101 with Alice as title; the doubled braces are literal braces
    /// in the interpolated string, and body must not contain quotes.
    /// </summary>
    static string Chat(string body) => $"{{\"message_type\":1,\"event_id\":101,\"chatId\":1301,\"partnerId\":1,\"title\":\"Alice\",\"body\":\"{body}\"}}";

    // What the device printed (outside its screens) while the command ran.
    static string Printed(DeviceSession d, string command)
    {
        var from = d.Output.Length;
        d.Send(command);
        // Slices from the output length taken before the command, so only text printed during it
        // is returned.
        return d.Output[from..];
    }

    static void Eventually(Func<bool> done, string what, int timeoutMs = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            // Fails with "no " plus the description once the timeout passes; with the 30000
            // default and 200 ms pauses that is about 150 checks.
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, "no " + what);
            Thread.Sleep(200);
        }
    }

    // Fills in the feedback form and sends it while the phone is offline.
    static void SendFeedbackOffline(DeviceSession d)
    {
        d.Send("tap Help us improve");
        d.Send("type 4 Faster sync");
        d.Send("tap Next");
        d.Send("type 4 bob@example.org");
        d.Send("offline");
        d.Send("tap Send");
        d.WaitFor("(ThankYouPage)");
    }

    static void Home(DeviceSession d)
    {
        // Presses back at most six times, stopping as soon as home shows, then waits in case the
        // last back is still moving.
        for (var i = 0; i < 6 && !d.Screen.Contains("(MyEvneZaScreen)"); i++)
            d.Send("back");
        d.WaitFor("(MyEvneZaScreen)");
    }

    /// <summary>
    /// Reflection on the harness's private process field, shared by ServerDown and ServerUp and by
    /// other tests that kill the backend.
    /// </summary>
    static readonly FieldInfo server = typeof(DeviceSession).GetField("server", BindingFlags.NonPublic | BindingFlags.Instance);

    // The backend goes down, then comes back fresh (its seed again) on the same address.
    static void ServerDown(DeviceSession d) => ((Process)server.GetValue(d)).Kill(true);

    static void ServerUp(DeviceSession d)
    {
        var run = typeof(DeviceSession).GetMethod("Run", BindingFlags.NonPublic | BindingFlags.Static);
        // Starts a new server process on the same root with no extra environment and stores it
        // back in the field, so a later ServerDown kills the new process.
        server.SetValue(d, run.Invoke(null, ["Server", "--urls " + d.Root, new Dictionary<string, string>()]));
        using var http = new HttpClient();
        // Any HTTP answer, even an error status, counts as up; only a failed connection, raised as
        // an AggregateException by Wait, keeps polling.
        Eventually(() => { try { http.GetAsync(d.Root).Wait(); return true; } catch (AggregateException) { return false; } }, "server");
    }

    [Fact]
    public void On_resume_the_queue_sends_a_form_kept_offline_and_the_sync_brings_what_was_missed()
    {
        using var d = LogIn();
        using var bob = Api(d, "bob@example.org", "bob12345");
        // Reads the unread count before anything happens, e.g. "3 | NOTIFICATIONS" gives 3, so the
        // check after resume can expect 4.
        var unread = int.Parse(Regex.Match(d.WaitFor("| NOTIFICATIONS"), @"(\d+) \| NOTIFICATIONS").Groups[1].Value);
        SendFeedbackOffline(d);
        d.Send("tap Continue");
        d.Send("sleep");
        d.Send("online");
        using (var alice = Api(d, "alice@example.org", "alice123"))
            Post(alice, "events/101/chats/2/messages", new { message = "Are you coming?" });
        // The form sent offline has not reached the server before resume.
        Assert.Empty(Get(bob, "forms/803/answers"));
        d.Send("resume");
        d.WaitFor($"{unread + 1} | NOTIFICATIONS");
        // Resume must both raise the unread count by one and send the queued answer within 8
        // seconds.
        Eventually(() => Get(bob, "forms/803/answers").Count == 1, "answer sent on resume", 8000);
    }

    [Fact]
    public void The_push_token_is_registered_at_log_in_dropped_when_push_is_off_and_registered_again()
    {
        using var d = LogIn();
        void Debug(string initialized, string preference)
        {
            Home(d);
            d.Send("tap ABOUT THIS APP");
            d.Send("tap \\uf0e4");
            // The debug page shows a token of the form device-..., then whether push is
            // initialized and the stored preference.
            Assert.Matches($@"Push token\ndevice-\w+\nPush initialized\n{initialized}\nPush preference\n{preference}", d.WaitFor("(DebugInfoPage)"));
        }
        void Toggle()
        {
            Home(d);
            d.Send("tap (image)");
            d.Send("tap PRIVACY SETTINGS");
            // Each toggle flips the push option and saves, so two toggles return it to on.
            d.Send("tap I want to receive push");
            d.Send("tap Save");
            d.WaitFor("(UserProfile)");
        }
        Debug("true", "true");
        Toggle();
        Debug("false", "false");
        Toggle();
        Debug("true", "true");
        // No step of registering or dropping the token may time out.
        Assert.DoesNotContain("timed out", d.Output);
    }

    [Fact]
    public void A_push_is_posted_and_refreshes_the_open_chat_with_each_new_message()
    {
        using var d = LogIn();
        using var alice = Api(d, "alice@example.org", "alice123");
        Post(alice, "events/101/chats/2/messages", new { message = "Are you coming?" });
        // The push is posted as notification 0 with its title and body.
        Assert.Contains("[notification 0] Alice: Alice sent you a message", Printed(d, "push " + Chat("Alice sent you a message")));
        d.WaitFor("Alice sent you a message");
        d.Send("tapnotification 0");
        d.WaitFor("(ChatDetail)");
        d.WaitFor("Are you coming?");
        // A second message while the chat is open comes in with the next push and shows in the
        // chat.
        Post(alice, "events/101/chats/2/messages", new { message = "Lounge at ten?" });
        d.Send("push " + Chat("Alice sent you another message"));
        d.WaitFor("Lounge at ten?");
    }

    [Fact]
    public void A_repeated_push_is_handled_once_and_one_without_a_type_not_at_all()
    {
        using var d = LogIn();
        d.Send("push " + Chat("Alice sent a message"));
        d.WaitFor("] Alice sent a message");
        d.Send("push " + Chat("Alice sent another message"));
        d.WaitFor("] Alice sent another message");
        // The third push repeats the first body word for word and the next one has message type 0;
        // the screen after shows the second push and neither of these.
        d.Send("push " + Chat("Alice sent a message"));
        d.Send("push {\"message_type\":0,\"event_id\":101,\"body\":\"Busy\"}");
        // Gives the ignored pushes time to show up if they were handled.
        d.Send("wait 1000");
        var screen = d.Send("show");
        Assert.Contains("] Alice sent another message", screen);
        Assert.DoesNotContain("Alice sent a message", screen);
        Assert.DoesNotContain("Busy", screen);
    }

    [Fact]
    public void A_tapped_notification_opens_the_chat_news_meeting_answer_or_programme_it_names()
    {
        using var d = LogIn();
        void Tap(string push, params string[] screens)
        {
            Home(d);
            d.Send("push " + push);
            d.Send("tapnotification 0");
            // Each listed screen must appear in turn as back is pressed, ending at home, e.g. a
            // chat push opens ChatDetail, then the chat list, then the event.
            foreach (var s in screens)
            {
                d.WaitFor($"({s})");
                d.Send("back");
            }
            d.WaitFor("(MyEvneZaScreen)");
        }
        Tap(Chat("Alice sent a message"), "ChatDetail", "ChatListScreen", "EventHome");
        Tap("{\"message_type\":2,\"event_id\":101,\"newsId\":1102,\"body\":\"Workshop seats\"}", "NewsDetailScreen", "EventHome");
        Tap("{\"message_type\":4,\"event_id\":101,\"meetingId\":952,\"body\":\"Carol confirmed\"}", "MeetingDetailScreen", "MeetingsScreen", "EventHome");
        Tap("{\"message_type\":5,\"event_id\":101,\"questionId\":501,\"body\":\"A new answer\"}", "QuestionAnswerScreen", "EventQuestionScreen", "EventHome");
        Tap("{\"message_type\":6,\"event_id\":101,\"body\":\"Programme changed\"}", "ScheduleScreen", "EventHome");
        // A push naming the news target without an item opens the news list.
        Tap("{\"message_type\":2,\"event_id\":101,\"target\":\"news\",\"body\":\"Read the news\"}", "EventNews", "EventHome");
        d.Send("push {\"message_type\":2,\"event_id\":101,\"newsId\":1999,\"body\":\"Old news\"}");
        d.Send("tapnotification 0");
        // News 1999 is unknown, so tapping its notification shows the deleted-news message instead
        // of a screen.
        d.WaitFor("This news item has been deleted.");
    }

    /// <summary>
    /// Repeats the alarm command until its printed line contains the expected counts.
    /// </summary>
    static void Alarms(DeviceSession d, string expected) => Eventually(() => Printed(d, "alarm").Contains(expected), "alarms " + expected);

    [Fact]
    public void A_confirmed_meeting_gets_a_reminder_that_opens_it_and_loses_it_when_cancelled()
    {
        using var d = OpenSummit(LogIn());
        // Opening the summit schedules one reminder for the confirmed meeting.
        Alarms(d, "[alarm] 0 due, 1 later");
        // "alarm all" fires every scheduled alarm at once, here posting the reminder as
        // notification 4326.
        var fired = Printed(d, "alarm all");
        Assert.Contains("[alarm] 1 due", fired);
        Assert.Matches(@"\[notification 4326\] Meeting reminder: Your meeting starts at .+ at Booth 12\.", fired);
        d.Send("tapnotification 4326");
        Assert.Contains("Data talk", d.WaitFor("(MeetingDetailScreen)"));
        Home(d);
        d.Send("sleep");
        d.Send("resume");
        Alarms(d, "[alarm] 0 due, 1 later");
        using (var carol = Api(d, "carol@example.org", "carol123"))
            Post(carol, "events/101/meetings", new { name = "Data talk", start = "2030-06-11T13:00:00Z", end = "2030-06-11T13:30:00Z", location_id = 902, invited = new[] { 2 }, old_meeting_id = 952 });
        d.Send("sleep");
        d.Send("resume");
        Alarms(d, "[alarm] 0 due, 0 later");
    }

    [Fact]
    public void The_sync_refreshes_the_open_question_wall_when_the_server_has_new_questions()
    {
        using var d = OpenSummit(LogIn());
        d.Send("tap event_qa.png");
        d.WaitFor("Where is lunch served?");
        using (var alice = Api(d, "alice@example.org", "alice123"))
            Post(alice, "events/101/questions", new { content = "Who brings the slides?", category_id = 401 });
        d.Send("sleep");
        d.Send("resume");
        d.WaitFor("Who brings the slides?");
    }

    [Fact]
    public void A_form_sent_offline_goes_out_once_the_server_answers_again()
    {
        using var d = LogIn();
        using var bob = Api(d, "bob@example.org", "bob12345");
        SendFeedbackOffline(d);
        d.Send("wait 1000");
        // A second after sending offline, the answer has still not reached the server.
        Assert.Empty(Get(bob, "forms/803/answers"));
        d.Send("online");
        // Going back online alone, with no resume, is enough for the queued answer to go out
        // within 25 seconds.
        Eventually(() => Get(bob, "forms/803/answers").Count == 1, "answer sent", 25000);
        Assert.Equal("Faster sync", (string)Get(bob, "forms/803/answers")[0]["answers"][0]["value"]);
    }

    [Fact]
    public void The_live_voting_socket_shows_its_state_and_reconnects_after_the_server_was_away()
    {
        using var d = OpenSummit(LogIn());
        // Waits for two live-vote buttons and taps the last one by its number.
        Eventually(() => Regex.Matches(d.Send("show"), @"\[\d+\] Live vote").Count == 2, "live vote button");
        d.Send("tap " + Regex.Matches(d.Screen, @"\[(\d+)\] Live vote").Last().Groups[1].Value);
        d.WaitFor("Keynote poll");
        d.Send("tap Keynote poll");
        d.WaitFor("How do you travel to events?");
        Assert.Contains("\\uf0c2", d.Screen);
        ServerDown(d);
        // Killing the backend must switch the icon to the broken-link one.
        Eventually(() => d.Send("show").Contains("\\uf127"), "broken link");
        ServerUp(d);
        // The socket reconnects to the fresh server within 25 seconds, and the poll question is
        // still shown.
        Eventually(() => d.Send("show").Contains("\\uf0c2"), "connection again", 25000);
        Assert.Contains("How do you travel to events?", d.Screen);
    }

    static string TempFile(string name, byte[] bytes)
    {
        var path = Path.Combine(Path.GetTempPath(), name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void An_attachment_is_uploaded_with_a_progress_notification_and_one_of_unknown_type_is_refused()
    {
        using var d = OpenSummit(LogIn());
        d.Send("tap event_qa.png");
        d.Send("tap Post a question");
        d.Send("tap \\uf0c6");
        d.Send("alert Photo");
        // Answers the picker with a small PNG kept inline as base64.
        d.Send(TempFile("background-test.png", Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGM4kWIERAwQCgAorgV5QuEn7gAAAABJRU5ErkJggg==")));
        d.WaitFor("(image)");
        d.Send("type 5 Is this the right room?");
        d.Send("tap \\uf1d8");
        d.WaitFor("is uploading");
        Eventually(() => d.Output.Contains("Upload finished!"), "upload");
        // Notification 1000 reports progress as a percentage and ends with a finished message at
        // 100%.
        Assert.Matches(@"\[notification 1000\] Uploading: Uploading File \(\d+%\)[\s\S]*\[notification 1000\] Upload finished!: Done \(100%\)", d.Output);
        d.Send("alert OK");
        d.WaitFor("Is this the right room?");
        d.Send("tap Post a question");
        d.Send("tap \\uf0c6");
        d.Send("alert Video");
        // A text file picked as video has no known MIME type, so sending is refused.
        d.Send(TempFile("background-test.txt", "not a video"u8.ToArray()));
        d.Send("type 5 What is in this file?");
        d.Send("tap \\uf1d8");
        d.WaitFor("MimeType of file could not be determined!");
    }

    [Fact]
    public void Typing_brings_the_keyboard_up_and_its_height_goes_to_the_screen_until_it_goes_down()
    {
        using var d = LogIn();
        d.Send("tap Help us improve");
        d.WaitFor("What can we improve?");
        // The first typing raises the keyboard at 320; typing again into the same field changes
        // nothing, and pressing enter takes it back to 0.
        Assert.Contains("kb height set to 320", Printed(d, "type 4 Faster sync"));
        Assert.DoesNotContain("kb height", Printed(d, "type 4 Faster sync, please"));
        Assert.Contains("kb height set to 0", Printed(d, "enter 4"));
    }

    [Fact]
    public void An_error_goes_to_the_error_tracker_with_sentry_off_and_the_app_carries_on()
    {
        using var d = LogIn();
        // The placeholder DSN keeps Sentry from starting on the device.
        Assert.Contains("[sentry] not started: DSN 'YOUR_SENTRY_DSN'", d.Output);
        // Event 999 is one Bob is not in, so tapping its news push raises NotFoundException, which
        // is only logged while the app stays on home.
        d.Send("push {\"message_type\":2,\"event_id\":999,\"newsId\":1,\"body\":\"From an event I left\"}");
        var logged = Printed(d, "tapnotification 0");
        Assert.Contains("rallavio.NotFoundException", logged);
        Assert.Contains("(MyEvneZaScreen)", d.Send("show"));
        d.Send("tap Open Summit 2030");
        d.WaitFor("(LoadingEventPage)");
    }

    [Fact]
    public void A_wrong_password_keeps_the_session_but_one_the_server_rejects_logs_out()
    {
        using var d = LogIn();
        d.Send("tap (image)");
        d.Send("tap CHANGE PASSWORD");
        d.Send("type 2 wrong-password");
        d.Send("tap Continue");
        // A wrong current password only raises an alert and keeps the session.
        Assert.DoesNotContain("(StartupScreen)", d.WaitFor("The password is not correct."));
        d.Send("alert OK");
        Home(d);
        d.Send("sleep");
        using (var bob = Api(d, "bob@example.org", "bob12345"))
            bob.DeleteAsync("user").Result.EnsureSuccessStatusCode();
        d.Send("resume");
        d.WaitFor("(StartupScreen)");
        d.Send("tap Log in");
        d.Send("type E-MAIL bob@example.org");
        d.Send("type PASSWORD bob12345");
        d.Send("tap (Log in)");
        d.WaitFor("Invalid e-mail address or password.");
    }

    [Fact]
    public void Reading_the_welcome_is_logged_here_and_on_the_server_and_an_exhibitor_view_is_tracked()
    {
        using var d = OpenSummit(LogIn());
        Home(d);
        d.Send("tap Open Summit 2030");
        d.WaitFor("(EventHome)");
        using var bob = Api(d, "bob@example.org", "bob12345");
        // Opening the event marks the welcome as read on the server.
        Assert.Contains("welcome_read", bob.GetStringAsync("events/101").Result);
        d.Send("link " + Summit + "exhibitors/302");
        d.WaitFor("(SponsorDetailScreen)");
        using var alice = Api(d, "alice@example.org", "alice123");
        // The exhibitor view reaches the server's tracking list for user 2 within the default
        // wait.
        Eventually(() => Get(alice, "events/101/tracking").Any(t => (int)t["user_id"] == 2 && (string)t["object_type"] == "exhibitor" && (string)t["action"] == "view" && (int)t["object_id"] == 302), "tracking");
    }
}

// The deep links, in a class of their own so that they run beside the others.
public class DeepLinkTests
{
    [Fact]
    public void Each_link_opens_its_screen_and_one_to_an_unknown_event_or_section_opens_nothing()
    {
        using var d = DeviceSession.LogIn();
        const string app = "https://app.sample-host.example/", e = app + "events/101/";
        foreach (var (link, screen) in new[]
        {
            (e + "news/1101", "NewsDetailScreen"), (e + "schedule/20300610", "ScheduleScreen"), (e + "schedule/20300610/1001", "ProgramItemDetailScreen"),
            (e + "schedule/20300610/1001/speakers/1", "ProfileScreen"), (e + "schedule/20300610/cat/main", "ScheduleSubScreen"),
            (e + "speakers", "SpeakersListScreen"), (e + "participants?filter=role@Developer", "ParticipantsScreen"), (e + "participants?filter=", "ParticipantsFilterScreen"),
            (e + "qa/all", "EventQuestionScreen"), (e + "qa/all/question/501", "QuestionAnswerScreen"), (e + "exhibitors/301", "SponsorDetailScreen"),
            (e + "content/303/304", "SponsorDetailScreen"), (e + "meetings/20300610", "MeetingsScreen"), (e + "meetings/create/20300610", "SpeeddateScreen"),
            (e + "start-networking", "StartNetworkingScreen"), (e + "availability", "ManageMeetingAvailabilityScreen"), (e + "enrich/701", "Enrichment"),
            (app + "events/100/agenda", "EventListScreen"), (app + "events/100/agenda/subevent/101", "EventHome"), (app + "events/101", "EventHome"),
            (app + "notification/1201", "NewsDetailScreen"), (app + "add/SUMMIT", "EventHome"), ("https://get.sample-host.example/SUMMIT", "EventHome"),
            (app + "events/999/news", "MyEvneZaScreen"), (e + "nowhere", "MyEvneZaScreen"),
        })
        {
            d.Send("link " + link);
            // For links expected to stay on home the screen is already home, so a fixed pause
            // replaces the wait.
            if (screen == "MyEvneZaScreen")
                d.Send("wait 1500");
            else
                try { d.WaitFor("(" + screen, 15000); } catch (TimeoutException) { }
            Assert.True(d.Send("show").Contains("(" + screen), $"{link} opened {d.Screen.Split('\n')[0]}");
            // Returns home after each link so the next starts from the same place.
            for (var i = 0; i < 6 && !d.Screen.Contains("(MyEvneZaScreen)"); i++)
                d.Send("back");
        }
    }
}

// Clock ticks and error tracking in process: ticks follow the clock (which seeded data can't), and Sentry is off on the device.
public class BackgroundRulesTests
{
    [Fact]
    public void The_second_tick_counts_down_and_the_minute_tick_moves_on_to_the_next_session_attended_and_opens_qa()
    {
        // Times are relative to now: item 1 is over, item 2 starts in 1 s and ends in 2 s, items 3
        // and 4 are selectable with only 4 selected, and item 5 starts in an hour; QA opens in 1
        // s.
        var now = DateTimeOffset.UtcNow;
        rallavio.EventSchedule Item(int id, double from, double to, bool? selectable = null, bool? selected = null) =>
            new() { id = id, start_utc = now.AddSeconds(from), end_utc = now.AddSeconds(to), is_selectable = selectable, is_selected = selected };
        var ev = new rallavio.Event
        {
            qa_activation = now.UtcDateTime.AddSeconds(1),
            ScheduleItems = [Item(1, -7200, -3600), Item(2, 1, 2), Item(3, 600, 900, true, false), Item(4, 1200, 1800, true, true), Item(5, 3600, 7200)],
        };
        var changed = new List<string>();
        ev.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        ev.TickMinute();
        // After item 2 the expected next item is 4, passing over item 3, which is selectable but
        // not selected.
        Assert.Equal((2, 4), (ev.UpcomingScheduleItem.id, ev.NextUpcomingScheduleItem.id));
        // QA activation is still a second away.
        Assert.False(ev.QAEnabled);
        ev.UpcomingScheduleItem.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        ev.TickSecond();
        Assert.Contains("timeToStart", changed);
        Assert.True(ev.UpcomingScheduleItem.timeToStart > TimeSpan.Zero);
        // Sleeps past both the start and the end of item 2.
        Thread.Sleep(2100);
        Assert.True(ev.UpcomingScheduleItem.timeToStart < TimeSpan.Zero);
        changed.Clear();
        ev.TickMinute();
        // With item 2 over, the minute tick moves on to 4 and 5 and turns QA on, raising a change
        // for it.
        Assert.Equal((4, 5), (ev.UpcomingScheduleItem.id, ev.NextUpcomingScheduleItem.id));
        Assert.Contains("QAEnabled", changed);
        Assert.True(ev.QAEnabled);
    }

    [Fact]
    public void An_exception_reaches_sentry_with_the_user_and_tags_and_the_app_tags_win()
    {
        var sent = new List<Sentry.SentryEvent>();
        using (Sentry.SentrySdk.Init(o =>
        {
            // The DSN points at a local port, but BeforeSend returns null, so each event is only
            // collected and never sent.
            o.Dsn = "http://key@127.0.0.1:9/1";
            o.SetBeforeSend((e, _) => { sent.Add(e); return null; });
        }))
        {
            var tracker = (rallavio.IErrorTracker)new com.sytenor.seltelio.SELTELIO();
            tracker.AddExtraData("platform", "Android");
            tracker.SetUserIdentifier("2");
            // The tags passed here include platform as other, which the tracker's own platform
            // must override.
            tracker.LogException(new InvalidOperationException("boom"), true, new Dictionary<string, string> { ["where"] = "test", ["platform"] = "other" });
        }
        var e = Assert.Single(sent);
        Assert.Equal("boom", e.Exception.Message);
        Assert.Equal("2", e.User.Id);
        Assert.Equal("test", e.Tags["where"]);
        // The platform tag from AddExtraData wins over the one passed with the exception, and the
        // user id is added as a tag as well as the user.
        Assert.Equal("Android", e.Tags["platform"]);
        Assert.Equal("2", e.Tags["user_id"]);
    }
}
