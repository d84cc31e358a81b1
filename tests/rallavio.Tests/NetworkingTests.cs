// Participants, chats and meetings as their users run them on the phone stand-in.
// What other people do at the same time (a reply, an invitation, a photo) goes to the backend stand-in over its REST API.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

public class NetworkingTests
{
    /// <summary>
    /// Each user packs an e-mail and a password separated by one space. LogIn and As split on that
    /// space.
    /// </summary>
    const string Bob = "bob@example.org bob12345", Alice = "alice@example.org alice123", Carol = "carol@example.org carol123";

    /// <summary>
    /// Uses the default home text of DeviceSession.LogIn, so the login waits for "Open Summit
    /// 2030".
    /// </summary>
    static DeviceSession LogIn(string user) => DeviceSession.LogIn(user.Split(' ')[0], user.Split(' ')[1]);

    // Opens the summit, answering its one required profile question on the way, and then a tab of its bar.
    static DeviceSession Summit(DeviceSession d, string tab = null)
    {
        d.OpenSummit();
        if (tab != null)
            d.Send("tap " + tab);
        return d;
    }

    static HttpClient As(DeviceSession d, string user)
    {
        // The trailing slash lets relative paths such as "user/login" append to the root. The
        // login goes through Post, so a failed login fails the test with the server's reply.
        var http = new HttpClient { BaseAddress = new Uri(d.Root + "/") };
        var me = Post(http, "user/login", new { email = user.Split(' ')[0], password = user.Split(' ')[1] });
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", me.GetProperty("Public_key").GetString());
        return http;
    }

    static JsonElement Post(HttpClient http, string path, object body)
    {
        // A non-success status fails the assertion with the response body in its message.
        // Otherwise the body is parsed as a JsonElement.
        var r = http.PostAsJsonAsync(path, body).Result;
        Assert.True(r.IsSuccessStatusCode, path + ": " + r.Content.ReadAsStringAsync().Result);
        return r.Content.ReadFromJsonAsync<JsonElement>().Result;
    }

    /// <summary>
    /// A meeting request body with exactly one invitee id, ISO start and end times and a location
    /// id. The note is empty and blocked is false.
    /// </summary>
    static object Invite(int to, string start, string end, int point, string name = "") =>
        new { start, end, location_id = point, invited = new[] { to }, name, note = "", blocked = false };

    // The swipe action (favourite star) shown after a participant's row.
    static string StarOf(string screen, string name) => (int.Parse(Regex.Match(screen, $@"\[(\d+)\] {name} \|").Groups[1].Value) + 1).ToString();

    static void Before(string screen, params string[] texts)
    {
        // Compares first occurrences of each neighbouring pair. A missing later text gives IndexOf
        // -1 and fails too. Before(s, "A", "B", "C") checks A before B and B before C.
        for (int i = 1; i < texts.Length; i++)
            Assert.True(screen.IndexOf(texts[i - 1]) >= 0 && screen.IndexOf(texts[i - 1]) < screen.IndexOf(texts[i]), $"'{texts[i - 1]}' before '{texts[i]}' in\n{screen}");
    }

    [Fact]
    public void My_contacts_lists_the_people_I_met_and_opens_one_with_the_events_we_share()
    {
        using var d = LogIn(Bob);
        // Opened from home, without entering the summit.
        d.Send("tap MY CONTACTS");
        var list = d.WaitFor("Carol Chen");
        Assert.Contains("Alice Admin", list);
        Assert.DoesNotContain("Erin", list);
        d.Send("tap Carol Chen");
        Assert.Contains("Open Summit 2030", d.WaitFor("CONTACTED AT"));
        d.Send("tap Open Summit 2030");
        d.WaitFor("(Send meeting invitation)");
    }

    [Fact]
    public void All_my_chats_show_one_row_per_person_and_a_reply_goes_to_the_event_we_share()
    {
        using var d = LogIn(Bob);
        d.Send("tap eventchat.png");
        // The last field of the row is the count that the push test expects to rise from 1 to 2.
        Assert.Contains("Alice Admin | Organiser | Example Org | 1", d.WaitFor("Alice Admin"));
        d.Send("tap Alice Admin");
        Assert.Contains("OPEN SUMMIT 2030", d.WaitFor("see you at the summit?"));
        d.Send("type message See you at the lounge");
        d.Send("tap \\uf1d8");
        d.WaitFor("See you at the lounge |");
        using var alice = As(d, Alice);
        // Reading the chat as Alice over REST shows the message reached the backend, not just
        // Bob's screen. Chat 1301 is the same chat the push test names.
        Assert.Contains("See you at the lounge", alice.GetStringAsync("chats/1301/messages").Result);
    }

