using Xunit;

namespace Tests;

public class ExchangeCalendarTests
{
    /// <summary>
    /// more is spliced in just before start, so any properties passed in must end with a comma.
    /// </summary>
    private static string Event(string id, string subject, string start, string end, string more = "") =>
        $$"""{ "id": "{{id}}", "subject": "{{subject}}", {{more}} "start": { "dateTime": "{{start}}", "timeZone": "UTC" }, "end": { "dateTime": "{{end}}", "timeZone": "UTC" } }""";

    /// <summary>
    /// The server accepts only the token named in Token: the Refused timeline sends other-token and
    /// gets 401. The Work calendar is the default one; w4 lies on the next day and w3 runs past
    /// midnight.
    /// </summary>
    private static readonly string Calendars = $$"""
        { "Token": "valid-token", "Graph": { "TimeZone": "UTC", "Calendars": [
          { "id": "work", "name": "Work", "hexColor": "#ff8800", "isDefaultCalendar": true, "events": [
            {{Event("w1", "Standup", "2026-12-18T09:00:00", "2026-12-18T09:15:00", """ "location": { "displayName": "Room 1" }, "categories": [ "Team" ], """)}},
            {{Event("w2", "Holiday", "2026-12-18T00:00:00", "2026-12-19T00:00:00", """ "isAllDay": true, """)}},
            {{Event("w3", "Late", "2026-12-18T23:00:00", "2026-12-19T01:00:00")}},
            {{Event("w4", "Tomorrow", "2026-12-19T10:00:00", "2026-12-19T11:00:00")}} ] },
          { "id": "team", "name": "Team", "hexColor": "#0088ff", "events": [ {{Event("t1", "Planning", "2026-12-18T10:00:00", "2026-12-18T11:30:00")}} ] },
          { "id": "other", "name": "Other", "events": [ {{Event("o1", "Elsewhere", "2026-12-18T10:00:00", "2026-12-18T11:00:00")}} ] } ] } }
        """;

    /// <summary>
    /// selectedCalendars is spliced in as further properties with its own leading comma, or left
    /// empty so that SelectedCalendars is absent.
    /// </summary>
    private static string Timeline(string name, string token, string selectedCalendars) => $$"""
        { "SourceTypeName": "ManicTime/ExchangeCalendar", "DisplayName": "{{name}}", "Properties": { "AccessToken": "{{token}}",
          "ValidUntilUtc": "{{DateTime.UtcNow.AddHours(1):o}}", "SerializedTokenCache": [ 1, 2, 3 ] {{selectedCalendars}} } }
        """;

    [Fact]
    public void Microsoft_365_events_of_the_day_come_grouped_per_selected_calendar()
    {
        using var host = new TestHost();
        using var server = host.StartCalendarServer(Calendars);
        // Selected names two calendars, Default names none, and Refused names none and carries a
        // token the server refuses.
        host.Write("timelines.json", $"""
            [ {Timeline("Selected", "valid-token", """, "SelectedCalendars": [ "work", "team" ]""")},
              {Timeline("Default", "valid-token", "")},
              {Timeline("Refused", "other-token", "")} ]
            """);

        // Selected shows only Work and Team, so the Other calendar's event is missing. Default
        // shows only the default calendar, under the name 'Exchange calendar' in #41A9F7. Late is
        // cut at midnight, Tomorrow is left out, and hex colours come out in upper case.
        Assert.Equal("""
            timeline Selected (ManicTime/ExchangeCalendar)
            2026-12-18 00:00 - 2026-12-19 00:00 | Work (#FF8800) | Holiday | inactive
            2026-12-18 09:00 - 2026-12-18 09:15 | Work (#FF8800) | Standup (Room 1) (Team)
            2026-12-18 10:00 - 2026-12-18 11:30 | Team (#0088FF) | Planning
            2026-12-18 23:00 - 2026-12-19 00:00 | Work (#FF8800) | Late
            timeline Default (ManicTime/ExchangeCalendar)
            2026-12-18 00:00 - 2026-12-19 00:00 | Exchange calendar (#41A9F7) | Holiday | inactive
            2026-12-18 09:00 - 2026-12-18 09:15 | Exchange calendar (#41A9F7) | Standup (Room 1) (Team)
            2026-12-18 23:00 - 2026-12-19 00:00 | Exchange calendar (#41A9F7) | Late
            timeline Refused (ManicTime/ExchangeCalendar)
            failed: Response status code does not indicate success: 401 (Unauthorized).
            """, host.Run("activities 2026-12-18 2026-12-18"));
        // Both commands must agree on every line except the failure, which dayview words
        // differently.
        Assert.Equal(host.Run("activities 2026-12-18 2026-12-18").Replace("failed: Response status code does not indicate success: 401 (Unauthorized).",
            "failed: the day view loader gave no result"), host.Run("dayview 2026-12-18"));
    }

