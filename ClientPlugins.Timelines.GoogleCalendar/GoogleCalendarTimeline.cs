/*
 * Stores two settings, the group color and the calendar names to show, in the timeline's inherited
 * Properties bag under string keys. The constructor only forwards its arguments to the base
 * Timeline.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarTimeline : Timeline
    {
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName,
            getDefaultDisplayName)
        {
        }

        public int GroupColor
        {
            get => GetPropertyValueOrDefault<int>("GroupColor");
            // The getter and setter must use the same key string, or a stored value would never be
            // read back.
            set => Properties["GroupColor"] = value;
        }

        public string[] CalendarsToShow
        {
            get => GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            set => Properties["CalendarsToShow"] = value;
        }
    }
}
