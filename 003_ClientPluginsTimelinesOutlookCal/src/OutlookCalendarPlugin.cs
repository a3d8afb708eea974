using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        private const string DisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