    [Fact]
    public void Microsoft_365_calendar_whose_colour_was_never_set_gets_the_default_colour()
    {
        using var host = new TestHost();
        // An empty hexColor counts as never set, while a set colour is kept.
        using var server = host.StartCalendarServer($$"""
            { "Token": "valid-token", "Graph": { "TimeZone": "UTC", "Calendars": [
              { "id": "plain", "name": "Plain", "hexColor": "", "events": [ {{Event("p1", "Lunch", "2026-12-18T12:00:00", "2026-12-18T13:00:00")}} ] },
              { "id": "green", "name": "Green", "hexColor": "#12AB34", "events": [ {{Event("g1", "Call", "2026-12-18T14:00:00", "2026-12-18T15:00:00")}} ] } ] } }
            """);
        host.Write("timelines.json", $"""[ {Timeline("Colours", "valid-token", """, "SelectedCalendars": [ "plain", "green" ]""")} ]""");

        Assert.Equal("""
            timeline Colours (ManicTime/ExchangeCalendar)
            2026-12-18 12:00 - 2026-12-18 13:00 | Plain (#41A9F7) | Lunch
            2026-12-18 14:00 - 2026-12-18 15:00 | Green (#12AB34) | Call
            """, host.Run("dayview 2026-12-18"));
    }

    [Fact]
    public void Legacy_server_events_come_from_the_mailbox_and_a_wrong_password_fails()
    {
        using var host = new TestHost();
        // The legacy path reads its items from the file this variable names; e3 falls on another
        // day and is left out.
        Environment.SetEnvironmentVariable("EXCHANGE_MAILBOX_FILE", host.Write("mailbox.json", """
            { "Username": "anna", "Password": "secret", "Items": [
              { "ItemId": { "Id": "e1" }, "Subject": "Budget", "Location": "Room 2", "Categories": [ "Finance" ],
                "Start": "2026-12-18T08:00:00Z", "End": "2026-12-18T09:00:00Z" },
              { "ItemId": { "Id": "e2" }, "Subject": "Offsite", "Start": "2026-12-18T00:00:00Z", "End": "2026-12-19T00:00:00Z", "IsAllDayEvent": true },
              { "ItemId": { "Id": "e3" }, "Subject": "Next week", "Start": "2026-12-25T08:00:00Z", "End": "2026-12-25T09:00:00Z" } ] }
            """));
        // The saved password is Base64 of its UTF-8 bytes, so Wrong sends 'guess' and fails
        // against 'secret'.
        string Legacy(string name, string password) =>
            $$"""{ "SourceTypeName": "ManicTime/ExchangeCalendar", "DisplayName": "{{name}}", "Properties": { "Office365.Username": "anna", "Office365.Password": "{{Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password))}}" } }""";
        host.Write("timelines.json", $"[ {Legacy("Legacy", "secret")}, {Legacy("Wrong", "guess")} ]");

        Assert.Equal("""
            timeline Legacy (ManicTime/ExchangeCalendar)
            2026-12-18 00:00 - 2026-12-19 00:00 | Exchange calendar (#41A9F7) | Offsite | inactive
            2026-12-18 08:00 - 2026-12-18 09:00 | Exchange calendar (#41A9F7) | Budget (Room 2) (Finance)
            timeline Wrong (ManicTime/ExchangeCalendar)
            failed: the day view loader gave no result
            """, host.Run("dayview 2026-12-18"));
    }
}