    [Fact]
    public void The_participant_tabs_show_all_active_favourites_and_contacts_and_the_star_marks_a_favourite()
    {
        using var d = Summit(LogIn(Bob), "Deelnemers_icon");
        var all = d.WaitFor("Erin Evans");
        // "E. Evans" and "Erin Evans" are two different participants. The Active tab shows
        // neither.
        foreach (var name in new[] { "Alice Admin", "Bob Builder", "Carol Chen", "E. Evans" })
            Assert.Contains(name, all);
        Assert.DoesNotContain("Evans", d.Send("tap Active"));
        Assert.Contains("You have no favourites yet.", d.Send("tap Favourites"));
        var contacts = d.Send("tap My contacts");
        Assert.Contains("Alice Admin", contacts);
        Assert.DoesNotContain("Erin", contacts);
        all = d.Send("tap All");
        // Tapping the index after Carol's row hits her star; its image turns to the active one.
        Assert.Contains("(favorite_active.png)", d.Send("tap " + StarOf(all, "Carol Chen")));
        var favourites = d.Send("tap Favourites");
        Assert.Contains("Carol Chen", favourites);
        Assert.DoesNotContain("Alice Admin", favourites);
    }

    [Fact]
    public void Recommended_puts_full_matches_first_and_search_and_filter_narrow_the_list()
    {
        using var d = Summit(LogIn(Bob), "Deelnemers_icon");
        d.WaitFor("Erin Evans");
        // Bob is a developer interested in data: Carol shares both, Erin only the role, Alice neither.
        var recommended = d.Send("tap Recommended");
        Before(recommended, "Best matches", "Carol Chen", "Other matches", "Erin Evans");
        Assert.DoesNotContain("Alice Admin", recommended);
        d.Send("tap \\uf002");
        d.Send("type Search evans");
        var found = d.Send("enter Search");
        Assert.Contains("E. Evans", found);
        Assert.DoesNotContain("Carol Chen", found);
        d.Send("type Search nobody");
        Assert.Contains("No participants match your search.", d.Send("enter Search"));
        d.Send("tap ic_filter.png");
        d.Send("tap ROLE");
        // The role filter shows its count next to the value. The later tap must name the button
        // with that same count.
        Assert.Contains("DEVELOPER | 3", d.Screen);
        d.Send("tap DEVELOPER");
        var filtered = d.Send("tap Show results (3)");
        Assert.Contains("Erin Evans", filtered);
        Assert.DoesNotContain("Alice Admin", filtered);
        // Erin is kept while E. Evans is dropped, so the role filter and the name search pick
        // different people.
        Assert.DoesNotContain("E. Evans", filtered);
    }

    [Fact]
    public void A_new_mutual_favourite_gets_a_say_hello_that_opens_a_chat()
    {
        using var d = Summit(LogIn(Alice), "Deelnemers_icon");
        // Alice stars Carol, and the test's name says this makes the favourite mutual.
        d.Send("tap " + StarOf(d.WaitFor("Carol Chen"), "Carol Chen"));
        d.Send("wait 1000");
        // The follow-up is reached by touching fixed canvas coordinates, not a label, so it
        // depends on where the app draws it.
        d.Send("touch canvas 205 60");
        Assert.Contains("Carol Chen", d.WaitFor("(ChatDetail)"));
    }

    [Fact]
    public void The_networking_roadmap_leads_to_speed_dating_and_to_the_participants()
    {
        using var d = Summit(LogIn(Bob), "network_icon");
        d.WaitFor("(canvas)");
        d.Send("wait 1000");
        // Each roadmap step is a fixed point on the canvas. Step 905 leads to speed networking and
        // step 457, after two backs, to the participants.
        d.Send("touch canvas 200 905");
        d.WaitFor("Speed networking | 16:00-16:30");
        d.Send("tap Speed networking");
        Assert.Contains("Meet five people", d.WaitFor("(ProgramItemDetailScreen)"));
        d.Send("back");
        d.Send("back");
        d.Send("touch canvas 200 457");
        d.WaitFor("(ParticipantsScreen)");
        d.WaitFor("Erin Evans");
    }

