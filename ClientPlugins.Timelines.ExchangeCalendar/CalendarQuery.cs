/*
 * Turns an Exchange calendar timeline into activities for a range of days. RetrieveActivities
 * first copies the timeline's token into the shared Office 365 credentials when one is set. It
 * then reads one day-start shift for the whole range and calls ExchangeCalendarImporter once per
 * day, passing factories bound to this timeline, the calendar service and the decrypt delegate.
 */
using System.Collections.Generic;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The calendar events of an Exchange timeline as activities, day by day.
    /// </summary>
    public class CalendarQuery
    {
        private readonly ExchangeCalendarTimeline timeline;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365CalendarService office365CalenderService;
        private readonly Office365Credentials credentials;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public CalendarQuery(Timeline timeline, ITimelineEntityFactory timelineEntityFactory, Office365CalendarService office365CalenderService,
            Office365Credentials credentials, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            // Throws InvalidCastException when the timeline is not an ExchangeCalendarTimeline, so
            // the query only works for that type.
            this.timeline = (ExchangeCalendarTimeline)timeline;
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalenderService = office365CalenderService;
            this.credentials = credentials;
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>The activities of every day from startDate to endDate, both included.</summary>
        public Activity[] RetrieveActivities(int startDate, int endDate)
        {
            // Without a token on the timeline, the shared credentials are left as they were.
            if (timeline.AccessToken != null)
            {
                credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }

            // Read once, so every day in the range is cut with the same shift even if the settings
            // change during the loop.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            var activities = new List<Activity>();
            // Both ends are included, and a startDate greater than endDate gives an empty array;
            // for example 3 to 5 makes three importer calls, appended in day order.
            for (var date = startDate; date <= endDate; date++)
            {
                activities.AddRange(ExchangeCalendarImporter.GetEvents(
                    timeline,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift),
                    office365CalenderService,
                    iIpe.Decrypt,
                    dayStartShift));
            }

            return activities.ToArray();
        }
    }
}
