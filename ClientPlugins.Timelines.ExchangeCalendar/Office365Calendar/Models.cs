/*
 * Data shapes for the Office 365 calendar code. Constructor-only classes carry results such as a
 * calendar's id, name and colour. The settable classes are filled by System.Text.Json from Graph
 * event JSON, matched by camelCase property names.
 */
using System;
using System.Collections.Generic;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public Office365CalendarData(string id, string name, string color, bool isDefault)
        {
            Id = id;
            Name = name;
            Color = color;
            IsDefault = isDefault;
        }

        public string Id { get; }

        public string Name { get; }

        /// <summary>The calendar's colour as "#RRGGBB", or null.</summary>
        public string Color { get; }

        public bool IsDefault { get; }
    }

    /// <summary>
    /// Pairs one calendar with the events read for it.
    /// </summary>
    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }

        public CalendarItem[] Items { get; }
    }

    /// <summary>A calendar event as Microsoft Graph gives it.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public CalendarItemLocation Location { get; set; }

        public List<string> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public CalendarItemTime Start { get; set; }

        public CalendarItemTime End { get; set; }
    }

    public class CalendarItemLocation
    {
        public string DisplayName { get; set; }
    }

    /// <summary>A clock time in a time zone.</summary>
    public class CalendarItemTime
    {
        /// <summary>
        /// A wall-clock value: CalendarItemService reads it as Unspecified and converts it from
        /// TimeZone, or from a given zone when TimeZone is empty.
        /// </summary>
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class Office365TimeZone
    {
        /// <summary>
        /// Holds the mailbox time zone name exactly as Graph returns it.
        /// </summary>
        public Office365TimeZone(string timeZone)
        {
            TimeZone = timeZone;
        }

        public string TimeZone { get; }
    }
}
