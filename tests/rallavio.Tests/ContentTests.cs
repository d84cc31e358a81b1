/*
 * End-to-end tests drive an app session with text commands (tap, type, alert, enter, back, wait,
 * offline, online) and assert on the text that Send, WaitFor, Screen and Output return. LogIn,
 * OpenSummit and OpenQuestions build on one another, so a test can start signed in, inside the
 * summit event, or on its question wall. Some tests first change backend state over HTTP, through
 * Api or Organiser, and then check how the app shows the change. Each test owns one session and
 * disposes it through its using declaration.
 */
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

// Questions, votes, forms and content.
public class ContentTests
{
    /// <summary>
    /// Each call returns a new session, and the calling test owns and disposes it.
    /// </summary>
    static DeviceSession LogIn() => DeviceSession.LogIn();

    /// <summary>
    /// Chains on LogIn, so summit tests start signed in with the event already open.
    /// </summary>
    static DeviceSession OpenSummit() => LogIn().OpenSummit();

    static string Photo()
    {
        // The fixed file name in the temp folder means every call overwrites the same file and
        // returns the same path.
        var path = Path.Combine(Path.GetTempPath(), "content-test.png");
        // Writes an embedded PNG so the photo picker has a real file. Callers send the returned
        // path as a command while the picker is waiting.
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGM4kWIERAwQCgAorgV5QuEn7gAAAABJRU5ErkJggg=="));
        return path;
    }

    static DeviceSession OpenQuestions()
    {
        // Opens the question wall and waits for a question known to be listed, so callers start
        // only once the list text is there.
        var d = OpenSummit();
        d.Send("tap event_qa.png");
        d.WaitFor("Where is lunch served?");
        return d;
    }

    [Fact]
    public void App_feedback_checks_each_group_then_thanks()
    {
        using var d = LogIn();
        d.Send("tap Help us improve");
        d.WaitFor("What can we improve?");
        // Next with the first group empty is refused before any field has been filled.
        Assert.Contains("Please check your answer.", d.Send("tap Next"));
        d.Send("type 4 Fewer taps");
        d.Send("tap Next");
        d.WaitFor("Your e-mail");
        d.Send("type 4 bob@example.org");
        // The e-mail is valid and the phone is not, so the error on Send can only come from the
        // phone field.
        d.Send("type 5 12ab");
        Assert.Contains("enter a valid phone number", d.Send("tap Send"));
        d.Send("type 5 +31612345678");
        d.Send("tap Send");
        // The thank-you text is checked only after the corrected number lets Send through.
        Assert.Contains("Thanks for helping us improve.", d.WaitFor("(ThankYouPage)"));
    }

    [Fact]
    public void Question_wall_tabs_subscription_and_search()
    {
        using var d = OpenQuestions();
        // Opening the Workshops tab must show that group's description and hide the lunch question
        // from the default tab.
        Assert.Contains("Do we need a laptop", d.Send("tap Workshops"));
        Assert.DoesNotContain("Where is lunch served?", d.Screen);
        Assert.Contains("For workshop participants.", d.Screen);
        d.Send("tap ic_more_horiz.png");
        d.WaitFor("Question groups");
        // Unticking the group in the settings list flips its box to "[ ]" and removes its tab from
        // the wall.
        Assert.Contains("[ ]", d.Send("tap [x]"));
        Assert.DoesNotContain("Workshops", d.Screen);
        d.Send("tap All");
        d.Send("tap search_icon.png");
        d.Send("type Search lunch");
        d.Send("enter Search");
        // A search for "lunch" must leave out the laptop question. Tapping the hit then opens its
        // answer screen.
        Assert.DoesNotContain("laptop", d.WaitFor("Search: lunch"));
        d.Send("tap served");
        d.WaitFor("(QuestionAnswerScreen)");
    }

