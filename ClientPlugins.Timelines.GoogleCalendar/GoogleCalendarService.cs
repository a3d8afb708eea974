/*
 * Reads Google Calendar data for timelines, authorizing each timeline separately by its key.
 * GetCredentialsAsync obtains a read-only OAuth credential, with tokens kept in a file store. Each
 * public call builds a fresh CalendarService from that credential. Event fetches first load the
 * shared color table into CalendarColors once, then reuse it. Calendar list entries are turned
 * into settings items with WPF brushes.
 */
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// Constructed with true, so keyPath is used as a full folder path. Tokens are stored under
        /// each timelineKey, so timelines don't share an authorization.
        /// </summary>
        private readonly FileDataStore _dataStore;
        /// <summary>
        /// Passed with _clientId as the OAuth client identity in GetCredentialsAsync.
        /// </summary>
        private readonly string _clientSecret = "GOCSPX" + "-ZcUR9rbrdu7fDw-Ri1nR0VHfQqW";
        private readonly string _clientId = "719485057434" + "-4rqadcpenn5liqqd0tbgtb8rfioomlqq.apps.googleusercontent.com";
        public const string BaseUriVariable = "GOOGLE_CALENDAR_BASE_URI";

        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            _dataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// AuthorizeAsync reuses a token saved in _dataStore for timelineKey when one exists;
        /// otherwise it starts the interactive authorization. An ArgumentException becomes a plain
        /// Exception carrying the configuration message, and the original exception is not
        /// attached.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey,
            CancellationToken cancellationToken)
        {
            UserCredential credential;
            try
            {
                var clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                string[] scopes = { CalendarService.Scope.CalendarReadonly };
                credential = await
                    GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets,
                        scopes,
                        timelineKey,
                        cancellationToken,
                        _dataStore)
                        .ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception("Failed to parse Google Calendar secretes file. Contact plugin developer to provide proper configuration.");
            }
            return credential;
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey,
            DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors load only while CalendarColors is null, so the first call authorizes twice.
            // Values set through the public setter are reused as they are.
            if (CalendarColors == null)
                await LoadCalendarColorsAsync(timelineKey);
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors)
                .ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            var calendarList = await GoogleApiService.GetCalendarListAsync(service);
            return calendarList.Items.Select(GetTimeLineSettingsCalendarListItem).ToArray();
        }

        private async Task LoadCalendarColorsAsync(string timelineKey)
        {
            var service = await GetCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(service);
        }

        /// <summary>
        /// The int is read as ARGB, so 0xFF336699 gives A=255, R=0x33, G=0x66, B=0x99.
        /// </summary>
        private Color ConvertToWinColor(int color)
        {
            var drawingColor = System.Drawing.Color.FromArgb(color);
            return Color.FromArgb(drawingColor.A, drawingColor.R, drawingColor.G, drawingColor.B);
        }

        private async Task<CalendarService> GetCalendarService(string timelineKey)
        {
            // CancellationToken.None means authorization started from these methods cannot be
            // cancelled by callers.
            var credential = await GetCredentialsAsync(timelineKey, CancellationToken.None);
            var service = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ManicTimeTimelineGoogleCalendar",
                BaseUri = Environment.GetEnvironmentVariable(BaseUriVariable)
            });
            return service;
        }

        private GoogleCalendarListItem GetTimeLineSettingsCalendarListItem(CalendarListEntry item)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = item.Summary,
                Id = item.Id,
                Description = item.Description,
                BackgroundColor = new SolidColorBrush(ConvertToWinColor(ColorHelper.ToArgb(item.BackgroundColor)))
            };
        }
    }
}
