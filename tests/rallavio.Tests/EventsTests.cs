// My events and communities as their users run them on the phone stand-in.
using System.Text.RegularExpressions;
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

public class EventsTests
{
    /// <summary>
    /// Tests append paths such as /add/CODE or /events/100/agenda to build deep-link commands.
    /// </summary>
    const string Link = "link https://app.sample-host.example";

    /// <summary>
    /// Defaults to the account used by most tests. Other callers pass their own credentials.
    /// </summary>
    static DeviceSession LogIn(string email = "bob@example.org", string password = "bob12345") => DeviceSession.LogIn(email, password);

    static DeviceSession Summit() => LogIn().OpenSummit();

    // Taps the element whose whole line is the text (icon glyphs show as \uXXXX).
    static string Tap(DeviceSession d, string text)
    {
        var m = Regex.Match(d.Screen, @"^\[(\d+)\] " + Regex.Escape(text) + "$", RegexOptions.Multiline);
        // On a miss, the whole screen goes into the failure message.
        Assert.True(m.Success, $"no '{text}' on\n{d.Screen}");
        return d.Send("tap " + m.Groups[1].Value);
    }

    static void Alert(DeviceSession d, string text, string answer = "OK")
    {
        // Waits for the alert text, then answers with the given button, OK by default.
        d.WaitFor(text);
        d.Send("alert " + answer);
    }

    [Fact]
    public void Add_event_by_code_checks_blank_used_and_unknown_codes()
    {
        using var d = LogIn();
        d.Send("tap ADD EVENT");
        d.WaitFor("(AddEventCode)");
        // Go with an empty field is refused.
        d.Send("tap (Go)");
        Alert(d, "Error: This event code is not valid.");
        d.Send("type Enter WORKSHOP-USED");
        d.Send("enter Enter");
        Alert(d, "This event code has already been used.");
        d.Send("type Enter NOPE");
        d.Send("enter Enter");
        // The prefix ": " covers the invalid-code alert for an unknown code.
        Alert(d, ": This event code is not valid.");
        d.Send("type Enter workshop-once");
        d.Send("enter Enter");
        // A lower-case code is accepted, and for this closed event it opens the closed-event
        // screen.
        Assert.Contains("It was nice to see you at Closed Workshop Day.", d.WaitFor("(EventClosedScreen)"));
        d.Send("back");
        d.WaitFor("(MyEvneZaScreen)");
        d.Send("tap ADD EVENT");
        d.Send("type Enter SUMMIT");
        d.Send("tap (Go)");
        Assert.Contains("Two days of talks and workshops.", d.WaitFor("(LoadingEventPage)"));
    }

    [Fact]
    public void Code_link_shows_a_preview_and_joins_or_opens_an_added_event()
    {
        using var d = LogIn();
        d.Send(Link + "/add/NOSUCH");
        Assert.Contains("This event code is not valid.", d.WaitFor("(AddEventCodePreview)"));
        d.Send("back");
        d.Send(Link + "/add/MEETUPUSED");
        var used = d.WaitFor("(AddEventCodePreview)");
        Assert.Contains("MEMBERS MEETUP", used);
        Assert.Contains("This event code has already been used.", used);
        // A used code's preview shows the event but no Go button.
        Assert.DoesNotContain("(Go)", used);
        // A link with a different host and path form also opens the preview for a code.
        d.Send("link https://get.sample-host.example/MEETUP");
        d.WaitFor("(Go)");
        Assert.Contains("5 OCT 2030", d.Screen);
        d.Send("tap (Go)");
        d.WaitFor("LEAVE EVENT");
        d.Send(Link + "/add/SUMMIT");
        d.WaitFor("QR CODE");
        // A link to an event that was already added opens its home directly.
        Assert.Contains("(EventHome)", d.Screen);
    }

