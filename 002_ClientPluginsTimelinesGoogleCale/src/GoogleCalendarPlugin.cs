using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin 
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    
    private const string Name = "ManicTime.Plugin.GoogleCalendar.Name";
    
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
