// Stand-in for the cloud calendar services: a small HTTP server on 127.0.0.1 that answers the Microsoft Graph calendar
// calls and the Google Calendar v3 calls that the calendar plugins make, from one JSON data file:
// { "Token": "...",
//   "Graph": { "TimeZone": "UTC", "Calendars": [ { "id", "name", "hexColor", "isDefaultCalendar", "events": [ Graph events ] } ] },
//   "Google": { "Colors": { "calendar": { "1": { "background": "#..." } } },
//               "Calendars": [ { "id", "summary", "colorId", "backgroundColor", "events": [ Google events ] } ] } }
// A request without the bearer token of the file gets 401. Lists come in pages of two.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace CalendarServer;

public sealed class CalendarStandInServer : IDisposable
{
    private const int PageSize = 2;

    private readonly JsonObject _data;
    private readonly HttpListener _listener = new();

    public CalendarStandInServer(string dataFile, int port)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _ = Task.Run(Serve);
    }

    public string BaseAddress { get; }

    public string GraphBaseAddress => BaseAddress + "graph/v1.0";

    public string GoogleBaseUri => BaseAddress + "google/calendar/v3/";

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            int status;
            JsonNode body;
            // An unknown calendar id throws in Calendar and is answered here with 400 and the
            // error as a plain string. Microsoft Graph and Google Calendar answer an unknown
            // calendar with 404 and an error object holding a code and a message.
            try
            {
                (status, body) = context.Request.Headers["Authorization"] != "Bearer " + (string)_data["Token"]
                    ? (401, new JsonObject { ["error"] = "invalid token" })
                    : Route(context.Request.Url!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
                        context.Request.QueryString, context.Request.Url);
            }
            catch (Exception e)
            {
                (status, body) = (400, new JsonObject { ["error"] = e.Message });
            }

            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }

    private (int, JsonNode) Route(string[] path, NameValueCollection query, Uri url) => path switch
    {
        ["graph", "v1.0", "me", "calendars"] => Ok("value", Calendars("Graph").Select(WithoutEvents)),
        ["graph", "v1.0", "me", "calendars", var id, "calendarView"] => GraphCalendarView(Calendar("Graph", id), query, url),
        ["graph", "v1.0", "me", "mailboxSettings", "timeZone"] => (200, new JsonObject { ["value"] = _data["Graph"]!["TimeZone"]!.DeepClone() }),
        ["google", "calendar", "v3", "users", "me", "calendarList"] => Ok("items", Calendars("Google").Select(WithoutEvents)),
        ["google", "calendar", "v3", "users", "me", "calendarList", var id] => (200, WithoutEvents(Calendar("Google", id))),
        ["google", "calendar", "v3", "colors"] => (200, _data["Google"]!["Colors"]!.DeepClone()),
        ["google", "calendar", "v3", "calendars", var id, "events"] => GoogleEvents(Calendar("Google", id), query),
        _ => (404, new JsonObject { ["error"] = "not found" })
    };

    private (int, JsonNode) GraphCalendarView(JsonObject calendar, NameValueCollection query, Uri url)
    {
        var (from, to) = (ParseTime(query["startDateTime"]), ParseTime(query["endDateTime"]));
        var events = calendar["events"]!.AsArray().Select(e => e!.AsObject())
            .Where(e => GraphTime(e["end"]!) > from && GraphTime(e["start"]!) < to)
            .OrderBy(e => GraphTime(e["start"]!));
        var skip = int.Parse(query["$skip"] ?? "0");
        // A page holds two events whatever $top asks, and event times keep the zone they have in
        // the data file because the Prefer header is never read. Microsoft Graph honours $top and
        // gives calendarView times in UTC unless Prefer names an outlook.timezone.
        var page = Page("value", events, skip);
        if (skip + PageSize < events.Count())
            page["@odata.nextLink"] = $"{url.GetLeftPart(UriPartial.Path)}?startDateTime={Uri.EscapeDataString(query["startDateTime"]!)}"
                                      + $"&endDateTime={Uri.EscapeDataString(query["endDateTime"]!)}&$skip={skip + PageSize}";
        return (200, page);
    }

    /// <summary>The events between timeMin and timeMax; with singleEvents=true, each recurring event as its occurrences.</summary>
    private (int, JsonNode) GoogleEvents(JsonObject calendar, NameValueCollection query)
    {
        var (from, to) = (ParseTime(query["timeMin"]), ParseTime(query["timeMax"]));
        var events = calendar["events"]!.AsArray().Select(e => e!.AsObject());
        if (query["singleEvents"] == "true")
            events = events.SelectMany(e => Occurrences(e, to));
        var inRange = events.Where(e => GoogleTime(e["end"]!) > from && GoogleTime(e["start"]!) < to).OrderBy(e => GoogleTime(e["start"]!));
        // The page token is the plain offset of the page, and maxResults is never read. Google
        // Calendar uses opaque tokens and honours maxResults.
        var skip = int.Parse(query["pageToken"] ?? "0");
        var page = Page("items", inRange, skip);
        if (skip + PageSize < inRange.Count())
            page["nextPageToken"] = (skip + PageSize).ToString(CultureInfo.InvariantCulture);
        return (200, page);
    }

    /// <summary>A recurring event's occurrences (RRULE with FREQ DAILY or WEEKLY, INTERVAL, COUNT, UNTIL) up to the given time.</summary>
    private static IEnumerable<JsonObject> Occurrences(JsonObject recurring, DateTimeOffset until)
    {
        var rule = ((string)recurring["recurrence"]?.AsArray().FirstOrDefault(r => ((string)r!).StartsWith("RRULE:")))?["RRULE:".Length..];
        if (rule == null)
        {
            yield return recurring;
            yield break;
        }

        var parts = rule.Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
        // Only WEEKLY steps by weeks; any other FREQ, such as MONTHLY, steps by days, and BYDAY is
        // ignored. This differs from Google Calendar, which expands these rules as written.
        var step = TimeSpan.FromDays((parts["FREQ"] == "WEEKLY" ? 7 : 1) * int.Parse(parts.GetValueOrDefault("INTERVAL", "1")));
        var count = parts.TryGetValue("COUNT", out var c) ? int.Parse(c) : int.MaxValue;
        if (parts.TryGetValue("UNTIL", out var u))
            until = DateTimeOffset.ParseExact(u, ["yyyyMMdd", "yyyyMMdd'T'HHmmss'Z'"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        var start = GoogleTime(recurring["start"]!);
        for (var i = 0; i < count && start + step * i <= until; i++)
        {
            var occurrence = (JsonObject)recurring.DeepClone();
            occurrence.Remove("recurrence");
            occurrence["id"] = $"{recurring["id"]}_{(start + step * i).UtcDateTime:yyyyMMdd}";
            occurrence["recurringEventId"] = (string)recurring["id"];
            foreach (var edge in new[] { "start", "end" })
            {
                var time = occurrence[edge]!.AsObject();
                if (time["date"] != null)
                    time["date"] = GoogleTime(time).Add(step * i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                else
                    time["dateTime"] = GoogleTime(time).Add(step * i).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            }
            yield return occurrence;
        }
    }

    private IEnumerable<JsonObject> Calendars(string service) => _data[service]!["Calendars"]!.AsArray().Select(c => c!.AsObject());

    private JsonObject Calendar(string service, string id) =>
        Calendars(service).FirstOrDefault(c => (string)c["id"] == id) ?? throw new KeyNotFoundException($"no calendar {id}");

    private static JsonObject WithoutEvents(JsonObject calendar)
    {
        var copy = (JsonObject)calendar.DeepClone();
        copy.Remove("events");
        return copy;
    }

    private static (int, JsonNode) Ok(string name, IEnumerable<JsonObject> items) => (200, Page(name, items, 0, int.MaxValue));

    private static JsonObject Page(string name, IEnumerable<JsonObject> items, int skip, int size = PageSize) =>
        new() { [name] = new JsonArray(items.Skip(skip).Take(size).Select(i => i.DeepClone()).ToArray()) };

    private static DateTimeOffset ParseTime(string text) => DateTimeOffset.Parse(text!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    /// <summary>A Graph time: a clock time in the named time zone.</summary>
    private static DateTimeOffset GraphTime(JsonNode time)
    {
        var clock = DateTime.Parse((string)time["dateTime"]!, CultureInfo.InvariantCulture, DateTimeStyles.None);
        var zone = TimeZoneInfo.FindSystemTimeZoneById((string)time["timeZone"] ?? "UTC");
        return new DateTimeOffset(clock, zone.GetUtcOffset(clock));
    }

    /// <summary>A Google time: a dateTime with its offset, or the date of an all-day event.</summary>
    private static DateTimeOffset GoogleTime(JsonNode time) => ParseTime((string)(time["dateTime"] ?? time["date"]));

    public void Dispose() => _listener.Close();
}
