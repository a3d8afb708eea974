/*
 * Loads day-view events for one or more Outlook calendar timelines on a worker thread and reports
 * them through a callback. Each timeline is imported separately and reported with its own
 * one-entry dictionary, so onLoadComplete can run once per timeline, off the calling thread. A
 * timeline's result holds its imported events, an empty folder array and a null third argument. If
 * a timeline fails, its entry is null and the exception is passed along, and the remaining
 * timelines still load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Group = Finkit.ManicTime.Plugins.Groups.Group;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// BeginLoad returns at once. Only the keys of timelinesWithTimestamps are read, and the
        /// same from and to times apply to every timeline.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Because the callback runs on a pool thread, a caller that updates UI state must
            // marshal the results itself.
            ThreadHelper.QueueUserWorkItem(delegate
                                               {
                                                   try
                                                   {
                                                       foreach (var timeline in timelinesWithTimestamps.Keys)
                                                       {
                                                           // The per-timeline try keeps one failing calendar
                                                           // from stopping the others in the loop.
                                                           try
                                                           {
                                                               var outlookTimeline = (OutlookCalendarTimeline)timeline;

                                                               // ToDictionary runs the value lambda straight away,
                                                               // so GetEvents runs inside this try. The day start
                                                               // shift is read from a fresh settings snapshot for
                                                               // each timeline.
                                                               onLoadComplete(new[] { timeline }.ToDictionary(m => m, m => new DayViewLoadResult(
                                                                                  OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars,
                                                                                                                    outlookTimeline.UseCategories,
                                                                                                                    () => _timelineEntityFactory.Create<Group>(outlookTimeline),
                                                                                                                    () => _timelineEntityFactory.Create<Activity>(outlookTimeline),
                                                                                                                    fromLocalTime,
                                                                                                                    toLocalTime,
                                                                                                                    _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                                                                  new Folder[0],
                                                                                  null)), null);
                                                           }
                                                           catch (Exception ex)
                                                           {
                                                               ApplicationLog.WriteError(ex);
                                                               // This path is also reached if onLoadComplete itself
                                                               // throws for the success result. In that case the
                                                               // same timeline is reported a second time, now with
                                                               // a null result.
                                                               onLoadComplete(new[] { timeline }.ToDictionary(m => m, m => (DayViewLoadResult)null), ex);
                                                           }
                                                       }
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       ApplicationLog.WriteError(ex);
                                                       // This catches failures outside the per-timeline
                                                       // handler, such as a callback throwing inside the
                                                       // inner catch. Every key is then reported as null
                                                       // with the exception, including timelines already
                                                       // delivered.
                                                       onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(m => m, m => (DayViewLoadResult)null), ex);
                                                   }
                                               });
        }
    }
}