    [Fact]
    public void Without_chats_the_chat_list_offers_networking_whose_chat_step_is_not_there_yet()
    {
        using var d = Summit(LogIn(Carol), "eventchat.png");
        d.WaitFor("(Start networking)");
        d.Send("tap Start networking");
        d.WaitFor("(canvas)");
        d.Send("wait 1000");
        // Carol has no chats, so this step answers with an alert instead of opening anything.
        d.Send("touch canvas 200 1310");
        d.WaitFor("! Not there yet: You have no chats yet. [OK]");
        d.Send("alert OK");
        // The first screen line names the screen, so this shows the user stays on the networking
        // screen after dismissing the alert.
        Assert.Equal("#  (StartNetworkingScreen)", d.Screen.Split('\n')[0]);
    }

    [Fact]
    public void A_profile_shows_the_persons_details_and_full_photo_and_a_speakers_shows_their_sessions()
    {
        using var d = LogIn(Bob);
        using var carol = As(d, Carol);
        // A small byte body is uploaded as Carol's photo before Bob enters the summit, so her
        // profile shows a /files/photo- link to tap.
        Assert.True(carol.PutAsync("user/photo", new ByteArrayContent([137, 80, 78, 71])).Result.IsSuccessStatusCode);
        Summit(d, "Deelnemers_icon");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        var profile = d.WaitFor("Speaks about data.");
        Assert.Contains("Developer", profile);
        d.Send("tap /files/photo-");
        d.WaitFor("(FullImageView)");
        d.Send("back");
        d.Send("back");
        d.Send("tap eventschedules.png");
        d.Send("tap speaker.png");
        d.Send("tap Carol Chen");
        // On the speaker page her bio comes first, then her sessions in this order.
        Before(d.WaitFor("Opening keynote"), "Works on open data.", "Opening keynote | Keynote speaker", "Closing panel");
    }

    [Fact]
    public void Inviting_a_participant_without_the_app_needs_a_message()
    {
        using var d = Summit(LogIn(Bob), "Deelnemers_icon");
        d.WaitFor("Erin Evans");
        d.Send("tap Erin Evans");
        d.Send("tap Invite to the app");
        d.Send("tap Send");
        // Alerts print as "! title: text [button]", and "alert" names the button exactly as
        // printed: lowercase "ok" here, "OK" elsewhere.
        d.WaitFor("! Input error: The message cannot be empty. [ok]");
        d.Send("alert ok");
        d.Send("type 2 Join us in the app");
        // The second tap of Send comes after a pause of just over a second, as every repeated tap
        // of one control in these tests does.
        d.Send("wait 1100");
        d.Send("tap Send");
        d.WaitFor("! Message: Sent successfully. [ok]");
    }

    [Fact]
    public void An_email_to_a_contact_needs_a_subject_and_a_message_and_goes_only_to_who_takes_email()
    {
        using var d = LogIn(Bob);
        d.Send("tap MY CONTACTS");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        // Carol's page offers no e-mail action, while Alice's does.
        Assert.DoesNotContain("SEND E-MAIL", d.WaitFor("CONTACTED AT"));
        d.Send("back");
        d.Send("tap Alice Admin");
        d.WaitFor("SEND E-MAIL");
        d.Send("tap SEND E-MAIL");
        // Each round taps Send with one field still empty, expects the error naming that field,
        // then fills it. The subject is filled first, then the message, so the final Send has
        // both.
        foreach (var (field, missing) in new[] { ("2 Dinner", "subject"), ("3 Shall we have dinner after the summit?", "message") })
        {
            d.Send("tap Send");
            d.WaitFor($"! Input error: The {missing} cannot be empty. [ok]");
            d.Send("alert ok");
            d.Send("type " + field);
            d.Send("wait 1100");
        }
        d.Send("tap Send");
        d.WaitFor("! Message: Sent successfully. [ok]");
    }

    [Fact]
    public void The_event_chat_list_counts_a_new_message_when_its_push_arrives()
    {
        using var d = Summit(LogIn(Bob), "eventchat.png");
        Assert.Contains("Alice Admin | Organiser | Example Org | 1", d.WaitFor("Alice Admin"));
        using var alice = As(d, Alice);
        // chats/2 addresses Bob, the user id Invite gives him elsewhere. The push then names Alice
        // as partner 1 of chat 1301.
        Post(alice, "events/101/chats/2/messages", new { message = "Are you coming?" });
        // The count on screen only changes after this device-side push, not after the REST post
        // alone.
        d.Send("push {\"message_type\":1,\"event_id\":101,\"chatId\":1301,\"partnerId\":1,\"title\":\"Alice\",\"body\":\"Are you coming?\"}");
        d.WaitFor("Alice Admin | Organiser | Example Org | 2");
    }