    [Fact]
    public void Post_edit_and_delete_a_question_with_a_photo()
    {
        using var d = OpenQuestions();
        d.Send("tap Post a question");
        // Sending an empty question is refused. The alert is dismissed before the photo is
        // attached.
        Assert.Contains("Please enter a value.", d.Send("tap \\uf1d8"));
        d.Send("alert OK");
        d.Send("tap \\uf0c6");
        d.Send("alert Photo");
        // The image path is sent as the picker's answer.
        d.Send(Photo());
        d.WaitFor("(image)");
        d.Send("type 5 Is there parking?");
        d.Send("tap \\uf1d8");
        // The upload notice appears before the new question is listed.
        d.WaitFor("is uploading");
        d.Send("alert OK");
        d.WaitFor("Is there parking?");
        d.Send("tap parking");
        // The new question's screen must show the attached photo's address under /files/.
        Assert.Contains("/files/", d.WaitFor("(QuestionAnswerScreen)"));
        d.Send("tap \\uf040");
        d.WaitFor("(AddOrEditQuestionScreen)");
        d.Send("tap \\uf014");
        d.WaitFor("Delete this question?");
        d.Send("alert OK");
        // After the delete is confirmed, the question is gone from the wall.
        Assert.DoesNotContain("parking", d.WaitFor("(EventQuestionScreen)"));
        d.Send("tap served");
        d.Send("tap \\uf040");
        Assert.DoesNotContain("\\uf014", d.WaitFor("(AddOrEditQuestionScreen)"));
    }

    [Fact]
    public void Answer_a_question_then_edit_and_delete_the_answer()
    {
        using var d = OpenQuestions();
        d.Send("tap served");
        d.WaitFor("And there is coffee");
        d.Send("tap Reply");
        // An empty reply is refused the same way as an empty question.
        Assert.Contains("Please enter a value.", d.Send("tap \\uf1d8"));
        d.Send("alert OK");
        d.Send("type 2 Thanks, I found it.");
        d.Send("wait 1000");
        d.Send("tap \\uf1d8");
        // "3 answers" after one new reply means the question had two answers before.
        d.WaitFor("3 answers");
        d.Send("tap served");
        d.WaitFor("Thanks, I found it.");
        d.Send("tap Edit");
        d.Send("type 2 Found it in the foyer.");
        d.Send("tap \\uf1d8");
        d.WaitFor("(EventQuestionScreen)");
        d.Send("tap served");
        d.WaitFor("Found it in the foyer.");
        d.Send("tap Edit");
        d.Send("tap \\uf014");
        d.Send("alert OK");
        // Only the edited answer's line with its author is checked. Other answers on the screen do
        // not affect the assertion.
        Assert.DoesNotContain("foyer. | Bob", d.WaitFor("(QuestionAnswerScreen)"));
    }

