/*
 * Fetches Google Calendar data through a CalendarService and turns it into plugin types. For each
 * chosen calendar, GetCalendarEventsAsync reads the calendar's entry for its name and colour. It
 * then pages through the calendar's events in the time window and converts each with
 * ToCalendarEvent, which maps times to local offsets. The palette from GetColorsAsync can be
 * passed in so that a calendar's colour id resolves to a palette colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    /// <summary>The Google Calendar calls of the plugin.</summary>
    public static class GoogleApiService
    {
        public static Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            return service.CalendarList.List().ExecuteAsync();
        }

        /// <summary>The calendar colours, by colour id.</summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            var colors = await service.Colors.Get().ExecuteAsync().ConfigureAwait(false);
            // Only the calendar palette is kept; the event palette in the same response is
            // dropped.
            return colors.Calendar;
        }

        /// <summary>Each chosen calendar's events between from and to, recurring events expanded, a group per calendar.</summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
            string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var groups = new List<CalendarEventGroup>();
            // A null id list gives an empty array rather than an exception.
            foreach (var calendarId in calendarIds ?? new string[0])
            {
                var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
                // A colour id found in the palette wins; otherwise the calendar's own background
                // colour is used, which may be null.
                var color = calendar.ColorId != null && colors != null && colors.TryGetValue(calendar.ColorId, out var definition)
                    ? definition.Background
                    : calendar.BackgroundColor;

                var events = new List<CalendarEvent>();
                string pageToken = null;
                do
                {
                    var request = service.Events.List(calendarId);
                    request.TimeMin = from;
                    request.TimeMax = to;
                    // Recurring events come back as separate instances, which is also what allows
                    // ordering by start time.
                    request.SingleEvents = true;
                    request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange((page.Items ?? new Event[0]).Select(ToCalendarEvent));
                    // A null next-page token marks the last page and ends the do-while.
                    pageToken = page.NextPageToken;
                }
                while (pageToken != null);

                // SummaryOverride is the user's own name for the calendar and wins over Summary; a
                // missing colour becomes 0.
                groups.Add(new CalendarEventGroup
                {
                    Id = calendarId,
                    Title = calendar.SummaryOverride ?? calendar.Summary,
                    Color = color == null ? 0 : color.ToRgb(),
                    CalendarEvents = events.ToArray()
                });
            }

            return groups.ToArray();
        }

        /// <summary>
        /// An event counts as all-day exactly when its start has a date but no time.
        /// </summary>
        private static CalendarEvent ToCalendarEvent(Event item)
        {
            return new CalendarEvent
            {
                Id = item.Id,
                Summary = item.Summary,
                Location = item.Location,
                Description = item.Description,
                IsAllDay = item.Start.Date != null,
                StartTime = ToLocalTime(item.Start),
                EndTime = ToLocalTime(item.End)
            };
        }

        /// <summary>An event's time (or an all-day event's date) as a local time.</summary>
        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            // An all-day event has only Date, which parses as local midnight. For a timed event,
            // 09:00 at offset +02:00 becomes 08:00 on a machine at +01:00.
            return DateTimeOffset.Parse(time.DateTimeRaw ?? time.Date, CultureInfo.InvariantCulture).ToLocalTime();
        }
    }

    public class CalendarEventGroup
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public int Color { get; set; }

        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }
}
