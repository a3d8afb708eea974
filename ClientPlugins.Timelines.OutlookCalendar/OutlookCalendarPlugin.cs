/*
 * Registers an Outlook calendar source and timeline with the host while the plugin is being
 * constructed. One shared type name ties the pieces together: a timeline type that allows several
 * instances, a factory for its timeline objects, an entity factory for SingleGroupActivity, a
 * day-view loader, a local source type with a help topic, a wizard view-model factory and an
 * activity fetcher. The configurator adds the loader and fetcher to the dependency container as
 * singletons and the wizard view model as transient, and the plugin constructor receives them from
 * there.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Presenters.Dialogs.SourceTab;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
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

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The name lambda calls the translator each time a display name is requested, rather
            // than translating once at registration.
            TimelineType timelineType =
                new TimelineType(
                    pluginContext.Spec,
                    TimelineTypeName,
                    () => translator.GetTranslation(DisplayNameKey))
                    .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each created timeline captures the timelineType built above, so every instance
            // refers to the registered type and takes its default display name from it.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(
                TimelineTypeName,
                () => new OutlookCalendarTimeline(
                    timelineType,
                    DisplayNameKey,
                    DisplayNameKey,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                SourceTypeName,
                () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);

            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                    SourceTypeName,
                    () => translator.GetTranslation(DisplayNameKey),
                    SourceTypeGroupType.Local)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));

            // A factory delegate is registered rather than one view model, so the registry can
            // create a wizard view model whenever it needs one.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        }
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // As singletons, the loader and fetcher given to the plugin constructor are the same
            // instances that the source type registry keeps.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient registration gives a new wizard view model each time one is resolved.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
