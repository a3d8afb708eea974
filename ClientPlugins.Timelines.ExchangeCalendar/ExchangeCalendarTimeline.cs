namespace ClientPlugins.Timelines.ExchangeCalendar
{
    using System;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Timelines;

    public class ExchangeCalendarTimeline : Timeline
    {
        /// <summary>
        ///     Properties of the legacy Exchange server mode: the username, and the password protected by the host.
        /// </summary>
        public const string ExchangeUsernamePropertyName = "Office365.Username";

        public const string PasswordPropertyName = "Office365.Password";

        /// <summary>
        ///     Color that is used for the given timeline.
        /// </summary>
        public int Color
        {
            get => GetPropertyValueOrDefault<int>();
            set => Properties["Color"] = value;
        }

        /// <summary>
        ///     Access token for the Exchange calendar sharing
        /// </summary>
        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["AccessToken"] = value;
        }

        /// <summary>
        ///     Serialized token cache.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>();
            set => Properties["SerializedTokenCache"] = value;
        }

        /// <summary>
        ///     Valid until.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["ValidUntilUtc"] = value;
        }

        /// <summary>
        ///     Serialized token cache format.
        /// </summary>
        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["SerializedTokenCacheFormat"] = value;
        }

        /// <summary>
        ///     Id of the Exchange calendar to retrieve the entries from
        /// </summary>
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>();
            set => Properties["ExchangeCalendarId"] = value;
        }

        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>();
            set => Properties["SelectedCalendars"] = value;
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
