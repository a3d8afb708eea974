/*
 * Wires the Google Calendar timeline into the host when the plugin is constructed. The constructor
 * registers the timeline type, a factory for timeline instances, and the entity type used for its
 * activities. Under the same source-type key it also registers the day-view loader, the
 * add-timeline view model factory and the activity fetcher. It then calls Create to register a
 * default timeline instance.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Presenters.Dialogs.SourceTab;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin 
{
    /// <summary>
    /// Both type names hold the same string, so one key serves both the timeline registry and the
    /// source registry.
    /// </summary>
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    
    /// <summary>
    /// Name is a translation key, and it is resolved through the translator wherever user-facing
    /// text is needed.
    /// </summary>
    private const string Name = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The name is a lambda, so it is translated each time it is read, not when the plugin
        // starts.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(Name))
            .WithAllowMultipleInstances(true);

        timelineTypeRegistry.RegisterTimeline(timelineType);
        timelineTypeRegistry.RegisterTimelineFactory(
            TimelineTypeName,
            () => new GoogleCalendarTimeline(timelineType, Name, Name, tl => tl.TimelineType.GetDefaultDisplayName()));
        // Every entity created for this source type is a SingleGroupActivity.
        timelineTypeRegistry.RegisterTimelineEntityFactory(SourceTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(Name), SourceTypeGroupType.Online)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);

        Create(translator, timelineType);
    }

    /// <summary>
    /// Registers one timeline instance on the given type, using a translated name and description.
    /// </summary>
    public static void Create(ITranslator translator, TimelineType timelineType)
    {
        timelineType.RegisterTimeline(new GoogleCalendarTimeline(
            timelineType,
            translator.GetTranslation(Name),
            translator.GetTranslation(
                "The Google Calendar timeline displays activities from the calendars of the Google account that is currently logged in. \n" +
                "You can configure how activities are displayed on this timeline inside Settings -> Edit properties."),
            tl => tl.TimelineType.GetDefaultDisplayName()));
    }
}
