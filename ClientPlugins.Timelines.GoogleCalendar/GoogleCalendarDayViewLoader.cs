/*
 * Loads Google Calendar events for a day view on a background work item and reports them through a
 * callback. BeginLoad returns at once. The worker fetches events between the given local times for
 * each requested timeline. It wraps them in a DayViewLoadResult with no folders and invokes
 * onLoadComplete with a one-entry dictionary for that timeline. Only the dictionary's keys are
 * read; the timestamp values are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // onLoadComplete runs on the worker thread and may be called several times, once per
            // timeline, rather than once with all results.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            var importTimeline = (GoogleCalendarTimeline)timeline;
                            // The factory lambdas bind every group and activity the importer
                            // creates to this specific timeline.
                            var eventList = _googleCalendarImporter.GetEvents(importTimeline.TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), importTimeline.CalendarsToShow, fromLocalTime, toLocalTime);
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    p => p,
                                    p => new DayViewLoadResult(eventList, new Folder[0], null)),
                                null);
                        }
                        catch (Exception e)
                        {
                            // A failure for one timeline is reported with a null result and its
                            // exception. The loop then continues, so other timelines can still
                            // load.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    p => p,
                                    p => (DayViewLoadResult)null),
                                e);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // This catches errors outside the per-timeline handling, such as
                    // onLoadComplete throwing inside the inner catch. It reports every timeline as
                    // null, including ones whose results were already delivered.
                    onLoadComplete(
                        timelinesWithTimestamps.Keys.ToDictionary(
                            p => p,
                            p => (DayViewLoadResult)null),
                        exception);
                }
            });
        }
    }
}
