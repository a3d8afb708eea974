/*
 * Supplies activity lists for an Outlook calendar timeline, one day at a time. Enumerate walks
 * backwards from the last day to the first. For each day it asks OutlookCalendarImporter for that
 * day's events, using a window adjusted by the user's day start shift. It returns the events
 * newest-ending first, so the whole sequence runs from latest to earliest.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Enumerate is a lazy iterator. The settings snapshot, the cast and every import run only
        /// as the caller pulls items, so stopping early skips the remaining days.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            // Both ends are included: startDate 10 and endDate 12 give days 12, 11 and 10 in that
            // order. If startDate is greater than endDate, the loop body never runs and nothing is
            // yielded.
            for (var currentDate = endDate; currentDate >= startDate; currentDate--)
            {
                // A timeline of any other type throws InvalidCastException on the first pulled
                // day, not when Enumerate is called.
                var outlookTimeline = (OutlookCalendarTimeline)timeline;

                // The day's window comes from AsStartDateTime and AsEndDateTime with the same
                // shift, and the shift is also passed through. The two factory lambdas let the
                // importer create groups and activities bound to this timeline.
                var events = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars,
                                                               outlookTimeline.UseCategories,
                                                               () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                                                               () => _timelineEntityFactory.Create<Activity>(outlookTimeline),
                                                               WindowsDayStartShiftHelper.AsStartDateTime(currentDate, dayStartShift),
                                                               WindowsDayStartShiftHelper.AsEndDateTime(currentDate, dayStartShift),
                                                               dayStartShift);

                // Sort by end time descending
                foreach (var a in events.OrderByDescending(a => a.EndTime))
                    yield return a;
            }
        }
    }
}
