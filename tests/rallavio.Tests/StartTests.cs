/*
 * Two xUnit tests each start their own DeviceSession, disposed by using, and drive it with text
 * commands ("tap", "type", "back"). Before acting on a new screen they wait for its parenthesised
 * name, and they check the screen text that is returned.
 */
using rallavio.Tests.Harness;
using Xunit;

namespace rallavio.Tests;

public class StartTests
{
    [Fact]
    public void Starts_on_the_start_screen_and_registering_by_email_reaches_home()
    {
        using var d = DeviceSession.Start();
        var start = d.WaitFor("(StartupScreen)");
        Assert.Contains("Register with e-mail", start);
        Assert.Contains("Log in", start);

        d.Send("tap Register with e-mail");
        d.WaitFor("(RegisterScreen)");
        d.Send("type FIRST Ann");
        d.Send("type SURNAME Lee");
        d.Send("type E-MAIL ann.lee@example.org");
        // The checkbox must read "[x]" after the tap before the form is submitted.
        Assert.Contains("[x]", d.Send("tap [ ]"));
        d.Send("tap (Register)");

        d.WaitFor("(RegistrationComplete)");
        Assert.Contains("Enter code", d.Screen);
        // Going back from the code prompt leads to the events screen.
        d.Send("back");
        Assert.Contains("ADD EVENT", d.WaitFor("(MyEvneZaScreen)"));
    }

    [Fact]
    public void A_seeded_user_logs_in_sees_their_events_and_opens_one()
    {
        using var d = DeviceSession.Start();
        d.WaitFor("(StartupScreen)");
        d.Send("tap Log in");
        d.Send("type E-MAIL bob@example.org");
        d.Send("type PASSWORD bob12345");
        d.Send("tap (Log in)");
        d.WaitFor("(MyEvneZaScreen)");
        // The seeded event's label is awaited separately from its screen before tapping it.
        d.WaitFor("Open Summit 2030");
        d.Send("tap Open Summit 2030");
        d.WaitFor("(LoadingEventPage)");
        d.Send("back");
        d.WaitFor("(MyEvneZaScreen)");
    }
}