    [Fact]
    public void Home_shows_communities_events_and_the_archived_ones()
    {
        using var d = LogIn("alice@example.org", "alice123");
        var home = d.WaitFor("Archived events");
        // Checks the exact line order: communities first, then events, with the archived link
        // last.
        Assert.Matches(@"MY COMMUNITIES\n\[\d+\] Example Community \| 1 Jan - 31 Dec 2030\nMY EVENTS\n\[\d+\] Open Summit 2030 \| 10 Jun - 11 Jun 2030\n\[\d+\] Archived events", home);
        // The closed event appears only under the archived list.
        Assert.DoesNotContain("Closed Workshop Day", home);
        d.Send("tap Archived events");
        d.WaitFor("CLOSED WORKSHOP DAY | 15 SEP 2030 | LAB, DELFT");
        d.Send("tap CLOSED WORKSHOP DAY");
        Assert.Contains("The event closed on 15 Sep 2030.", d.WaitFor("(EventClosedScreen)"));
        d.Send("back");
        d.Send("back");
        d.Send("tap Example Community");
        d.WaitFor("Welcome to the community.");
    }

    [Fact]
    public void A_new_account_sees_the_add_event_hint_instead_of_tiles()
    {
        using var d = DeviceSession.Start();
        d.WaitFor("(StartupScreen)");
        d.Send("tap Register with e-mail");
        d.Send("type FIRST Nia");
        d.Send("type SURNAME Noor");
        d.Send("type E-MAIL nia@example.org");
        d.Send("tap [ ]");
        d.Send("tap (Register)");
        d.WaitFor("(RegistrationComplete)");
        d.Send("back");
        var home = d.WaitFor("Add an event with the code you received.");
        // With no events or communities, neither heading is shown, only the hint.
        Assert.DoesNotContain("MY EVENTS", home);
        Assert.DoesNotContain("MY COMMUNITIES", home);
    }

    [Fact]
    public void Notifications_open_their_target_and_are_marked_read()
    {
        using var d = LogIn();
        // Two unread notifications at the start. Opening one leaves 1, and opening the other
        // clears the count.
        d.WaitFor("2 | NOTIFICATIONS");
        d.Send("tap NOTIFICATIONS");
        Assert.Matches(@"\[2\] Members Meetup: join us in October\. \| Sun 12 Jan 2025 09:00\n\[3\] The programme is online\.", d.WaitFor("(NotificationsScreen)"));
        d.Send("tap The programme is online.");
        Assert.Contains("Programme published", d.WaitFor("(NewsDetailScreen)"));
        d.Send("back");
        d.WaitFor("(EventHome)");
        d.Send("back");
        d.WaitFor("1 | NOTIFICATIONS");
        d.Send("tap NOTIFICATIONS");
        d.Send("tap Members Meetup:");
        d.WaitFor("JOIN EVENT");
        d.Send("back");
        d.Send("back");
        // "] NOTIFICATIONS" at the end of a line means no count is shown any more.
        Assert.Matches(@"\] NOTIFICATIONS\n", d.WaitFor("(MyEvneZaScreen)"));
    }

    [Fact]
    public void Open_event_asks_the_required_question_then_shows_its_home()
    {
        using var d = LogIn();
        d.Send("tap Open Summit 2030");
        Assert.Contains("Two days of talks and workshops.", d.WaitFor("(LoadingEventPage)"));
        d.Send("tap Continue");
        d.WaitFor("What is your role?");
        d.Send("tap (Save)");
        // Saving without an answer raises the required alert. A developer option is then chosen
        // and saved.
        Alert(d, "This question is required.");
        d.Send("wait 1000");
        d.Send("tap Developer");
        d.Send("tap (Save)");
        var home = d.WaitFor("PROGRAMME");
        // Each home element, tab icon and section must be on screen once the question is answered.
        foreach (var part in new[] { "eventschedules.png", "event_qa.png", "Deelnemers_icon.png", "eventchat.png", "eventmeeting.png",
                     "EVENT INFO", "MAP", "QR CODE", "LEAVE EVENT", "PARTICIPANTS", "QUESTIONS", "Opening keynote" })
            Assert.Contains(part, home);
        d.Send("tap eventschedules.png");
        d.WaitFor("(ScheduleScreen)");
        d.Send("tap eventhome.png");
        d.WaitFor("(EventHome)");
        d.Send("back");
        d.WaitFor("(MyEvneZaScreen)");
        d.Send("tap Open Summit 2030");
        // Reopening the event goes straight to its home.
        d.WaitFor("(EventHome)");
    }

