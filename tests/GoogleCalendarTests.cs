using Xunit;

namespace Tests;

public class GoogleCalendarTests
{
    /// <summary>
    /// Me takes its colour from the colour table by colorId, and Team from backgroundColor. Gym
    /// recurs daily five times from the 15th, so one occurrence falls on the 18th, while Yesterday
    /// lies outside the day. Trip has only dates, making it all-day.
    /// </summary>
    private const string Calendars = """
        { "Token": "google-token", "Google": {
          "Colors": { "calendar": { "1": { "background": "#ac725e" } } },
          "Calendars": [
            { "id": "me@example.org", "summary": "Me", "colorId": "1", "events": [
              { "id": "g1", "summary": "Dentist", "location": "Main St", "description": "Bring the card",
                "start": { "dateTime": "2026-12-18T08:00:00Z" }, "end": { "dateTime": "2026-12-18T09:00:00Z" } },
              { "id": "g2", "summary": "Trip", "start": { "date": "2026-12-18" }, "end": { "date": "2026-12-19" } },
              { "id": "g3", "summary": "Gym", "recurrence": [ "RRULE:FREQ=DAILY;COUNT=5" ],
                "start": { "dateTime": "2026-12-15T18:00:00Z" }, "end": { "dateTime": "2026-12-15T19:00:00Z" } },
              { "id": "g4", "summary": "Yesterday", "start": { "dateTime": "2026-12-17T10:00:00Z" }, "end": { "dateTime": "2026-12-17T11:00:00Z" } } ] },
            { "id": "team@example.org", "summary": "Team", "backgroundColor": "#00aa00", "events": [
              { "id": "t1", "summary": "Sync", "start": { "dateTime": "2026-12-18T11:00:00Z" }, "end": { "dateTime": "2026-12-18T11:30:00Z" } } ] } ] } }
        """;

    /// <summary>The token that an earlier sign-in leaves for the timeline key in the plugin's content folder.</summary>
    private static void WriteToken(TestHost host, string timelineKey, string accessToken) =>
        host.Write($"plugins/ClientPlugins.Timelines.GoogleCalendar/Google.Apis.Auth.OAuth2.Responses.TokenResponse-{timelineKey}",
            $$"""{ "access_token": "{{accessToken}}", "token_type": "Bearer", "expires_in": 3600, "IssuedUtc": "{{DateTime.UtcNow:o}}" }""");

    /// <summary>
    /// Both calendars are chosen for every timeline built here.
    /// </summary>
    private static string Timeline(string name, string key) =>
        $$"""{ "SourceTypeName": "ManicTime/GoogleCalendar", "DisplayName": "{{name}}", "TimelineKey": "{{key}}", "Properties": { "CalendarsToShow": [ "me@example.org", "team@example.org" ] } }""";

    [Fact]
    public void Events_of_the_day_come_grouped_per_chosen_calendar()
    {
        using var host = new TestHost();
        using var server = host.StartCalendarServer(Calendars);
        WriteToken(host, "key-1", "google-token");
        // key-2 holds a token the server does not accept, so the Refused timeline fails with
        // Unauthorized.
        WriteToken(host, "key-2", "revoked-token");
        host.Write("timelines.json", $"[ {Timeline("Google", "key-1")}, {Timeline("Refused", "key-2")} ]");

        // Location is joined to the subject with ' - ', giving two spaces after Dentist; the
        // description does not appear.
        const string expected = """
            timeline Google (ManicTime/GoogleCalendar)
            2026-12-18 00:00 - 2026-12-19 00:00 | Me (#AC725E) | Trip | inactive
            2026-12-18 08:00 - 2026-12-18 09:00 | Me (#AC725E) | Dentist  - Main St
            2026-12-18 11:00 - 2026-12-18 11:30 | Team (#00AA00) | Sync
            2026-12-18 18:00 - 2026-12-18 19:00 | Me (#AC725E) | Gym
            timeline Refused (ManicTime/GoogleCalendar)
            failed: The service calendar has thrown an exception. HttpStatusCode is Unauthorized. No error message was specified.
            """;
        Assert.Equal(expected, host.Run("dayview 2026-12-18"));
        Assert.Equal(expected, host.Run("activities 2026-12-18 2026-12-18"));
    }
}
