/*
 * Registers the Exchange calendar integration with the ManicTime plugin host.
 * ExchangeCalendarPlugin receives its dependencies through its constructor and does all its work
 * there. It registers the timeline type, factories for the timeline and its activities, the day
 * view loader, the source type shown when adding a timeline, the add-timeline view model factory
 * and the activity fetcher. Every registration is keyed by the same SourceTypeName string, so they
 * all resolve to this one source.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Presenters.Dialogs;
using Finkit.ManicTime.Client.Presenters.Dialogs.SourceTab;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Plugins;
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared;
using Msg = Finkit.ManicTime.Shared.Msg;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        /// <summary>
        /// TimelineTypeName holds the same string; the plugin below uses SourceTypeName for both
        /// the timeline type and the source type.
        /// </summary>
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";

        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }


    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string _nameProperty = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Names are passed as lambdas, so each request looks the translation up again instead
            // of fixing it here; allowing multiple instances lets more than one Exchange calendar
            // timeline be added.
            TimelineType timelineType =
                new TimelineType(
                    pluginContext.Spec,
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation(Msg.ExchangeCalendar))
                    .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new ExchangeCalendarTimeline gets the timelineType instance created above, and
            // its display name comes from that type's default name.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    Msg.ExchangeCalendar,
                    ExchangeCalendarUrls.ExchangeTimelineIcon,
                    timeline => timeline.TimelineType.GetDefaultDisplayName()));

            // Activities for these timelines are created as SingleGroupActivity objects.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                loader);

            // The source type is listed as an online source, with help topic, icon and a
            // translated description.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(
                    ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation(Msg.ExchangeCalendar),
                    SourceTypeGroupType.Online)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path(ExchangeCalendarUrls.ExchangeIcon32)
                .WithGetDescription(() => translator.GetTranslation(Msg.ConnectExchangeCalendar)));

            // The Func is called each time a new add-timeline view model is needed.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

            sourceTypeRegistry.RegisterActivityFetcher(
                ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
