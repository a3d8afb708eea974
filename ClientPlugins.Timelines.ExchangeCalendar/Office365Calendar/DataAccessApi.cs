/*
 * Reads a user's calendars, calendar events and mailbox time zone from Microsoft Graph. Every call
 * goes through Get, which sends one bearer-authorized GET on a shared HttpClient and parses the
 * JSON body. GetPages wraps Get to follow the next-page links lazily. List responses arrive in a
 * "value" envelope read through GraphValue, and each instance reads the base address from the
 * environment once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Microsoft Graph v1.0 calendar calls with the bearer token. The base address is the GRAPH_BASE_URL environment variable,
    /// by default Microsoft's.
    /// </summary>
    public class DataAccessApi
    {
        public const string BaseAddressVariable = "GRAPH_BASE_URL";

        /// <summary>
        /// One client is shared by all instances; each request carries its own Authorization header
        /// instead of a default one.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Web defaults match JSON properties case-insensitively in camelCase, so "id" or
        /// "hexColor" fill the PascalCase properties below.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// A trailing slash in the variable is dropped, so appending "/me/..." leaves a single
        /// slash.
        /// </summary>
        private readonly string _baseAddress =
            (Environment.GetEnvironmentVariable(BaseAddressVariable) ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        /// <summary>The user's calendars.</summary>
        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            var calendars = new List<Office365CalendarData>();
            await foreach (var calendar in GetPages<GraphCalendar>(accessToken, $"{_baseAddress}/me/calendars").ConfigureAwait(false))
            {
                // An empty hex colour is stored as null, so callers only have to test for null.
                calendars.Add(new Office365CalendarData(calendar.Id, calendar.Name, string.IsNullOrEmpty(calendar.HexColor) ? null : calendar.HexColor, calendar.IsDefaultCalendar));
            }

            return calendars.ToArray();
        }

        /// <summary>The events of a calendar between two local times, every page of them.</summary>
        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime start, DateTime end)
        {
            // The calendar id is escaped as a path segment, and the range bounds are sent as UTC
            // query values.
            return GetPages<CalendarItem>(accessToken,
                $"{_baseAddress}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={FormatTime(start)}&endDateTime={FormatTime(end)}");
        }

        /// <summary>The time zone of the user's mailbox.</summary>
        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            var setting = await Get<GraphValue<string>>(accessToken, $"{_baseAddress}/me/mailboxSettings/timeZone").ConfigureAwait(false);
            return new Office365TimeZone(setting.Value);
        }

        /// <summary>
        /// Unspecified-kind times are treated as local: for example, 09:00 local on a machine at
        /// UTC+2 is sent as 07:00:00Z and then escaped for the query string.
        /// </summary>
        private static string FormatTime(DateTime localTime) =>
            Uri.EscapeDataString(localTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));

        /// <summary>
        /// Lazy: each page is fetched only when enumeration reaches it, and a page with no nextLink
        /// ends the loop. The link is a full URL and is requested as is.
        /// </summary>
        private static async IAsyncEnumerable<T> GetPages<T>(string accessToken, string url)
        {
            while (url != null)
            {
                var page = await Get<GraphValue<T[]>>(accessToken, url).ConfigureAwait(false);
                foreach (var item in page.Value)
                {
                    yield return item;
                }

                url = page.NextLink;
            }
        }

        private static async Task<T> Get<T>(string accessToken, string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Client.SendAsync(request).ConfigureAwait(false);
            // A non-success status throws HttpRequestException, which reaches the caller and,
            // inside GetPages, stops the enumeration.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
        }

        private class GraphValue<T>
        {
            public T Value { get; set; }

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }

        private class GraphCalendar
        {
            public string Id { get; set; }

            public string Name { get; set; }

            public string HexColor { get; set; }

            public bool IsDefaultCalendar { get; set; }
        }
    }
}