    [Fact]
    public void A_reply_that_failed_offline_is_posted_on_retry_and_answerers_of_an_anonymous_question_get_a_group_invite()
    {
        using var d = LogIn();
        // Another account posts an answer through the API first, so the laptop question has one
        // answer before this session replies.
        using (var alice = d.Api("alice@example.org", "alice123"))
            alice.PostAsync("questions/502/answers", new StringContent("{\"content\":\"Yes, bring one.\"}", System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        d.OpenSummit();
        d.Send("tap event_qa.png");
        d.Send("tap laptop");
        d.WaitFor("Yes, bring one.");
        d.Send("tap Reply");
        d.Send("type 2 Me too.");
        d.Send("wait 1000");
        // While offline, the send fails with a "No connection" alert. Back online, the same send
        // button posts the reply, taking the count from 1 to 2.
        d.Send("offline");
        d.Send("tap \\uf1d8");
        d.WaitFor("No connection");
        d.Send("alert OK");
        d.Send("online");
        d.Send("wait 1000");
        d.Send("tap \\uf1d8");
        d.WaitFor("2 answers");
        d.Send("tap laptop");
        d.WaitFor("Me too.");
        d.Send("tap Group invite");
        // The invite screen must list the other answerer of this question.
        Assert.Contains("Alice Admin", d.WaitFor("(CreateInviteScreen)"));
    }

    [Fact]
    public void Like_a_question_see_who_liked_and_share()
    {
        using var d = OpenQuestions();
        d.Send("tap laptop");
        // Tapping the like control toggles the count: 0, then 1, then back to 0.
        d.WaitFor("(0 Likes)");
        d.Send("tap ()");
        d.WaitFor("(1 Like)");
        d.Send("wait 1000");
        d.Send("tap ()");
        d.WaitFor("(0 Likes)");
        d.Send("back");
        d.Send("tap served");
        // The lunch question already carries one like, and its liker list must name that
        // participant.
        d.Send("tap 1 Like");
        Assert.Contains("Carol Chen", d.WaitFor("(FavoriteParticipantsScreen)"));
        d.Send("back");
        d.Send("tap Share via X");
        // The share URL carries the question, event name and hashtag, URL-encoded: %20 is a space,
        // %3F is "?" and %23 is "#".
        Assert.Contains("twitter.com/share?text=Where%20is%20lunch%20served%3F%20at%20Open%20Summit%202030%20%23opensummit", d.WaitFor("(TwitterShareScreen)"));
    }

    [Fact]
    public void Required_profile_question_then_vote_results_and_questionnaire()
    {
        using var d = LogIn();
        d.Send("tap Open Summit 2030");
        d.Send("tap Continue");
        d.WaitFor("What is your role?");
        // Saving with no option ticked raises the required-question alert.
        Assert.Contains("This question is required.", d.Send("tap Save"));
        d.Send("alert OK");
        d.Send("tap [ ]");
        d.Send("wait 1000");
        d.Send("tap Save");
        d.WaitFor("(EventHome)");
        d.Send("tap Vote");
        d.WaitFor("Which workshop do you like best?");
        d.Send("tap [ ]");
        d.Send("tap Vote");
        // 66.7% and 33.3% are 2/3 and 1/3, so with this vote there are three votes in total, split
        // two to one.
        Assert.Contains("66.7%", d.WaitFor("33.3%"));
        d.Send("tap Next");
        d.WaitFor("Thank you for voting!");
        d.Send("back");
        d.Send("tap Questionnaire");
        d.WaitFor("What should we improve?");
        d.Send("type 2 More coffee");
        d.Send("tap Save");
        // The questionnaire confirms the save without showing any results.
        d.WaitFor("The results are not shown.");
        d.Send("tap Continue");
        d.Send("tap Profile");
        // The profile lists the answer chosen by the first "[ ]" for the required role question.
        Assert.Contains("What is your role? | Developer", d.WaitFor("(EnrichmentScreen)"));
    }

    [Fact]
    public void Vote_link_live_voting_results_graph_and_organiser_switching_question()
    {
        using var d = OpenSummit();
        d.Send("tap Live vote");
        // Tapping the tile by name opens a web link, not the voting.
        Assert.Contains("web: https://vote.example.org/summit", d.WaitFor("(HyperLinkScreen)"));
        d.Send("back");
        // More than one line can read "Live vote", so the element number of the last such line is
        // tapped to reach the voting itself.
        var live = System.Text.RegularExpressions.Regex.Matches(d.WaitFor("(EventHome)"), @"\[(\d+)\] Live vote").Last().Groups[1].Value;
        d.Send("tap " + live);
        d.WaitFor("Workshop poll");
        d.Send("tap Keynote poll");
        d.WaitFor("How do you travel to events?");
        // The first keynote-poll question is required, so saving with nothing ticked raises the
        // alert.
        Assert.Contains("This question is required.", d.Send("tap Save"));
        d.Send("alert OK");
        d.Send("tap [ ]");
        d.Send("wait 1000");
        d.Send("tap Save");
        // One non-zero bar beside two zero bars matches the single Train answer at 100%.
        Assert.Contains("(plot: 47x212 47x0 47x0)", d.WaitFor("Train, 100%"));

        // Switching live voting 1501 to question 1512 on the backend must move the app on to the
        // open-text question.
        Organiser(d, 1501, "{\"current_question\":1512}");
        d.WaitFor("One word for today?");
        d.Send("type 2 Inspiring");
        d.Send("tap Save");
        // After saving, the typed answer is listed next to the option to vote again.
        Assert.Contains("Inspiring", d.WaitFor("Vote for another answer"));
    }

    // The organiser changes a live voting's state on the backend, as the organiser's console would.
    static void Organiser(DeviceSession d, int voting, string state)
    {
        // A new client per call, rooted at the session's server and disposed on return.
        using var http = new HttpClient { BaseAddress = new Uri(d.Root) };
        // Signs in as the organiser and reads the reply body as JSON.
        var login = http.PostAsync("user/login", Json("{\"email\":\"alice@example.org\",\"password\":\"alice123\"}")).Result.Content.ReadAsStringAsync().Result;
        // The Public_key field of the login reply becomes a Token authorization header for the
        // state change.
        http.DefaultRequestHeaders.Add("Authorization", "Token " + System.Text.Json.JsonDocument.Parse(login).RootElement.GetProperty("Public_key").GetString());
        // Any non-success status on the state change fails the calling test.
        http.PostAsync($"livevotings/{voting}/state", Json(state)).Result.EnsureSuccessStatusCode();
    }

    static StringContent Json(string json) => new(json, System.Text.Encoding.UTF8, "application/json");

    [Fact]
    public void Exhibitors_search_filter_favourite_detail_and_mail_a_sponsor()
    {
        using var d = OpenSummit();
        d.Send("tap Exhibitors");
        d.WaitFor("Acme Devices");
        d.Send("type Search zzz");
        d.Send("enter Search");
        // A search that matches nothing must still show its query header.
        d.WaitFor("Search: zzz");
        d.Send("type Search soft");
        d.Send("enter Search");
        // "soft" must keep only the exhibitor whose name contains it.
        Assert.DoesNotContain("Acme", d.WaitFor("Globex Software"));
        d.Send("type Search ");
        // An empty search restores the full list. Above the Sponsors heading, exactly one
        // "favorite" marker must appear.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(d.WaitFor("Acme Devices").Split("Sponsors")[0], "favorite"));
        d.Send("tap ic_filter");
        // The filter screen counts one exhibitor in HARDWARE.
        Assert.Contains("HARDWARE | 1", d.WaitFor("(ExhibitorListFilterScreen)"));
        d.Send("tap HARDWARE");
        d.Send("tap Show results");
        Assert.DoesNotContain("Globex", d.WaitFor("Acme Devices"));
        // The filter is cleared before the Startup alley category is opened.
        d.Send("tap clear_icon");
        d.Send("tap Startup alley");
        d.WaitFor("Tiny Robots");
        d.Send("back");
        d.Send("tap Globex");
        d.WaitFor("(SponsorDetailScreen)");
        // The sponsor page lists its linked workshop and contact person.
        Assert.Contains("Workshop A: Data cleaning", d.WaitFor("Carol Chen"));
        d.Send("tap (favorite.png)");
        d.WaitFor("favorite_active.png");
        d.Send("tap SEND E-MAIL");
        // Send with an empty subject is refused. After the subject and body are filled in, Send
        // succeeds.
        Assert.Contains("The subject cannot be empty.", d.Send("tap Send"));
        d.Send("alert ok");
        d.Send("type 2 Demo request");
        d.Send("type 3 Can we see the product?");
        d.Send("wait 1000");
        Assert.Contains("Sent successfully.", d.Send("tap Send"));
    }

    [Fact]
    public void Event_buttons_banner_and_web_pages()
    {
        using var d = OpenSummit();
        d.Send("tap VENUE GUIDE");
        // Event buttons open their configured web address in the in-app browser.
        Assert.Contains("web: https://venue.example.org/guide", d.WaitFor("(HyperLinkScreen)"));
        d.Send("back");
        d.Send("tap ASK THE SPEAKERS");
        d.WaitFor("(EventQuestionScreen)");
        d.Send("back");
        d.Send("tap ROBOT LAB TOUR");
        d.WaitFor("robots.example.org/tour");
        // A web page opened from the event can be favourited.
        Assert.Contains("favorite_active.png", d.Send("tap (favorite.png)"));
        d.Send("back");
        d.Send("tap WORKSHOP SIGN-UP");
        // A button with a malformed address shows an alert, and dismissing it returns to the event
        // home.
        d.WaitFor("This web address is not valid.");
        d.Send("alert OK");
        d.WaitFor("(EventHome)");
        d.Send("tap (image)");
        Assert.Contains("Globex Software", d.WaitFor("(SponsorDetailScreen)"));
    }

    [Fact]
    public void Contact_request_checked_group_by_group_kept_as_draft_then_sent()
    {
        using var d = OpenSummit();
        d.Send("tap icon_knop");
        d.WaitFor("(FormChoiceScreen)");
        d.Send("tap Contact");
        d.WaitFor("Name*");
        // Next with the first group empty is refused.
        Assert.Contains("Please check your answer.", d.Send("tap Next"));
        d.Send("type 4 Bob Builder");
        d.Send("type 5 bob@example");
        // An address without a dot in its domain part is rejected; the full address passes.
        Assert.Contains("enter a valid e-mail address", d.Send("tap Next"));
        d.Send("type 5 bob@example.org");
        d.Send("tap Next");
        d.WaitFor("Number of people*");
        d.Send("back");
        d.Send("back");
        d.WaitFor("(EventHome)");
        d.Send("tap icon_knop");
        // Leaving the form halfway keeps it as a draft, labelled with the first group's answers.
        d.WaitFor("Bob Builder, bob@example.org | Draft");
        d.Send("tap Draft");
        d.WaitFor("Number of people*");
        d.Send("type 4 many");
        // A non-numeric value in the number field is refused on Send.
        Assert.Contains("Input error", d.Send("tap Send"));
        d.Send("type 4 3");
        d.Send("type 5 A guided tour");
        d.Send("tap Send");
        Assert.Contains("We will get back to you.", d.WaitFor("(ThankYouPage)"));
    }

    [Fact]
    public void Remove_a_photo_in_the_editor_play_a_video_and_cancel_an_upload()
    {
        using var d = OpenQuestions();
        d.Send("tap Post a question");
        d.Send("tap \\uf0c6");
        d.Send("alert Photo");
        d.Send(Photo());
        d.Send("type 5 Is there parking?");
        d.Send("tap \\uf1d8");
        d.WaitFor("is uploading");
        d.Send("alert OK");
        d.Send("tap parking");
        d.Send("tap \\uf040");
        // Tapping the stored photo in the editor opens it full screen, and the trash glyph removes
        // it from the question.
        d.Send("tap /files/");
        d.WaitFor("(FullImageView)");
        d.Send("tap \\uf1f8");
        Assert.DoesNotContain("/files/", d.WaitFor("(AddOrEditQuestionScreen)"));
        d.Send("back");
        d.Send("back");
        d.Send("tap recording");
        d.Send("tap \\uf144");
        d.WaitFor("(FullImageView)");
        // Playback is checked in the session's Output log, not on the screen, using the server
        // Root as the URL prefix.
        Assert.Contains("[media] playing " + d.Root + "/files/talk-teaser", d.Output);
        d.Send("back");
        d.Send("tap talk-recording");
        // A video still uploading shows a notice, and cancelling the upload returns to the wall.
        Assert.Contains("Your video is being uploaded.", d.WaitFor("(FullImageView)"));
        d.Send("tap Cancel Upload");
        d.WaitFor("(EventQuestionScreen)");
    }

    [Fact]
    public void Question_search_matches_content_and_named_askers_but_never_an_anonymous_asker()
    {
        using var d = OpenQuestions();
        d.Send("tap search_icon.png");
        // Each tuple is a query, text that must appear and text that must not. Both asker-name
        // queries hide the laptop question, while a query on its own text finds it.
        foreach (var (query, shown, hidden) in new[] { ("Chen", "recording", "laptop"), ("laptop", "laptop", "recording"), ("Builders", "served", "laptop") })
        {
            d.Send("type Search " + query);
            d.Send("enter Search");
            Assert.DoesNotContain(hidden, d.WaitFor(shown));
            // Clearing and reopening search resets the field before the next query.
            d.Send("tap clear_icon");
            d.Send("tap search_icon.png");
        }
    }

    [Fact]
    public void A_vote_is_cast_once_then_shows_results_and_only_optional_questions_offer_skip()
    {
        using var d = LogIn();
        d.Send("tap Open Summit 2030");
        d.Send("tap Continue");
        // The required role question offers no Skip.
        Assert.DoesNotContain("(Skip)", d.WaitFor("What is your role?"));
        d.Send("tap [ ]");
        d.Send("tap Save");
        d.WaitFor("(EventHome)");
        d.Send("tap Vote");
        // The optional vote question does offer Skip.
        Assert.Contains("(Skip)", d.WaitFor("Which workshop do you like best?"));
        d.Send("tap [ ]");
        d.Send("tap Vote");
        d.WaitFor("33.3%");
        d.Send("back");
        d.Send("tap Vote");
        // A second visit reports the earlier vote and shows no option boxes.
        Assert.DoesNotContain("[ ]", d.WaitFor("You have already voted."));
        d.Send("tap View results");
        d.WaitFor("Which workshop do you like best?");
    }

    [Fact]
    public void Live_voting_opens_the_only_open_session_directly_and_alerts_when_none_is_open()
    {
        using var d = OpenSummit();
        // The live vote tile's number is read once from the home screen and reused for both taps.
        var live = "tap " + System.Text.RegularExpressions.Regex.Matches(d.Screen, @"\[(\d+)\] Live vote").Last().Groups[1].Value;
        // With 1503 closed and 1501 open, the tap must go straight into the voting.
        Organiser(d, 1503, "{\"is_open\":false}");
        d.Send(live);
        d.WaitFor("How do you travel to events?");
        d.Send("back");
        // With 1501 closed as well, no session is open, so the same tap ends in an alert.
        Organiser(d, 1501, "{\"is_open\":false}");
        d.WaitFor("(EventHome)");
        d.Send("wait 1000");
        d.Send(live);
        d.WaitFor("No Live votings open!");
    }

    [Fact]
    public void A_form_group_waits_for_its_proceed_condition_and_a_draft_is_deleted_only_when_confirmed()
    {
        using var d = OpenSummit();
        d.Send("tap icon_knop");
        d.Send("tap Contact");
        d.WaitFor("Name*");
        d.Send("type 4 Ann");
        d.Send("type 5 ann@example.org");
        d.Send("tap Next");
        d.WaitFor("Number of people*");
        d.Send("type 4 2");
        // A count alone does not satisfy the group. Send is refused until the need is described.
        Assert.Contains("Tell us what you need.", d.Send("tap Send"));
        d.Send("back");
        d.Send("back");
        d.WaitFor("(EventHome)");
        d.Send("tap icon_knop");
        d.WaitFor("Ann, ann@example.org | Draft");
        // The trash glyph asks for confirmation. "No" keeps the draft and "Yes" removes it.
        d.Send("tap \\uf1f8");
        d.Send("alert No");
        Assert.Contains("Ann, ann@example.org", d.WaitFor("(RequestListScreen)"));
        d.Send("tap \\uf1f8");
        Assert.DoesNotContain("Ann, ann@example.org", d.Send("alert Yes"));
    }

    [Fact]
    public void The_feedback_form_resumes_an_unfinished_answer_and_starts_afresh_after_sending()
    {
        using var d = LogIn();
        d.Send("tap Help us improve");
        d.WaitFor("What can we improve?");
        d.Send("type 4 Fewer taps");
        d.Send("tap Next");
        d.WaitFor("Your e-mail");
        d.Send("back");
        d.WaitFor("(MyEvneZaScreen)");
        d.Send("tap Help us improve");
        // Going back mid-form and reopening it resumes at the second group, not the first.
        Assert.DoesNotContain("What can we improve?", d.WaitFor("Your e-mail"));
        d.Send("type 4 bob@example.org");
        d.Send("tap Send");
        d.WaitFor("(ThankYouPage)");
        d.Send("tap Continue");
        d.Send("tap Help us improve");
        // After a send, reopening the form starts again at the first group.
        d.WaitFor("What can we improve?");
    }
}