    [Fact]
    public void Join_leave_and_the_full_and_private_events()
    {
        using var d = LogIn();
        d.Send(Link + "/events/100/agenda");
        d.WaitFor("MASTERCLASS");
        d.Send("tap MASTERCLASS");
        d.WaitFor("(JoinEvent)");
        Tap(d, "\\uf087");
        Alert(d, "This event is full.");
        d.Send("back");
        d.Send("tap BOARD DINNER");
        var dinner = d.WaitFor("(This is a private event.)");
        // A private event offers code entry instead of a join button.
        Assert.DoesNotContain("JOIN EVENT", dinner);
        d.Send("tap Enter your code");
        d.WaitFor("(ExplainEventCodeCommunity)");
        d.Send("back");
        d.Send("back");
        d.Send("tap MEMBERS MEETUP");
        d.WaitFor("JOIN EVENT");
        Tap(d, "\\uf087");
        d.WaitFor("LEAVE EVENT");
        d.Send("tap EVENT INFO");
        d.WaitFor("(Leave event)");
        d.Send("tap (Leave event)");
        Alert(d, "Are you sure you want to leave?", "Yes");
        // After leaving, the info screen no longer offers to leave.
        Assert.DoesNotContain("(Leave event)", d.WaitFor("MEETING POINTS"));
        var home = d.Send("back");
        Assert.DoesNotContain("LEAVE EVENT", home);
        // Back on the event home, the leave button and the schedule icon are gone.
        Assert.DoesNotContain("(eventschedules.png)", home);
    }

    [Fact]
    public void Event_info_shows_location_meeting_points_ratings_site_and_sponsor()
    {
        using var d = Summit();
        d.Send("tap EVENT INFO");
        var info = d.WaitFor("RATINGS");
        // Description, venue name, street and city must appear as consecutive lines.
        Assert.Contains("The open summit.\nEXPO HALL\nMain Street 1\nUtrecht", info);
        d.Send("tap MEETING POINTS");
        Assert.Contains("Lounge\nBooth 12", d.WaitFor("(MeetingPointsScreen)"));
        d.Send("back");
        d.Send("tap RATINGS");
        d.WaitFor("How was the keynote?");
        d.Send("back");
        d.Send("tap WEBSITE");
        Assert.Contains("https://summit.example.org", d.WaitFor("(HyperLinkScreen)"));
        d.Send("back");
        d.Send("tap (image)");
        Assert.Contains("Globex Software", d.WaitFor("(SponsorDetailScreen)"));
    }

    [Fact]
    public void A_malformed_website_warns_and_an_event_without_code_has_no_qr()
    {
        using var d = LogIn();
        d.Send("tap ADD EVENT");
        d.Send("type Enter MEETUP");
        d.Send("tap (Go)");
        // An event joined by a code without a QR code shows no QR button.
        Assert.DoesNotContain("QR CODE", d.WaitFor("LEAVE EVENT"));
        d.Send("tap EVENT INFO");
        d.WaitFor("WEBSITE");
        d.Send("tap WEBSITE");
        Alert(d, "Warning: This web address is not valid.");
        // The malformed-website alert leaves the app on the event info screen.
        Assert.Contains("(EventInfo)", d.Screen);
    }