    [Fact]
    public void A_chat_with_a_participant_refuses_a_blank_message_and_shows_a_sent_one()
    {
        using var d = Summit(LogIn(Bob), "Deelnemers_icon");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        d.Send("tap Chat");
        d.WaitFor("(ChatDetail)");
        d.Send("tap \\uf1d8");
        d.WaitFor("! Input error: Please enter a value. [OK]");
        d.Send("alert OK");
        d.Send("type message Loved your keynote");
        d.Send("wait 1100");
        d.Send("tap \\uf1d8");
        d.WaitFor("Loved your keynote |");
    }

    [Fact]
    public void A_new_chat_is_refused_while_three_of_mine_are_unanswered()
    {
        using var d = LogIn(Bob);
        using var bob = As(d, Bob);
        foreach (var name in new[] { "Gus", "Hal", "Ivy" })
        {
            using var other = new HttpClient { BaseAddress = new Uri(d.Root + "/") };
            // Each guest registers and joins the summit with the code SUMMIT, and Bob then writes
            // to each by the returned Id. That leaves three of Bob's chats without a reply.
            var me = Post(other, "user/register", new { first_name = name, last_name = "Guest", email = name.ToLower() + "@example.org" });
            other.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", me.GetProperty("Public_key").GetString());
            Post(other, "events/add", new { code = "SUMMIT" });
            Post(bob, $"events/101/chats/{me.GetProperty("Id").GetInt32()}/messages", new { message = "Hello " + name });
        }
        Summit(d, "Deelnemers_icon");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        d.Send("tap Chat");
        d.WaitFor("(ChatDetail)");
        d.Send("type message Hello Carol");
        d.Send("tap \\uf1d8");
        d.WaitFor("! Error: You have too many unanswered chats. Wait for a reply first. [OK]");
        // The refused message is not added to the chat.
        Assert.DoesNotContain("Hello Carol |", d.Screen);
    }

    [Fact]
    public void My_meetings_open_on_requests_and_each_tab_lists_its_meetings_by_day()
    {
        using var d = LogIn(Bob);
        using var carol = As(d, Carol);
        // Carol invites Bob (user 2) on the second day, so Requests shows a new day heading beside
        // the fixture meetings.
        Post(carol, "events/101/meetings", Invite(2, "2030-06-11T13:00:00Z", "2030-06-11T13:30:00Z", 902, "Panel prep"));
        Summit(d, "eventmeeting.png");
        var requests = d.WaitFor("Panel prep");
        Assert.Contains("Tuesday, 11 June 2030", requests);
        Assert.DoesNotContain("Data talk", requests);
        var confirmed = d.Send("tap Confirmed");
        Assert.Contains("Data talk", confirmed);
        Assert.DoesNotContain("Intro chat", confirmed);
        Assert.Contains("Intro chat", d.Send("tap Sent"));
        Before(d.Send("tap All"), "Monday, 10 June 2030", "Intro chat", "Data talk", "Tuesday, 11 June 2030", "Panel prep");
    }

    [Fact]
    public void A_meeting_request_needs_a_time_and_a_meeting_point()
    {
        using var d = Summit(LogIn(Bob), "Deelnemers_icon");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        d.Send("tap Send meeting invitation");
        d.WaitFor("14:30");
        d.Send("tap Confirm");
        // The empty message after the colon gives the two spaces before [OK].
        d.WaitFor("! Please select a value.:  [OK]");
        d.Send("alert OK");
        d.Send("tap 14:30");
        // Picking 14:30 shows a half-hour slot, 14:30 - 15:00.
        Assert.Contains("14:30 - 15:00", d.WaitFor("Select a location:"));
        d.Send("wait 1100");
        d.Send("tap Confirm");
        d.WaitFor("! Please select a value.:  [OK]");
        d.Send("alert OK");
        d.Send("pick location Lounge");
        d.Send("wait 1100");
        d.Send("tap Confirm");
        d.WaitFor("! Your request has been sent.:  [OK]");
        d.Send("alert OK");
        d.WaitFor("(ProfileScreen)");
    }

    [Fact]
    public void A_taken_time_is_refused_and_a_slot_asking_for_a_note_gets_one()
    {
        using var d = Summit(LogIn(Bob), "Deelnemers_icon");
        d.WaitFor("Carol Chen");
        d.Send("tap Carol Chen");
        d.Send("tap Send meeting invitation");
        d.WaitFor("13:00");
        // Bob's own meeting with Alice already takes 13:00.
        d.Send("tap 13:00");
        d.Send("pick location Lounge");
        d.Send("tap Confirm");
        d.WaitFor("! Error: This time slot is no longer available. Please choose another time. [OK]");
        d.Send("alert OK");
        // After the refusal the app returns to the time picker, so another day and time can be
        // chosen.
        d.WaitFor("Select a time:");
        d.Send("tap Tue 11 Jun");
        d.Send("tap 15:00");
        // Choosing the Booth point adds a prompt for a note, and Confirm is refused until it is
        // typed.
        Assert.Contains("Tell us what you want to discuss.", d.Send("pick location Booth"));
        d.Send("wait 1100");
        d.Send("tap Confirm");
        d.WaitFor("! Please enter a description.:  [OK]");
        d.Send("alert OK");
        d.Send("type : Your data talk");
        d.Send("wait 1100");
        d.Send("tap Confirm");
        d.WaitFor("! Your request has been sent.:  [OK]");
    }

