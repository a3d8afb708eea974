/*
 * Adds the plugin's services to the container, and GoogleCalendarService is built once from the
 * plugin's content directory.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext): IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));

        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        // Transient registration gives every request for the add-timeline wizard a fresh view
        // model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