    [Fact]
    public void Exhibitor_map_search_and_category_filter()
    {
        using var d = Summit();
        d.Send("tap MAP");
        Assert.Contains("summit-hall.png", d.WaitFor("Stands"));
        d.Send("tap Stands");
        d.WaitFor("(ic_filter.png)\n");
        // Counts map pins as occurrences of their marker icon on the current screen.
        int Points() => Regex.Matches(d.Screen, "map_filter.png").Count;
        d.Send("type Search acme");
        d.Send("enter Search");
        Assert.Equal(1, Points());
        d.Send("type Search o");
        d.Send("enter Search");
        // "acme" leaves one pin, "o" two, and an empty search none.
        Assert.Equal(2, Points());
        d.Send("type Search ");
        Assert.Equal(0, Points());
        d.Send("tap (ic_filter.png)");
        d.WaitFor("HARDWARE | 1");
        d.Send("tap HARDWARE");
        d.WaitFor("(Show results (1))");
        d.Send("tap Show results");
        d.WaitFor("clear_icon.png");
        // The HARDWARE filter leaves one pin, with its category label shown.
        Assert.Equal(1, Points());
        Assert.Contains("Hardware", d.Screen);
        d.Send("tap clear_icon.png");
        // Clearing the filter removes the label.
        Assert.DoesNotContain("Hardware", d.Screen);
    }

    [Fact]
    public void Qr_code_is_encoded_from_the_event_code()
    {
        using var d = Summit();
        d.Send("tap QR CODE");
        // The QR image encodes the event code, which is also printed below it.
        Assert.Contains("(qr: SUMMIT)\nSUMMIT", d.WaitFor("(QRCodeScreen)"));
    }

    [Fact]
    public void Event_news_lists_items_and_opens_their_detail()
    {
        using var d = Summit();
        d.Send("tap 1 | NOTIFICATIONS");
        // Event news lists the newest items with their dates.
        Assert.Matches(@"\[2\] Workshop seats \| Sat 11 Jan 2025\n\[3\] The programme is online\.", d.WaitFor("(EventNews)"));
        d.Send("tap Workshop seats");
        Assert.Contains("Workshop A has only two seats.", d.WaitFor("(NewsDetailScreen)"));
        d.Send("back");
        d.Send("back");
        // A deep link opens a news item directly.
        d.Send(Link + "/events/101/news/1101");
        Assert.Contains("The programme for the summit is online.", d.WaitFor("(NewsDetailScreen)"));
        d.Send("back");
        // Back on the event home, the notification count is gone.
        Assert.Matches(@"\] NOTIFICATIONS\n", d.WaitFor("(EventHome)"));
    }

    [Fact]
    public void Community_agenda_lists_sub_events_and_joins_an_agenda_session()
    {
        using var d = LogIn();
        d.Send("tap Example Community");
        d.Send("tap Continue");
        d.WaitFor("Next | 10 Jun - 11 Jun 2030 | OPEN SUMMIT 2030");
        d.Send("tap (eventschedules.png)");
        // The schedule tab on a community raises a generic error alert.
        Alert(d, "! Error: Something went wrong. [OK]");
        d.Send("tap (eventhome.png)");
        Tap(d, "EVENTS");
        var upcoming = d.WaitFor("(EventListScreen)");
        // Upcoming events must appear in this order, one per line.
        Assert.Matches(@"\] OPEN SUMMIT 2030 .*\n.*CLOSED WORKSHOP DAY.*\n.*MEMBERS MEETUP.*\n.*MASTERCLASS.*\n.*BOARD DINNER.*\n.*ONLINE Q&A HOUR", upcoming);
        // "All events" must also list the online hour, as element 4.
        Assert.Matches(@"\[4\] ONLINE Q&A HOUR", d.Send("tap All events"));
        d.Send("tap ONLINE Q&A HOUR");
        d.WaitFor("(JoinEvent)");
        Assert.DoesNotContain("Enter room", d.Screen);
        Tap(d, "\\uf087");
        d.WaitFor("Enter room");
        Assert.Contains("\\uf164", d.Screen);
        d.Send("back");
        d.Send("back");
        d.Send("tap Next");
        Assert.Contains("(EventHome)", d.WaitFor("QR CODE"));
        d.Send("back");
        d.Send(Link + "/events/100/agenda/subevent/105");
        // A deep link to a private sub-event shows the private-event notice.
        d.WaitFor("(This is a private event.)");
        d.Send("back");
        Assert.Contains("Next | 10 Jun", d.WaitFor("(EventHome)"));
    }
}
