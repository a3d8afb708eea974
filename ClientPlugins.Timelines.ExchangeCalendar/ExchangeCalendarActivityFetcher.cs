/*
 * Supplies activities for an Exchange calendar timeline to the plugin host by handing the work to
 * CalendarQuery. The constructor only stores the services, credentials and settings. Each
 * Enumerate call builds a fresh CalendarQuery from them and returns its activities for the
 * requested date range, latest end time first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Diagnostics;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalenderService;        
        private readonly IPE iIpe;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalenderService, IPE iIpe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalenderService = office365CalenderService;            
            this.iIpe = iIpe;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// As an iterator, this method does no work when called. The CalendarQuery is built and
        /// queried only when the caller starts enumerating, and again on each new enumeration of
        /// the returned sequence.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var calendarQuery = new CalendarQuery(timeline, timelineEntityFactory, office365CalenderService, credentials, iIpe, globalAppSettings);
            // OrderByDescending reads the whole result before yielding the first activity, so
            // callers receive nothing until the full range has been retrieved.
            foreach (var activity in calendarQuery.RetrieveActivities(startDate, endDate).OrderByDescending(a=>a.EndTime))
                yield return activity;
        }
    }
}
