/*
 * Turns calendar events in a requested time range into ManicTime activities for an Exchange
 * calendar timeline. The public GetEvents picks a source from the timeline. A stored username and
 * encrypted password select the legacy Exchange web service; otherwise an access token selects the
 * Office 365 service; with neither, it throws a re-authenticate message. Both sources are queried
 * one day wider on each side than the range, and the matching private GetEvents overload filters
 * items back to the range, builds the display text and puts each activity in a group. All-day
 * events become inactive activities that cover the whole range.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // Legacy mode needs both properties, so a password stored without a username falls
            // through to the access-token check below.
            if (timeline.Properties.TryGetValue(ExchangeCalendarTimeline.PasswordPropertyName, out object encryptedPassword))
                if (timeline.Properties.TryGetValue(ExchangeCalendarTimeline.ExchangeUsernamePropertyName, out object username))
                {
                    // Legacy Exchange Server mode (username/password)
                    var decryptedPassword = decryptPassword((string)encryptedPassword);

                    // The extra day on each side also returns items from the neighbouring days,
                    // which the all-day check and the start and end clamping in the overload
                    // filter out or trim.
                    var calendarItems = LegacyApi.ExchangeCalendarService.GetCalendarItems((string)username, decryptedPassword, from.AddDays(-1), to.AddDays(1));
                    return GetEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
                }

            if (timeline.AccessToken != null)
            {
                // Modern Azure AD OAuth mode
                var calendarsWithItemsTask = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync();

                // Blocks the calling thread until every selected calendar and its items are
                // loaded, and the timezone request is then waited on the same way, so the two
                // calls run one after the other.
                var calendarsWithItems = calendarsWithItemsTask.Result;
                var timezone = office365CalenderService.GetTimezoneSetting(timeline).Result;

                // With no selected calendars, every item goes into one default group; otherwise
                // each calendar gets its own group named after it.
                return GetEvents(
                        getNewActivity,
                        getNewGroup,
                        calendarsWithItems,
                        from,
                        to,
                        dayStartShift,
                        timezone,
                        timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached when the timeline has neither full legacy credentials nor an access token.
            throw new Exception(Msg.ExchangeCalendarPleaseReAuthenticate);
        }

        private static Activity[] GetEvents(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarWithItems[] calendarsWithItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift,
            Office365TimeZone office365TimeZone,
            bool setCalendarDataId)
        {
            // The mailbox timezone id is resolved once for all items; an id this machine doesn't
            // know throws and stops the whole import.
            var timeZoneInfoOfSuppliedTimeZone = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);
            var result = new List<Activity>();

            foreach (var calendarWithItems in calendarsWithItems)
            {
                // One group instance is made per calendar and shared by all of its activities,
                // even when the calendar has no items.
                var group = setCalendarDataId
                    ? getNewGroup().SetDefaults()
                    : getNewGroup().SetCalendarDetails(calendarWithItems.CalendarData.Name, calendarWithItems.CalendarData.Color);

                var items = calendarWithItems.Items;
                foreach (var item in items)
                {
                    // An all-day item is kept only if it starts exactly at the shifted range
                    // start, which drops all-day items from the extra fetched days; a multi-day
                    // all-day event therefore appears only in the range where it starts.
                    if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        continue; // Event outside time frame when global day shifting is enabled.

                    var times = CalendarItemService.GetTimes(item, timeZoneInfoOfSuppliedTimeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    // A null result from GetTimes means the timed item falls outside the shifted
                    // range.
                    if (!item.IsAllDay && times == null)
                        continue; // Event outside time frame when global day shifting is enabled.

                    var activity = getNewActivity();
                    activity.SourceId = item.Id;
                    // Example: subject "Standup", location "Room 4" and categories Team and Daily
                    // give "Standup (Room 4) (Team, Daily)"; an empty location or an empty
                    // category list adds nothing.
                    activity.DisplayName =
                        item.Subject
                        + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" ({item.Location.DisplayName})")
                        + (item.Categories != null && item.Categories.Count > 0 ? $" ({string.Join(", ", item.Categories)})" : "");

                    activity.Group = group;
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(item.Subject);
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(item.Subject);
                    // All-day items span the unshifted requested range and are marked inactive,
                    // unlike timed items, which keep the times GetTimes computed.
                    if (item.IsAllDay)
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = times.StartTime;
                        activity.EndTime = times.EndTime;
                    }

                    result.Add(activity);
                }
            }

            return result.ToArray();
        }

        private static Group SetDefaults(this Group group)
        {
            // Used when the timeline has no selected calendars; the legacy overload sets the same
            // values inline on its single group.
            group.DisplayName = "Exchange calendar";
            group.SourceId = "Exchange calendar";
            group.Color = ColorHelper.RgbValuesToColor(65, 169, 247);
            group.DisplayKey = group.DisplayName;
            return group;
        }

        private static Group SetCalendarDetails(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            // A calendar without a colour falls back to the default group's colour.
            group.Color = color != null ? color.ToRgb() : ColorHelper.RgbValuesToColor(65, 169, 247);
            // SourceId is the calendar name, so two calendars with the same name give groups with
            // equal SourceId values.
            group.SourceId = name;
            return group;
        }

        private static Activity[] GetEvents(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            // Every legacy item shares this one group, whatever calendar it came from.
            var group = getNewGroup();
            group.SourceId = "Exchange calendar";
            group.DisplayName = "Exchange calendar";
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(65, 169, 247);

            var result = new List<Activity>();
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];

                // Same all-day filter as the Office 365 path, comparing against the item start
                // converted to local clock time.
                if (calendarItem.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToClockLocalTime())
                    continue; // Event outside time frame when global day shifting is enabled.

                var activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                activity.DisplayName =
                    calendarItem.Subject
                    + (string.IsNullOrEmpty(calendarItem.Location) ? "" : $" ({calendarItem.Location})")
                    + (calendarItem.Categories == null || calendarItem.Categories.Length == 0 ? "" : $" ({string.Join(", ", calendarItem.Categories)})");

                activity.Group = group;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarItem.Subject);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarItem.Subject);
                if (calendarItem.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clamped to the requested range: with from 09:00, to 17:00
                    // and an item from 08:30 to 10:00, the activity runs from 09:00 to 10:00.
                    activity.StartTime = from > calendarItem.Start.ToClockLocalTime() ? from : calendarItem.Start.ToClockLocalTime();
                    activity.EndTime = to < calendarItem.End.ToClockLocalTime() ? to : calendarItem.End.ToClockLocalTime();
                }

                result.Add(activity);
            }

            return result.ToArray();
        }
    }
}
