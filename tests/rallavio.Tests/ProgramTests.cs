/*
 * Drives the summit's programme tab on the device and checks what the server records for the user
 * over REST. Programme logs in, answers the summit's profile question and opens the schedule.
 * Session then polls /events/101/program until a session shows the expected flag or rating. Pick
 * lets another user take a seat over REST before the device acts, and Nth turns the n-th matching
 * row into the index to tap.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

// The programme.
public class ProgramTests
{
    // Logs in, opens the summit (answering its required profile question) and its programme tab.
    static DeviceSession Programme(string email = "bob@example.org", string password = "bob12345")
    {
        var d = DeviceSession.LogIn(email, password).OpenSummit();
        d.Send("tap eventschedules.png");
        d.WaitFor("WORKSHOPS");
        return d;
    }

    static HttpClient Api(DeviceSession d, string email, string password) => d.Api(email, password);

    // A session of the summit as the server shows it to the user, once it satisfies the condition.
    static JsonNode Session(DeviceSession d, int id, Func<JsonNode, bool> until, string email = "bob@example.org", string password = "bob12345")
    {
        // Each call logs in anew as the given user. First throws if the programme has no session
        // with that id.
        using var http = Api(d, email, password);
        for (var tries = 0; ; tries++)
        {
            var item = JsonNode.Parse(http.GetStringAsync("/events/101/program").Result)["Result"].AsArray().First(x => (int)x["id"] == id);
            // Gives up after 51 fetches about 100 ms apart and returns the last one anyway, so the
            // caller's assertion reports the value seen.
            if (until(item) || tries == 50)
                return item;
            Thread.Sleep(100);
        }
    }

    static void Pick(DeviceSession d, string email, string password, int id)
    {
        using var http = Api(d, email, password);
        // EnsureSuccessStatusCode throws on a failed selection, so the test stops before the
        // device step that relies on it.
        http.PostAsJsonAsync($"/program/{id}/select", new { status = true }).Result.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// n is zero-based and Regex.Escape makes brackets in the text literal. On "[3] (rate.png) [4]
    /// (rate.png) [5] (rate.png) [6] (rate.png)", Nth(..., 3) gives "6".
    /// </summary>
    static string Nth(string screen, string text, int n) => Regex.Matches(screen, @"\[(\d+)\] " + Regex.Escape(text))[n].Groups[1].Value;

    [Fact]
    public void Days_views_and_tag_filter_change_the_list()
    {
        using var d = Programme();
        Assert.Contains("14:00 | 14:30 | Data talk", d.Screen);
        d.Send("tap 11 June");
        var day2 = d.WaitFor("Lunch break");
        Assert.Contains("08:00 | 08:30 | Upload your slides", day2);
        Assert.Contains("10:45 | 11:45 | Lightning talks | Pat Presenter | Room 1", day2);
        Assert.Contains("Pick an afternoon workshop", day2);
        Assert.DoesNotContain("Data talk", day2);

        var mine = d.Send("tap My programme");
        Assert.DoesNotContain("Afternoon workshops", mine);
        Assert.Contains("Lightning talks", mine);
        var tasks = d.Send("tap \\uf256");
        Assert.Contains("Upload your slides", tasks);
        Assert.DoesNotContain("Lightning talks", tasks);

        d.Send("tap \\uf0b0");
        // Keeps the unfiltered result count, so the test can check that a second tap on MAIN
        // restores it.
        var all = Regex.Match(d.WaitFor("(ScheduleFilterScreen)"), @"Show results \(\d+\)").Value;
        Assert.Contains("MAIN | 3", d.Screen);
        Assert.Contains("Show results (3)", d.Send("tap MAIN"));
        d.Send("wait 1100");
        Assert.Contains(all, d.Send("tap MAIN"));
        d.Send("wait 1100");
        Assert.Contains("Show results (3)", d.Send("tap MAIN"));
        d.Send("tap Show results");
        // clear_icon.png appears while a tag filter is active, and tapping it removes the filter.
        var main = d.WaitFor("clear_icon.png");
        Assert.Contains("Lightning talks", main);
        Assert.DoesNotContain("Lunch break", main);
        Assert.DoesNotContain("Afternoon workshops", main);

        var back = d.Send("tap clear_icon.png");
        Assert.DoesNotContain("clear_icon.png", back);
        Assert.DoesNotContain("Lightning talks", back);
        Assert.Contains("Afternoon workshops", d.Send("tap Programme"));

        // A break has no detail page, so tapping it leaves the schedule open.
        Assert.Contains("(ScheduleScreen)", d.Send("tap Lunch break"));
        Assert.Contains("Send your slides to the organisers.", d.Send("tap Upload your slides"));
        d.Send("back");
        d.Send("tap 10 June");
        d.WaitFor("Data talk");
        Assert.Contains("Why open events matter.", d.Send("tap MAIN"));
        d.Send("back");
        Assert.Contains("Tap to select a workshop", d.Send("tap WORKSHOPS"));
        d.Send("back");
        // Data talk is one of the user's meetings, so it opens a meeting detail instead of a
        // session detail.
        Assert.Contains("(MeetingDetailScreen)", d.Send("tap Data talk"));
    }

    [Fact]
    public void Picking_a_workshop_confirms_an_overlap_and_dropping_asks_first()
    {
        using var d = Programme();
        d.Send("tap WORKSHOPS");
        d.Send("tap Tap to select");
        d.WaitFor("Workshop B");
        d.Send("tap ic_plus_round.png");
        Assert.DoesNotContain("Workshop B", d.WaitFor("ic_check_round.png"));
        // The first plus on the list picks session 1002, the one later shown as Workshop A.
        Assert.True((bool)Session(d, 1002, x => (bool)x["is_selected"])["is_selected"]);

        d.Send("tap 10:30 | Workshops");
        d.WaitFor("Workshop B");
        d.Send("tap ic_plus_round.png");
        d.WaitFor("10:30-12:00 Workshop A: Data cleaning");
        // Choosing Back keeps Workshop A; Continue replaces it with the overlapping 1003.
        d.Send("alert Back");
        d.Send("wait 1100");
        Assert.Contains("Workshop A", d.Screen);
        d.Send("tap ic_plus_round.png");
        d.WaitFor("This session overlaps with");
        d.Send("alert Continue");
        d.Send("wait 1100");
        Assert.DoesNotContain("Workshop A", d.Screen);
        Assert.False((bool)Session(d, 1002, x => !(bool)x["is_selected"])["is_selected"]);
        Assert.True((bool)Session(d, 1003, x => (bool)x["is_selected"])["is_selected"]);

        // Dropping a pick asks first: No keeps the check mark, Yes clears it on the device and on
        // the server.
        d.Send("tap ic_check_round.png");
        d.WaitFor("Do you want to deselect 10:30 Workshop B: Visual design?");
        d.Send("alert No");
        d.Send("wait 1100");
        Assert.Contains("ic_check_round.png", d.Screen);
        d.Send("tap ic_check_round.png");
        d.WaitFor("Do you want to deselect");
        d.Send("alert Yes");
        d.WaitFor("Tap to select a workshop");
        Assert.False((bool)Session(d, 1003, x => !(bool)x["is_selected"])["is_selected"]);
    }

    [Fact]
    public void A_seat_taken_meanwhile_reports_full_and_a_favourite_sticks()
    {
        using var d = Programme();
        d.Send("tap WORKSHOPS");
        d.Send("tap Tap to select");
        d.WaitFor("Workshop B");
        // Alice takes the last seat over REST first, so Bob's tap meets a full session.
        Pick(d, "alice@example.org", "alice123", 1002);
        d.Send("tap ic_plus_round.png");
        d.WaitFor("This session is full.");
        d.Send("alert OK");
        // The always-true condition returns the first fetch, which must still show Bob without the
        // seat.
        Assert.False((bool)Session(d, 1002, x => true)["is_selected"]);

        d.Send("tap Workshop B");
        d.WaitFor("\\uf006 | Favourite");
        d.Send("tap Favourite");
        // The icon text before "Favourite" changes once it is tapped, and the server then reports
        // 1003 as a favourite.
        d.WaitFor("\\uf005 | Favourite");
        Assert.True((bool)Session(d, 1003, x => (bool)x["is_favorite"])["is_favorite"]);
    }

    [Fact]
    public void Details_rate_list_participants_and_open_content_speaker_and_map()
    {
        using var d = Programme();
        d.Send("tap WORKSHOPS");
        d.Send("tap Tap to select");
        d.Send("tap Workshop A");
        d.WaitFor("Participants");
        d.Send("tap Participants");
        Assert.Contains("Carol Chen", d.WaitFor("(ProgramParticipantsScreen)"));
        Assert.DoesNotContain("Alice Admin", d.Screen);
        d.Send("back");
        d.Send("back");
        d.Send("back");

        d.Send("tap 11 June");
        d.Send("tap Lightning talks");
        var detail = d.WaitFor("Watch the stream");
        Assert.Contains("How were the talks?", detail);
        Assert.Contains("Pat Presenter | Trainer / Presenters Inc / Workshop lead", detail);
        // Taps the fourth rating image, which the server records as rate_mine 4 for session 1006.
        d.Send("tap " + Nth(detail, "(rate.png)", 3));
        Assert.Equal(4, (int)Session(d, 1006, x => (int)x["rate_mine"] == 4)["rate_mine"]);

        d.Send("tap Waiting room");
        Assert.Contains("Bob Builder", d.WaitFor("(ProgramParticipantsScreen)"));
        d.Send("back");
        Assert.Contains("web: https://stream.example.org/lightning", d.Send("tap Watch the stream"));
        d.Send("back");
        Assert.Contains("Leads hands-on workshops.", d.Send("tap Pat Presenter"));
        d.Send("back");
        Assert.Contains("(EventMapScreen)", d.Send("tap Plattegrond_icon.png"));
    }

    [Fact]
    public void Speakers_are_listed_once_found_by_search_and_opened()
    {
        using var d = Programme();
        d.Send("tap speaker.png");
        var list = d.WaitFor("Pat Presenter");
        // Carol speaks at more than one session but appears once in the list.
        Assert.Single(Regex.Matches(list, "Carol Chen"));
        Assert.Single(Regex.Matches(list, "Pat Presenter"));
        d.Send("type Search presenters");
        var found = d.Send("enter Search");
        Assert.Contains("Pat Presenter", found);
        Assert.DoesNotContain("Carol Chen", found);
        d.Send("type Search zzz");
        Assert.DoesNotContain("Pat Presenter", d.Send("enter Search"));
        // Typing an empty search brings the whole list back.
        Assert.Contains("Carol Chen", d.Send("type Search"));

        var profile = d.Send("tap Carol Chen");
        Assert.Contains("Works on open data.", d.WaitFor("(ProfileScreen)"));
        Assert.Contains("Opening keynote", profile);
        Assert.DoesNotContain("ORGANIZER SECTION", profile);
    }

    [Fact]
    public void An_organiser_views_a_participants_programme_without_changing_it()
    {
        using var d = Programme("alice@example.org", "alice123");
        d.Send("tap Deelnemers_icon.png");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        d.WaitFor("ORGANIZER SECTION");
        d.Send("tap View personal schedule");
        d.WaitFor("(ParticipantScheduleScreen)");
        d.Send("tap 11 June");
        var day2 = d.WaitFor("Workshop C: Sensors");
        Assert.Contains("Carol Chen", day2);
        Assert.DoesNotContain("Workshop D", day2);

        d.Send("tap Afternoon workshops");
        d.Send("tap ic_plus_round.png");
        // The plus image is still shown after a pause, and the server confirms Carol's selection
        // of 1010 did not change.
        Assert.Contains("ic_plus_round.png", d.Send("wait 500"));
        Assert.False((bool)Session(d, 1010, x => true, "carol@example.org", "carol123")["is_selected"]);
    }
}
