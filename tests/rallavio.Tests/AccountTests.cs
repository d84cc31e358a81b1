/*
 * Drives the app on a device session through its account flows (info pages, registration by e-mail
 * and LinkedIn, log in, password reset and change, organiser sign-up, profile edits, privacy and
 * data deletion) by sending text commands and asserting on the screen text and output they return.
 * Each test opens its own session through Start, LogIn or Profile, and each of these waits for its
 * named screen before handing the session over. Alert answers pop-ups and then pauses, so the next
 * tap lands after the buttons' guard. Server and JpegSize check results on the backend over HTTP
 * rather than in the app, and Png writes the picture that the photo test picks.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

// Account, profile and settings.
public class AccountTests
{
    /// <summary>
    /// A web command that sends page 2 to the test server's LinkedIn authorize endpoint, with the
    /// oauth_success redirect and the state fixed at s; {0} takes the session's Root, and {1} to
    /// {3} take the e-mail, first name and last name that the fake LinkedIn reports back.
    /// </summary>
    const string LinkedIn = "web 2 {0}/linkedin/authorize?redirect_uri=https%3A%2F%2Fapi.eventapp.example%2Foauth_success&state=s&email={1}&first_name={2}&last_name={3}";

    static DeviceSession Start()
    {
        var d = DeviceSession.Start();
        // Tests begin only once the startup screen is up, so their first tap finds its button.
        d.WaitFor("(StartupScreen)");
        return d;
    }

    /// <summary>
    /// Logs in through the harness with Bob's account by default and returns once MyEvneZaScreen
    /// shows.
    /// </summary>
    static DeviceSession LogIn(string email = "bob@example.org", string password = "bob12345") => DeviceSession.LogIn(email, password, "(MyEvneZaScreen)");

    static DeviceSession Profile(string email = "bob@example.org", string password = "bob12345")
    {
        var d = LogIn(email, password);
        // Tab 4 of the logged-in home opens the profile, as the wait for UserProfile below
        // confirms.
        d.Send("tap 4");
        d.WaitFor("(UserProfile)");
        return d;
    }

    // Answers the alert that holds the text, waiting out the one-second guard of the app's buttons.
    static void Alert(DeviceSession d, string text, string answer = "OK")
    {
        d.WaitFor(text);
        d.Send("alert " + answer);
        d.Send("wait 1100");
    }

    // The user's stored profile as the server holds it.
    static JsonNode Server(DeviceSession d, string email, string password)
    {
        using var http = new HttpClient { BaseAddress = new Uri(d.Root) };
        // Logs in over HTTP to get the user's key and id; a wrong address or password leaves these
        // empty and the later calls fail.
        var me = JsonNode.Parse(http.PostAsJsonAsync("/user/login", new { email, password }).Result.Content.ReadAsStringAsync().Result);
        // Requests to /users need the key sent as a Token authorization header.
        http.DefaultRequestHeaders.Add("Authorization", "Token " + me["Public_key"]);
        return JsonNode.Parse(http.GetStringAsync("/users/" + me["Id"]).Result);
    }

    static string Png(int width, int height)
    {
        // Builds one PNG chunk: the data length, then the type and data, then a CRC-32 over the
        // type and data, each number as four big-endian bytes.
        static byte[] Chunk(string type, byte[] data)
        {
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint c = ~0u;
            foreach (var b in body)
            {
                c ^= b;
                // Bitwise CRC-32 with the reflected polynomial: 0u - (c & 1) is all ones when the
                // low bit is set and zero otherwise, so the polynomial is XORed in only on a set
                // bit.
                for (int k = 0; k < 8; k++) c = c >> 1 ^ 0xEDB88320u & 0u - (c & 1);
            }
            byte[] Be(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
            // The length field counts the data alone, not the type, and the CRC register is
            // inverted at the end.
            return [.. Be((uint)data.Length), .. body, .. Be(~c)];
        }
        var raw = new MemoryStream();
        // leaveOpen is true so that raw can still be read after the zlib stream is disposed, which
        // flushes the compressed rows into it.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < height; y++)
                z.Write([0, .. Enumerable.Repeat<byte>(200, width * 3)]);
        // Width and height go in as four big-endian bytes with the top two zero, so sizes up to
        // 65535; then bit depth 8, colour type 2 (RGB) and no interlace.
        byte[] header = [0, 0, (byte)(width >> 8), (byte)width, 0, 0, (byte)(height >> 8), (byte)height, 8, 2, 0, 0, 0];
        // The name holds the size, so a second call with the same size overwrites the same temp
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"account-{width}x{height}.png");
        File.WriteAllBytes(path, [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", header), .. Chunk("IDAT", raw.ToArray()), .. Chunk("IEND", [])]);
        return path;
    }

    static (int Width, int Height) JpegSize(string url)
    {
        using var http = new HttpClient();
        var b = http.GetByteArrayAsync(url).Result;
        // Walks the JPEG segments from just after the start marker: each begins with a marker byte
        // pair and a two-byte length that counts itself, so the next segment is 2 + length bytes
        // on.
        for (int i = 2; i + 8 < b.Length; i += 2 + (b[i + 2] << 8 | b[i + 3]))
            if (b[i + 1] is 0xC0 or 0xC2)
                return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
        // A picture with no such frame gives (0, 0), which fails the size assertion in the photo
        // test.
        return default;
    }

    [Fact]
    public void About_support_terms_privacy_and_debug_info()
    {
        using var d = Start();
        d.Send("tap eventinfo.png");
        d.WaitFor("(ExplainRallaVio)");
        // SUPPORT opens the support page as a web screen; CONTACT SUPPORT below goes out as a
        // mailto link in the device output instead.
        Assert.Contains("web: https://www.example.com/support", d.Send("tap SUPPORT"));
        d.Send("back");
        d.Send("tap CONTACT SUPPORT");
        Assert.Contains("[open] mailto:support@example.com", d.Output);
        Assert.Contains("(UserAgreement)", d.Send("tap TERMS OF USE"));
        d.Send("back");
        Assert.Contains("(PrivacyPolicy)", d.Send("tap PRIVACY STATEMENT"));
        d.Send("back");
        var debug = d.Send("tap \\uf0e4");
        Assert.Contains("(DebugInfoPage)", debug);
        // The debug page lists push preference as true for a fresh install.
        Assert.Contains("Push preference\ntrue", debug);
    }

    [Fact]
    public void An_address_in_use_offers_log_in_set_password_or_register_anyway()
    {
        using var d = Start();
        d.Send("tap Register with e-mail");
        d.Send("type FIRST Bo");
        d.Send("type SURNAME Builder");
        d.Send("type E-MAIL bob@example.org");
        // Ticks the terms box so that the only problem left is the address already in use.
        d.Send("tap [ ]");
        d.Send("tap (Register)");
        d.WaitFor("(AccountExistsPopup)");
        Assert.Contains("(Log in with e-mail)", d.Screen);
        d.Send("tap REGISTER ANYWAY");
        // Backing out of the are-you-sure alert returns to the account-exists pop-up rather than
        // registering.
        Alert(d, "Are you sure", "Back");
        Assert.Contains("(AccountExistsPopup)", d.Screen);
        d.Send("tap Set a password");
        // Setting a password carries the address over to the reset screen.
        Assert.Contains("E-mail address: bob@example.org", d.WaitFor("(ForgetPassword)"));
    }

    [Fact]
    public void Register_asks_for_each_name_a_valid_address_and_the_terms()
    {
        using var d = Start();
        d.Send("tap Register with e-mail");
        d.Send("tap (Register)");
        // The form is checked one field at a time, in the order first name, surname, address and
        // terms, and each tap reports only the first gap.
        Alert(d, "Please enter your first name.");
        d.Send("type FIRST Ann");
        d.Send("tap (Register)");
        Alert(d, "Please enter your surname.");
        d.Send("type SURNAME Lee");
        // An address without a dot after the @ counts as invalid.
        d.Send("type E-MAIL ann.lee@example");
        d.Send("tap (Register)");
        Alert(d, "Please enter a valid e-mail address.");
        d.Send("type E-MAIL ann.lee@example.org");
        d.Send("tap (Register)");
        Alert(d, "Please accept the terms of use");
        Assert.Contains("(RegisterScreen)", d.Screen);
    }

    [Fact]
    public void Linkedin_registers_a_new_user_who_confirms_their_details()
    {
        using var d = Start();
        d.Send("tap Register with LinkedIn");
        d.WaitFor("(LinkedinRegistrationPage)");
        d.Send(string.Format(LinkedIn, d.Root, "lina@example.org", "Lina", "Link"));
        // A new LinkedIn user lands on a confirmation screen that shows the names LinkedIn sent.
        Assert.Contains("Lina Link", d.WaitFor("(ConfirmLinkedinDetailsScreen)"));
        d.Send("tap 2");
        d.WaitFor("(changeEmail)");
        d.Send("type New lina.link@example.org");
        // The confirmation differs by one letter, so Save must refuse it.
        d.Send("type Confirm lina.lnk@example.org");
        d.Send("tap Save");
        Alert(d, "The e-mail addresses do not match.");
        d.Send("type Confirm lina.link@example.org");
        d.Send("tap Save");
        Assert.Contains("lina.link@example.org", d.WaitFor("(ConfirmLinkedinDetailsScreen)"));
        d.Send("tap Continue");
        d.WaitFor("(RegistrationComplete)");
    }

    [Fact]
    public void Linkedin_without_a_code_offers_retry_a_used_code_fails_and_a_known_account_logs_in()
    {
        using var d = Start();
        d.Send("tap Register with LinkedIn");
        d.WaitFor("(LinkedinRegistrationPage)");
        // A redirect with an error and no code raises an alert whose Retry reloads the authorize
        // page.
        d.Send("web 2 https://api.eventapp.example/oauth_success?error=user_cancelled");
        Alert(d, "Something went wrong during login", "Retry");
        Assert.Contains("/linkedin/authorize?", d.Screen);
        // The server rejects the code "used", and its message reaches the user.
        d.Send("web 2 https://api.eventapp.example/oauth_success?code=used");
        Alert(d, "invalid or used authorization code");
        d.Send("back");
        d.Send("tap Log in");
        d.Send("tap Log in with LinkedIn");
        d.WaitFor("(LinkedinLoginPage)");
        d.Send(string.Format(LinkedIn, d.Root, "carol@example.org", "Carol", "Chen"));
        d.WaitFor("(MyEvneZaScreen)");
        // Carol already has an account, so LinkedIn logs her in without the confirmation screen.
        Assert.DoesNotContain("ConfirmLinkedinDetailsScreen", d.Output);
    }

    [Fact]
    public void Log_in_checks_fields_address_password_and_forced_reset()
    {
        using var d = Start();
        d.Send("tap Log in");
        d.Send("tap (Log in)");
        // With both fields empty the form reports a missing field before it checks the address.
        Alert(d, "All fields are required.");
        d.Send("type E-MAIL bob@example");
        d.Send("type PASSWORD bob12345");
        d.Send("tap (Log in)");
        Alert(d, "Please enter a valid e-mail address.");
        d.Send("type E-MAIL bob@example.org");
        d.Send("type PASSWORD bob54321");
        d.Send("tap (Log in)");
        Alert(d, "Invalid e-mail address or password.");
        d.Send("type E-MAIL dave@example.org");
        d.Send("type PASSWORD dave1234");
        d.Send("tap (Log in)");
        // Dave's password is right, but his account must reset its password before logging in.
        Alert(d, "You must reset your password.");
        // The spaces around the address are there to show that log in still works with them
        // present.
        d.Send("type E-MAIL  bob@example.org ");
        d.Send("type PASSWORD bob12345");
        d.Send("tap (Log in)");
        Assert.Contains("Open Summit 2030", d.WaitFor("(MyEvneZaScreen)"));
    }

    [Fact]
    public void Forgot_password_checks_the_address_and_resets_the_password()
    {
        using var d = Start();
        d.Send("tap Log in");
        d.Send("type E-MAIL nobody@example.org");
        d.Send("tap FORGOT PASSWORD?");
        Assert.Contains("E-mail address: nobody@example.org", d.WaitFor("(ForgetPassword)"));
        d.Send("tap Submit");
        Alert(d, "This e-mail address was not found.");
        // Clearing field 2 gives the all-fields-required alert rather than a lookup.
        d.Send("type 2 ");
        d.Send("tap Submit");
        Alert(d, "All fields are required.");
        d.Send("type 2 dave@example.org");
        d.Send("tap Submit");
        Alert(d, "We have sent you an e-mail to reset your password.");
        d.WaitFor("(LoginWithEmail)");
        d.Send("type E-MAIL dave@example.org");
        d.Send("type PASSWORD dave1234");
        d.Send("tap (Log in)");
        // After a reset request, Dave's old password no longer works.
        Alert(d, "Invalid e-mail address or password.");
    }

    [Fact]
    public void Organiser_account_form_marks_each_mistake_then_thanks()
    {
        using var d = Start();
        d.Send("tap eventinfo.png");
        d.Send("tap ORGANISE YOUR OWN EVENT");
        // A visitor who is not logged in gets the demo link with empty name and address
        // parameters.
        Assert.Contains("web: https://www.example.com/demo?first_name=&last_name=&email=", d.Send("tap Help me get started"));
        d.Send("back");
        d.Send("tap I'll do it myself");
        d.Send("tap Create an organiser account");
        d.WaitFor("(RegisterOrganizerScreen)");
        // An empty form marks the first-name field in red instead of raising an alert.
        Assert.Contains("FIRST NAME:  (red)", d.Send("tap (Register)"));
        d.Send("type FIRST Olga");
        d.Send("type SURNAME Org");
        d.Send("type E-MAIL alice@example.org");
        d.Send("type 5 secret12");
        d.Send("type 6 secret13");
        // Waits out the one-second guard before tapping Register again.
        d.Send("wait 1100");
        var s = d.Send("tap (Register)");
        // Mismatched passwords mark both password fields.
        Assert.Contains("PASSWORD: ******** (red)", s);
        Assert.Contains("REPEAT PASSWORD: ******** (red)", s);
        d.Send("type 6 secret12");
        d.Send("wait 1100");
        Assert.Contains("[ ] (red)", d.Send("tap (Register)"));
        d.Send("tap [ ]");
        d.Send("wait 1100");
        d.Send("tap (Register)");
        Assert.Contains("E-MAIL ADDRESS: alice@example.org (red)", d.WaitFor("already registered"));
        d.Send("type E-MAIL olga@example.org");
        d.Send("wait 1100");
        d.Send("tap (Register)");
        Assert.Contains("Your organiser account has been created.", d.WaitFor("(ThankYouPage)"));
        // Logging in over HTTP with the new account proves the server created it with the surname
        // given.
        Assert.Equal("Org", (string)Server(d, "olga@example.org", "secret12")["Last_name"]);
    }

    [Fact]
    public void Upgrade_to_organiser_then_already_organiser()
    {
        using var d = LogIn();
        d.Send("tap ORGANISE YOUR OWN EVENT");
        // A logged-in user's demo link is prefilled with their names, and the @ in the address is
        // encoded as %40.
        Assert.Contains("first_name=Bob&last_name=Builder&email=bob%40example.org", d.Send("tap Help me get started"));
        d.Send("back");
        d.Send("tap I'll do it myself");
        d.Send("tap Upgrade to organiser");
        Assert.Contains("now an organiser account", d.WaitFor("(ThankYouPage)"));
        d.Send("back");
        d.Send("tap ORGANISE YOUR OWN EVENT");
        d.Send("tap I'll do it myself");
        d.Send("tap Upgrade to organiser");
        // A second upgrade attempt reports that the account is already an organiser.
        d.WaitFor("You are already an organiser.");
    }

    [Fact]
    public void Social_links_open_outside_and_the_store_opens_nothing()
    {
        using var d = LogIn();
        d.Send("tap \\uf005");
        d.Send("tap \\uf0e1");
        d.Send("tap \\uf167");
        d.Send("tap \\uf0ac");
        // Each icon tap either prints an [open] line with its link or, for the store, a note that
        // nothing was opened.
        Assert.Contains("[store review] not opened here", d.Output);
        Assert.Contains("[open] https://www.example.com/linkedin", d.Output);
        Assert.Contains("[open] https://www.example.com/youtube", d.Output);
        Assert.Contains("[open] https://www.example.com/\n", d.Output);
    }

    [Fact]
    public void Edit_profile_change_email_and_language()
    {
        using var d = Profile();
        d.Send("tap EDIT PROFILE");
        // Emptying field 2 makes Save refuse the profile for lacking a first name.
        d.Send("type 2 ");
        d.Send("tap Save");
        Alert(d, "Please enter your first name.");
        d.Send("type 2 Robert");
        d.Send("tap Save");
        Alert(d, "Your profile has been saved.");
        Assert.Contains("Robert Builder", d.WaitFor("(UserProfile)"));
        d.Send("tap CHANGE E-MAIL");
        d.Send("type New alice@example.org");
        d.Send("type Confirm alice@example.org");
        d.Send("tap Save");
        Alert(d, "This e-mail address is already in use.");
        d.Send("type New BOB@example.org");
        d.Send("type Confirm BOB@example.org");
        d.Send("tap Save");
        Alert(d, "The new e-mail address is the same as the current one.");
        d.Send("type New rob@example.org");
        d.Send("type Confirm rob@example.org");
        d.Send("tap Save");
        d.WaitFor("(UserProfile)");
        d.Send("tap LANGUAGE");
        d.Send("tap DEUTSCH");
        d.WaitFor("MEINE KONTAKTE");
        // The new address logs in with the old password, and the server holds both the new first
        // name and the German language code.
        var me = Server(d, "rob@example.org", "bob12345");
        Assert.Equal(("Robert", "de"), ((string)me["First_name"], (string)me["Language_code"]));
    }

    [Fact]
    public void A_picked_photo_is_resized_and_uploaded_and_a_non_picture_is_refused()
    {
        var text = Path.Combine(Path.GetTempPath(), "account-notes.txt");
        File.WriteAllText(text, "not a picture");
        using var d = Profile();
        // The photo menu for Bob also offers to connect LinkedIn.
        Assert.Contains("Connect LinkedIn", d.Send("tap PHOTO"));
        d.Send("tap Choose photo");
        // Answers the file picker with a text file, which the app cannot read as a picture.
        d.Send(text);
        Alert(d, "Error: Object reference not set");
        d.Send("tap Choose photo");
        d.Send(Png(3000, 2200));
        d.WaitFor("(UserProfile)");
        // The picked 3000 by 2200 PNG is stored as a JPEG of 1500 by 1100, half of each side.
        Assert.Equal((1500, 1100), JpegSize((string)Server(d, "bob@example.org", "bob12345")["Image_url"]));
    }

    [Fact]
    public void Change_password_checks_old_length_and_repeat_then_log_out_and_in()
    {
        using var d = Profile();
        d.Send("tap CHANGE PASSWORD");
        d.Send("type 2 bob54321");
        d.Send("tap Continue");
        // The current password is checked by the server before the new one can be entered.
        Alert(d, "The password is not correct.");
        d.Send("type 2 bob12345");
        // Going offline with the right password gives a no-connection alert; going back online and
        // tapping again succeeds.
        d.Send("offline");
        d.Send("tap Continue");
        Alert(d, "No connection");
        d.Send("online");
        d.Send("tap Continue");
        d.WaitFor("(ChangePassword)");
        d.Send("type New short123");
        d.Send("type Repeat short123");
        d.Send("tap Save");
        // short123 has 8 characters, under the 12 required.
        Alert(d, "at least 12 characters");
        d.Send("type New longpassword12");
        d.Send("type Repeat longpassword13");
        d.Send("tap Save");
        Alert(d, "The passwords do not match.");
        d.Send("type Repeat longpassword12");
        d.Send("tap Save");
        Alert(d, "Your password has been changed.");
        d.WaitFor("(UserProfile)");
        d.Send("tap LOG OUT");
        d.WaitFor("(StartupScreen)");
        d.Send("tap Log in");
        d.Send("type E-MAIL bob@example.org");
        d.Send("type PASSWORD longpassword12");
        d.Send("tap (Log in)");
        // Only the new password logs in after logging out.
        d.WaitFor("(MyEvneZaScreen)");
    }

    [Fact]
    public void Privacy_settings_linkedin_connect_event_questions_and_community_data()
    {
        using var d = Profile();
        d.Send("tap PRIVACY SETTINGS");
        d.Send("tap 7");
        d.Send("tap 10");
        d.Send("tap Save");
        d.WaitFor("(UserProfile)");
        var privacy = d.Send("tap PRIVACY SETTINGS");
        // After saving, the event's privacy option 7 is ticked and notifications option 10 is
        // unticked.
        Assert.Contains("Open Summit 2030 | 10 - 11 Jun 2030\n[7] [x]", privacy);
        Assert.Contains("Notifications\n[10] [ ]", privacy);
        d.Send("back");
        d.Send("tap CONNECT LINKEDIN");
        d.WaitFor("(LinkedinLoginPage)");
        // Connecting LinkedIn with other names and another address leaves the profile name as it
        // was and offers an update from LinkedIn instead.
        d.Send(string.Format(LinkedIn, d.Root, "bob.li@example.org", "Bobby", "Li"));
        d.WaitFor("(MyEvneZaScreen)");
        d.Send("tap 4");
        Assert.Contains("Bob Builder", d.WaitFor("UPDATE FROM LINKEDIN"));
        d.Send("tap Open Summit 2030");
        // Opening the event from the profile shows its question, such as the role.
        d.WaitFor("What is your role?");
        d.Send("back");
        d.Send("tap DELETE MY DATA");
        d.Send("tap Community");
        d.Send("tap Example Community");
        d.Send("tap Yes, permanently");
        d.WaitFor("Select a community");
        // After deleting the community data, the community is gone from the list.
        Assert.DoesNotContain("Example Community", d.Screen);
    }

    [Fact]
    public void Delete_a_past_event_then_the_account()
    {
        using var d = Profile("fay@example.org", "fay12345");
        d.Send("tap DELETE MY DATA");
        d.Send("tap Event");
        // Fay has two past events to choose from, and Cancel on the first prompt deletes nothing.
        d.WaitFor("Spring Meetup 2024");
        d.Send("tap Autumn Forum 2024");
        d.Send("tap Cancel");
        d.Send("tap Autumn Forum 2024");
        d.Send("tap Yes, permanently");
        d.WaitFor("(DeleteEventSelectScreen)");
        Assert.Contains("Spring Meetup 2024", d.Screen);
        Assert.DoesNotContain("Autumn Forum 2024", d.Screen);
        d.Send("back");
        d.Send("tap My account");
        d.Send("tap Yes, permanently");
        d.WaitFor("(StartupScreen)");
        d.Send("tap Log in");
        d.Send("type E-MAIL fay@example.org");
        d.Send("type PASSWORD fay12345");
        d.Send("tap (Log in)");
        // Once the account is deleted, its old log-in is refused.
        Alert(d, "Invalid e-mail address or password.");
    }

    [Fact]
    public void Log_out_with_an_unsent_form_asks_first()
    {
        using var d = LogIn();
        d.Send("tap Help us improve");
        d.WaitFor("What can we improve?");
        ((Process)typeof(DeviceSession).GetField("server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d)).Kill(true);
        // With the backend killed just above, the form below cannot reach it and stays unsent,
        // which is what makes LOG OUT ask first.
        d.Send("type 4 Faster start");
        d.Send("tap Next");
        d.WaitFor("Your e-mail");
        d.Send("type 4 bob@example.org");
        d.Send("tap Send");
        d.WaitFor("(ThankYouPage)");
        d.Send("tap Continue");
        d.Send("tap 4");
        d.Send("tap LOG OUT");
        // Answering No keeps the user logged in on the profile; Yes then logs out despite the
        // unsent form.
        Alert(d, "Some changes have not been sent yet", "No");
        Assert.Contains("(UserProfile)", d.Screen);
        d.Send("tap LOG OUT");
        Alert(d, "Some changes have not been sent yet", "Yes");
        d.WaitFor("(StartupScreen)");
    }
}
