/*
 * Pack URIs of the plugin's embedded images, each built by appending a file name to the assembly's
 * Images folder path.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarUrls
    {
        private const string ImagesPath = "pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Images/";

        public const string ExchangeTimelineIcon = ImagesPath + "ExchangeTimeline.png";

        public const string ExchangeIcon32 = ImagesPath + "Exchange32.png";
    }
}
