using System;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class CalendarItemTimes
    {
        public CalendarItemTimes(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end as local clock times, cut to [from, to); null for an item outside it.
        /// An item's time is in its own time zone, else in the given one.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = ToLocalTime(item.Start, timeZone);
            var end = ToLocalTime(item.End, timeZone);
            if (end <= from || start >= to)
            {
                return null;
            }

            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        private static DateTime ToLocalTime(CalendarItemTime time, TimeZoneInfo timeZone)
        {
            var sourceTimeZone = string.IsNullOrEmpty(time.TimeZone) ? timeZone : TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone);
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), sourceTimeZone, TimeZoneInfo.Local);
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The colour (ARGB) of a calendar that has none of its own.</summary>
        public static int Get()
        {
            return unchecked((int)0xFF000000) | ColorHelper.RgbValuesToColor(65, 169, 247);
        }
    }
}
