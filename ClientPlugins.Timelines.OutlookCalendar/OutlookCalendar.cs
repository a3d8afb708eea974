/*
 * Defines a calendar entry holding a name, an integer color and an identifier, plus a timeline
 * subclass that keeps its settings in the base timeline's Properties dictionary under string keys.
 * Each getter reads its key through GetPropertyValueOrDefault. When nothing is stored yet, it
 * writes a default back through the setter, so later reads find a stored value.
 */
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                List<OutlookCalendar> prop = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (prop == null)
                {
                    // The assignment stores an empty list and also returns it, so the caller
                    // receives the list that was just placed under the key.
                    return OutlookCalendars = new List<OutlookCalendar>();
                }

                return prop;
            }

            set
            {
                Properties["OutlookCalendars"] = value;
            }
        }

        public bool UseCategories
        {
            get
            {
                var useCategories = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (useCategories == null)
                {
                    // A missing flag means true, and that default is saved so it stays true until
                    // it is set otherwise.
                    return UseCategories = true;
                }

                return useCategories.Value;
            }

            set
            {
                Properties["UseCategories"] = value;
            }
        }

        public OutlookCalendarTimeline(Finkit.ManicTime.Plugins.Timelines.TimelineType timelineType, string typeName, string genericTypeName, Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
