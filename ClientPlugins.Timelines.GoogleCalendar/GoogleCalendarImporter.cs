/*
 * Turns Google Calendar events into timeline activities for one requested time window. Each
 * calendar returned by the service becomes one group, and its events become activities attached to
 * that group. The two factory delegates supply the group and activity instances, which are then
 * filled in here. Timed events are filtered against the window after day-start-shift conversion
 * and then clipped to it. All-day events always pass the filter and are stretched over the whole
 * window.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService googleCalendarService;
    private readonly GlobalAppSettings globalAppSettings;
    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }
    
    /// <summary>
    /// Returns a flat array of activities from every calendar in calendarIds, with the from/to
    /// window used both to query the service and to filter and clip each event.
    /// </summary>
    public Activity[] GetEvents(
        string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // Result blocks until the service has fetched all calendars, and each calendar then yields
        // its own group and activities.
        return googleCalendarService
            .GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(calendarEventGroup=>
            {
                var group = createGroup();
                group.DisplayName = calendarEventGroup.Title;
                group.Color = calendarEventGroup.Color;
                group.SourceId = calendarEventGroup.Id;
                // The display key is a copy of the calendar title, so calendars with the same
                // title share a display key.
                group.DisplayKey = group.DisplayName;
                // The shift is read once per calendar, not once per event, and is then used for
                // both bounds in the filter below.
                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

                return calendarEventGroup.CalendarEvents
                    .Where(calendarEvent =>
                    {
                        // A timed event is kept only if it overlaps the window: its converted end
                        // must be after the shifted from and its converted start before the
                        // shifted to, so an event that ends exactly at from is dropped.
                        if (!calendarEvent.IsAllDay)
                        {
                            var endDate = calendarEvent.EndTime;
                            var endUtc = DateTimeHelper.FromUnshiftedDateTime(endDate.DateTime);
                            var fromUtc = DayStartShiftAppSettingsExtensions.AsStartDate(from,dayStartShift);
                            if (endUtc <= fromUtc) return false;

                            var startDate = calendarEvent.StartTime;
                            var startUtc = DateTimeHelper.FromUnshiftedDateTime(startDate.DateTime);
                            var toUtc = DayStartShiftAppSettingsExtensions.AsStartDate(to,dayStartShift);
                            return startUtc < toUtc;
                        }

                        return true;
                    })
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();
                        // Prefixing the calendar id keeps SourceId unique when the same event id
                        // appears in more than one calendar, for example "calA:evt1" and
                        // "calB:evt1".
                        activity.SourceId = $"{group.SourceId}:{calendarEvent.Id}";
                        activity.DisplayName = $"{calendarEvent.Summary}" +
                                               $"{(!string.IsNullOrEmpty(calendarEvent.Location) ? $"\n - {calendarEvent.Location}" : "")}";
                        var tooltipDescription = calendarEvent.Description;
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                        activity.Group = group;

                        // All-day events carry no usable times here, so they span the full window
                        // and are marked inactive.
                        if (calendarEvent.IsAllDay)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                            return activity;
                        }

                        // The event is clipped to the window: with from 08:00, to 18:00 and an
                        // event from 07:00 to 09:00, the activity runs from 08:00 to 09:00.
                        activity.StartTime =
                            from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                        activity.EndTime =
                            to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                        return activity;
                    });
            }).ToArray();
    }
}
