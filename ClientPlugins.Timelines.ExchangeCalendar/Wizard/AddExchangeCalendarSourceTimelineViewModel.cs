/*
 * Wizard page that sets up a timeline fed from an Office 365 calendar. When the connection is
 * tested, it refreshes the sign-in token silently, loads the account's calendars and pre-ticks the
 * ones the timeline already uses. On finishing, it writes the title, update interval, colour,
 * token data and ticked calendar ids into a new or existing ExchangeCalendarTimeline, then adds or
 * updates it in the wizard state. When an existing timeline is edited, OnViewLoaded restores its
 * fields and stored credentials and runs the connection test at once. While a test runs, a
 * cancellation source is held that OnCancel can use to abort it.
 */
#region

using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Single, final wizard page; GetNextPage returns null and IsLastPage is true, so a successful
    /// CanMoveToNextPage is the last step.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly Office365Authentication _office365Authentication;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;

        /// <summary>
        /// Set only when an existing timeline is edited; TestConnection passes its negation to
        /// RefreshTokenSilentlyAsync, so editing sends false and a new timeline sends true.
        /// </summary>
        private bool _shouldClearCache;

        private DelegateCommand _TestConnectionCommand;

        private string _updateInterval;

        private string _Title;

        private bool _ConnectionStatusVisible;

        private bool _IsAuthSuccess;

        private Exception _Error;

        private bool _NoCalendarsSelectedMessageVisible;

        private string _ConnectionErrorHelpTopic;

        private bool _CalendarListVisible;

        /// <summary>
        /// Non-null only while TestConnection is running; its finally block clears it, so OnCancel
        /// does nothing outside that window.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        #region Properties

        private Office365CalendarViewModelItem[] _CalendarList;

        public DelegateCommand TestConnectionCommand
        {
            get => _TestConnectionCommand;
            set => _TestConnectionCommand = value;
        }

        /// <summary>
        /// Interval in whole seconds, kept as text for binding; CanMoveToNextPage replaces
        /// unparsable text before saving.
        /// </summary>
        public string UpdateInterval
        {
            get => _updateInterval;
            set
            {
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => _Title;
            set
            {
                if (_Title == value)
                {
                    return;
                }

                _Title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => _ConnectionStatusVisible;
            set
            {
                if (_ConnectionStatusVisible == value)
                {
                    return;
                }

                _ConnectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => _IsAuthSuccess;
            set
            {
                if (_IsAuthSuccess == value)
                {
                    return;
                }

                _IsAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
            }
        }

        /// <summary>
        /// Compared by reference, so assigning a different exception object always notifies even if
        /// its message is the same.
        /// </summary>
        public Exception Error
        {
            get => _Error;
            set
            {
                if (_Error == value)
                {
                    return;
                }

                _Error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => _NoCalendarsSelectedMessageVisible;
            set
            {
                if (_NoCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                _NoCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => _ConnectionErrorHelpTopic;
            set
            {
                if (_ConnectionErrorHelpTopic == value)
                {
                    return;
                }

                _ConnectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => _CalendarListVisible;
            set
            {
                if (_CalendarListVisible == value)
                {
                    return;
                }

                _CalendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        /// <summary>
        /// Replaced as a whole by LoadCalendarList; the items' IsChecked flags are what
        /// SaveExchangeCalendarTimeline reads as the selection.
        /// </summary>
        public Office365CalendarViewModelItem[] CalendarList
        {
            get => _CalendarList;
            set
            {
                if (_CalendarList == value)
                {
                    return;
                }

                _CalendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        #endregion

        /// <summary>
        /// Defaults for a new timeline: a 60 second interval, the test command enabled and
        /// authentication marked as not yet successful.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService)
        {
            _timelineFactory = timelineFactory;
            _credentials = credentials;
            _office365Authentication = authentication;
            _office365CalenderService = office365CalenderService;
            Name = Translation.Current["Exchange"];
            Title = Translation.Current["Exchange"];
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["ExampleTimelineName"]
                    : State.EditedTimeline.DisplayName;
                // Assumes the edited timeline is an ExchangeCalendarTimeline; any other type
                // throws InvalidCastException here.
                ExchangeCalendarTimeline editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                // A stored interval of five minutes becomes "300"; the invariant culture keeps the
                // text parsable by int.Parse later.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                if (editedTimeline.AccessToken != null)
                {
                    // Only timelines that already hold an access token seed the shared credentials
                    // used by the silent refresh.
                    _credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);
                }

                _shouldClearCache = true;
                // TestConnection is async void and returns at its first await, so the next line
                // disables the command while the test is still running; a failed test re-enables
                // it.
                TestConnection();
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Clears the previous status, refreshes the token, then loads calendars; any exception
        /// from either step is shown through Error and ConnectionStatusVisible.
        /// </summary>
        private async void TestConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                IsRefreshing = true;
                _cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;
                // ConfigureAwait(false) lets the rest of this method continue off the UI thread,
                // which is why the catch block marshals the CanExecute change through the
                // dispatcher.
                await _office365Authentication
                    .RefreshTokenSilentlyAsync(!_shouldClearCache, _cancellationTokenSource.Token)
                    .ConfigureAwait(false);
                await LoadCalendarList().ConfigureAwait(false);
                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                Error = ex;
                ConnectionStatusVisible = true;
                IsAuthSuccess = false;
                ApplicationLog.WriteError(ex);
                CalendarListVisible = false;
                Application.Current.Dispatcher.Invoke(() => TestConnectionCommand.CanExecute = true);
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Loads the account's calendars and, when editing, ticks those whose Id is in the
        /// timeline's SelectedCalendars; an exception here propagates to TestConnection.
        /// </summary>
        private async Task LoadCalendarList()
        {
            ExchangeCalendarTimeline timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            CalendarList = await _office365CalenderService.GetCalendarViewModelItems();

            if (timeline != null)
            {
                if (timeline.SelectedCalendars != null)
                {
                    // Ids in SelectedCalendars that no longer match any loaded calendar are
                    // ignored; unmatched calendars keep their loaded IsChecked value.
                    CalendarList.Each(c =>
                    {
                        if (timeline.SelectedCalendars.Contains(c.Id))
                        {
                            c.IsChecked = true;
                        }
                    });
                }
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// Keeps an edited timeline's colour; a new timeline gets the fixed RGB value 238, 202,
        /// 244.
        /// </summary>
        private int CurrentAccountColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;
            }

            return ColorHelper.RgbValuesToColor(238, 202, 244);
        }

        /// <summary>
        /// The work is queued to the thread pool but runs synchronously on the UI thread through
        /// Dispatcher.Invoke, so bound properties and the message box are touched from the UI
        /// thread.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run(() =>
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // For example "" or "abc", or a number too large for int, is replaced with
                    // "60"; "90" is kept, so the int.Parse in the save routine receives valid
                    // text.
                    if (string.IsNullOrEmpty(UpdateInterval) || int.TryParse(UpdateInterval, out int _) == false)
                    {
                        UpdateInterval = "60";
                    }

                    if (SaveExchangeCalendarTimeline())
                    {
                        return true;
                    }

                    // When the save failed only because no calendar was ticked, that message is
                    // shown instead of the connection status; otherwise the status and Error from
                    // the exception are shown.
                    ConnectionStatusVisible = NoCalendarsSelectedMessageVisible == false;
                    return false;
                }));
        }

        /// <summary>
        /// Returns true after the timeline is added or updated in State; returns false when no
        /// calendar is ticked or any step throws.
        /// </summary>
        private bool SaveExchangeCalendarTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    timeline = (ExchangeCalendarTimeline)_timelineFactory.Create(
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.SourceTypeName);
                    timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)State.EditedTimeline;
                }

                timeline.DisplayName = string.IsNullOrEmpty(Title)
                    ? Translation.Current["OfficeExampleTimelineName"]
                    : Title;

                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? 60
                    : int.Parse(UpdateInterval));

                timeline.Color = CurrentAccountColor();

                // Both properties are removed unconditionally; TryRemove simply returns false when
                // a key is absent.
                timeline.Properties.TryRemove(ExchangeCalendarTimeline.ExchangeUsernamePropertyName, out _);
                timeline.Properties.TryRemove("Office365.Domain", out _);

                // Token data comes from the shared credentials, as refreshed by the last
                // successful connection test.
                timeline.AccessToken = _credentials.AccessToken;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_credentials.ValidUntilUtc);

                timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

                if (_credentials.SerializedTokenCache != null)
                {
                    // Each element of the token cache is stored as an int; when the credentials
                    // hold no cache, the timeline's existing value is left unchanged.
                    timeline.SerializedTokenCache =
                        _credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                timeline.SourceAddress = "";

                // If CalendarList was never loaded it is null, this line throws, and the catch
                // below reports it through Error.
                var selected = CalendarList.Where(d => d.IsChecked).ToArray();

                // For an edited timeline, the fields above are already changed on the same object
                // before this early return, even though nothing is saved to State.
                if (!selected.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow,
                        Translation.Current["NoCalendarSelectedSaveAnyway"],
                        Translation.Current["SelectCalendar"], MessageButtons.Ok);
                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                timeline.SelectedCalendars = selected.Select(d => d.Id).ToArray();

                // A null EditedTimeline means the timeline was created by the factory above, so it
                // is added; otherwise the edited instance is updated in place.
                if (State.EditedTimeline == null)
                {
                    State.AddTimeline(timeline);
                }
                else
                {
                    State.UpdateTimeline(timeline);
                }
            }
            catch (Exception ex)
            {
                // Marks authentication as failed so the page no longer shows a successful
                // connection, and exposes the exception; the caller then makes the status visible.
                IsAuthSuccess = false;
                Error = ex;
                return false;
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Copies the field to a local first because TestConnection's finally block may set it to
        /// null at the same time; cancelling also closes the wizard with the Cancel result.
        /// </summary>
        protected override void OnCancel()
        {
            var cancellationTokenSource = _cancellationTokenSource;
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }
    }
}
