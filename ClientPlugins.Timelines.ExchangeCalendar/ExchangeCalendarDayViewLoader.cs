/*
 * Loads Exchange calendar activities for the day view on a background thread and hands them back
 * through a callback. BeginLoad picks out the timelines whose fetcher name is ExchangeCalendar and
 * runs a separate CalendarQuery over the requested range for each one. It collects the results
 * into one dictionary keyed by timeline. The stored services, credentials and settings are shared
 * by every query built here.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Diagnostics;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;            
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once, and onLoadComplete is invoked later from the queued work item rather
        /// than on the caller's thread.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
            {
                // Matching ignores case, so a fetcher name such as exchangecalendar also
                // qualifies. Timelines with any other fetcher name are left out of the dictionary
                // passed to the callback.
                var timelines = timelinesWithTimestamps.Keys.Where(t => string.Equals(t.ActivityFetcherName, "ExchangeCalendar", StringComparison.CurrentCultureIgnoreCase)).ToList();

                var dictionary = timelines.Select(delegate (Timeline timeline)
                {
                    // Each timeline gets its own try, so one failing load is logged and does not
                    // stop the others from loading.
                    try
                    {
                        var query = new CalendarQuery(timeline, timelineEntityFactory, office365CalenderService, credentials, iIpe, globalAppSettings);
                        // The local from and to times are converted with DateHandling.DateToInt
                        // into the integer dates that RetrieveActivities takes, the same form that
                        // Enumerate receives.
                        var array = query.RetrieveActivities(DateHandling.DateToInt(fromLocalTime), DateHandling.DateToInt(toLocalTime));
                        // The result carries the activities with an empty folder array and null as
                        // its third argument.
                        return new { Timeline = timeline, Result = new DayViewLoadResult(array, new Folder[0], null) };
                    }
                    catch (Exception ex)
                    {
                        FileLog.Log("timeline '" + timeline.Name + "' loading failed - " + DiagnosticsEnvironment.OnCreateExceptionLogEntry(ex));
                        // A failed timeline still appears in the dictionary, with a null result in
                        // place of a load result.
                        return new { Timeline = timeline, Result = (DayViewLoadResult)null };
                    }
                }).ToDictionary(t => t.Timeline, g => g.Result);
                // The exception argument is always null here, so per-timeline failures show up
                // only in the log and as null results.
                onLoadComplete(dictionary, null);
            });
        }
    }
}