    [Fact]
    public void An_invitee_accepts_one_request_and_rejects_another_with_a_reason()
    {
        using var d = LogIn(Alice);
        using var bob = As(d, Bob);
        // Bob invites Alice (user 1), giving her a second request next to the fixture's Intro
        // chat.
        Post(bob, "events/101/meetings", Invite(1, "2030-06-11T13:00:00Z", "2030-06-11T13:30:00Z", 901, "Second talk"));
        Summit(d, "eventmeeting.png");
        d.WaitFor("Second talk");
        d.Send("tap Intro chat");
        d.Send("tap CONFIRM");
        d.WaitFor("CONFIRMED");
        d.Send("back");
        d.Send("tap Second talk");
        d.Send("tap REJECT");
        d.Send("tap Other");
        // With "Other" chosen, the Reject button is not shown while the own-reason box is empty.
        Assert.DoesNotContain("(Reject)", d.WaitFor("Enter your own reason"));
        d.Send("type 2 I am on stage then");
        d.Send("tap Reject");
        Assert.Contains("Second talk", d.WaitFor("REJECTED"));
    }

    [Fact]
    public void An_invitee_enters_a_virtual_room_and_replans_a_meeting()
    {
        using var d = LogIn(Alice);
        using var bob = As(d, Bob);
        var now = DateTime.UtcNow;
        // Start and end are set relative to the current UTC time, formatted with "s" plus Z. The
        // meeting then lies minutes ahead instead of on the fixed 2030 dates used elsewhere.
        Post(bob, "events/101/meetings", Invite(1, $"{now.AddMinutes(5):s}Z", $"{now.AddMinutes(35):s}Z", 904, "Video call"));
        Summit(d, "eventmeeting.png");
        d.WaitFor("Video call");
        d.Send("tap Video call");
        d.Send("tap Enter meeting");
        // Opening the room writes an "[open]" line outside any screen, so the full Output is
        // searched.
        Assert.Contains("[open] https://video.example.org/summit-room", d.Output);
        d.Send("back");
        d.Send("tap Intro chat");
        d.Send("tap RESCHEDULE");
        d.WaitFor("Tue 11 Jun");
        d.Send("tap Tue 11 Jun");
        d.Send("tap 13:30");
        d.Send("pick location Booth");
        d.Send("tap Confirm");
        d.WaitFor("! Your request has been sent.:  [OK]");
        d.Send("alert OK");
        d.WaitFor("(MeetingsScreen)");
        // Rescheduling cancels the Monday meeting and adds a new Tuesday one that waits for Bob's
        // answer.
        Before(d.Send("tap All"), "Monday, 10 June 2030", "13:00 | Cancelled", "rescheduled", "Tuesday, 11 June 2030", "13:30 | Waiting for response | Bob Builder");
    }

    [Fact]
    public void A_blocked_slot_refuses_meetings_until_it_is_freed()
    {
        using var d = Summit(LogIn(Bob), "eventmeeting.png");
        // Toggles 14:30 in the availability, then invites Carol at 14:30 and waits for the answer.
        void ToggleAndInvite(string answer)
        {
            d.Send("tap Manage availability");
            d.WaitFor("14:30");
            d.Send("tap 14:30");
            d.Send("back");
            d.Send("tap Deelnemers_icon");
            d.WaitFor("Carol Chen");
            d.Send("tap Carol Chen");
            d.Send("tap Send meeting invitation");
            d.WaitFor("14:30");
            d.Send("tap 14:30");
            d.Send("pick location Lounge");
            d.Send("tap Confirm");
            d.WaitFor(answer);
        }
        ToggleAndInvite("! Error: This time slot is no longer available. Please choose another time. [OK]");
        d.Send("alert OK");
        // These steps return to the meetings tab, where Manage availability is offered again.
        d.Send("back");
        d.Send("back");
        d.Send("tap eventmeeting.png");
        ToggleAndInvite("! Your request has been sent.:  [OK]");
    }
}
