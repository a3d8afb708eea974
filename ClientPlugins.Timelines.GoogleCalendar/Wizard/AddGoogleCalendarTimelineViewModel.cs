/*
 * Drives the single wizard page that adds or edits a Google Calendar timeline. For a new timeline,
 * the Authorize command fetches a user credential under a random per-page key and then lists the
 * calendars. For an edited timeline, the list loads at once with the timeline's stored key, and
 * its saved calendars start checked. Moving on runs SaveTimeline on the UI dispatcher, which
 * checks for a credential and at least one checked calendar before handing the timeline to the
 * wizard state. Cancelling during authorization cancels the credential request.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
{
    /// <summary>
    /// A fresh key per page instance: the credential and the calendar list are requested with it,
    /// and a new timeline keeps it as its TimelineKey.
    /// </summary>
    readonly string clientTokenKey = Guid.NewGuid().ToString();
    readonly ITimelineFactory timelineFactory;
    readonly GoogleCalendarService googleCalendarService;
    DelegateCommand authorizeCommand;
    string title;
    bool connectionStatusVisible;
    Exception error;
    GoogleCalendarListItem[] calendarList;
    bool calendarListVisible;
    string connectionErrorHelpTopic;
    UserCredential userCredential;
    /// <summary>
    /// Set only while VerifyCredentials runs; OnCancel treats a non-null value as a pending
    /// authorization.
    /// </summary>
    CancellationTokenSource refreshCancellationTokenSource;

    public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
    {
        this.timelineFactory = timelineFactory;
        this.googleCalendarService = googleCalendarService;

        Name = Translation.Current[Texts.GoogleCalendarPlugin.AddGoogleCalendarTimeline];
        Title = Translation.Current[Texts.GoogleCalendarPlugin.AddGoogleCalendarTimeline];
        HelpTopic = WebTopics.HelpAddGoogleTimeline;
        AuthorizeCommand = new DelegateCommand(ReloadCredentialsAndCalendarList);
        ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
    }

    public DelegateCommand AuthorizeCommand
    {
        get => authorizeCommand;
        private set => authorizeCommand = value;
    }

    public string Title
    {
        get => title;
        set
        {
            if (title == value) return;
            title = value;
            OnPropertyChanged(nameof(Title));
        }
    }

    public bool ConnectionStatusVisible
    {
        get => connectionStatusVisible;
        set
        {
            if (connectionStatusVisible == value) return;
            connectionStatusVisible = value;
            OnPropertyChanged(nameof(ConnectionStatusVisible));
            // ConnectionSuccessful is announced alongside, so the shown status is re-read whenever
            // this flag changes.
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public Exception Error
    {
        get => error;
        set
        {
            if (error == value) return;
            error = value;
            // Every change, including to null, is passed to ShowError;
            // ReloadCredentialsAndCalendarList clears the backing field directly, which skips this
            // call.
            ViewHelper.ShowError(WindowHost, error);
            OnPropertyChanged(nameof(ConnectionSuccessful));
        }
    }

    public GoogleCalendarListItem[] CalendarList
    {
        get => calendarList;
        set
        {
            if (calendarList == value) return;
            calendarList = value;
            OnPropertyChanged(nameof(CalendarList));
        }
    }

    public bool CalendarListVisible
    {
        get => calendarListVisible;
        set
        {
            if (calendarListVisible == value) return;
            calendarListVisible = value;
            OnPropertyChanged(nameof(CalendarListVisible));
        }
    }

    public string ConnectionErrorHelpTopic
    {
        get => connectionErrorHelpTopic;
        set
        {
            if (connectionErrorHelpTopic == value) return;
            connectionErrorHelpTopic = value;
            OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ?:, so a new timeline with no credential is never successful;
    /// otherwise success means there is no error.
    /// </summary>
    public bool ConnectionSuccessful => State.EditedTimeline == null && userCredential == null ? false : Error == null;

    public override async void OnViewLoaded(bool isReloaded)
    {
        base.OnViewLoaded(isReloaded);

        var isNewTimeline = State.EditedTimeline == null;

        if (!isNewTimeline)
        {
            Title = string.IsNullOrEmpty(State.EditedTimeline!.DisplayName) ? Translation.Current[Texts.GoogleCalendarPlugin.GoogleCalendar] : State.EditedTimeline.DisplayName;

            try
            {
                // Editing needs no sign-in here: the list is requested with the timeline's own
                // key, and a failure shows as Error.
                await LoadCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }

        // Authorization is only offered for new timelines; an edited timeline keeps the key it was
        // saved with.
        AuthorizeCommand.CanExecute = isNewTimeline;
    }

    async void ReloadCredentialsAndCalendarList()
    {
        try
        {
            IsRefreshing = true;
            error = null;

            refreshCancellationTokenSource = new CancellationTokenSource();
            ShowCancelButton = true;

            // Cancellation ends in the empty catch below, so no error is shown, while any other
            // failure drops the credential. Either way, the calendar list is then loaded.
            await VerifyCredentials(refreshCancellationTokenSource.Token);
        }
        catch(OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            userCredential = null;
            Error = ex;
        }
        finally
        {
            ShowCancelButton = false;
            IsRefreshing = false;
            // Nulled after every attempt, so a later Cancel no longer tries to cancel it.
            refreshCancellationTokenSource = null;
        }

        try
        {
            await LoadCalendarList();
        }
        catch (Exception ex)
        {
            Error = ex;
        }
        
        // Announced even when no property changed, because userCredential is a plain field that
        // the binding cannot observe.
        OnPropertyChanged(nameof(ConnectionSuccessful));
        ConnectionStatusVisible = true;
    }

    async Task LoadCalendarList()
    {
        var timeline = (GoogleCalendarTimeline?) State.EditedTimeline;
        if (timeline == null)
        {
            CalendarList = await googleCalendarService.GetCalendarList(clientTokenKey);
        }
        else
        {
            CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);
            if (timeline.CalendarsToShow != null)
            {
                // Items whose Id is in the saved CalendarsToShow start checked; the rest are left
                // as the service returned them.
                CalendarList.Each(c =>
                {
                    if (timeline.CalendarsToShow.Contains(c.Id))
                        c.IsChecked = true;
                });
            }
        }

        CalendarListVisible = true;
    }

    async Task<bool> VerifyCredentials(CancellationToken cancellationToken)
    {
        userCredential = await googleCalendarService.GetCredentialsAsync(clientTokenKey, cancellationToken);
        return userCredential != null;
    }

    public override async Task<bool> CanMoveToNextPage()
    {
        // SaveTimeline does its work through Dispatcher.Invoke, so the properties and State
        // callbacks are touched on the UI thread whatever thread this task runs on.
        return await Task.Factory.StartNew(() => SaveTimeline());
    }

    bool SaveTimeline()
    {
        return Application.Current.Dispatcher.Invoke(() =>
        {
            // Hidden during the save and shown again only when validation fails.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // Without a credential from Authorize, nothing is saved and no error is shown.
                if (userCredential == null)
                    return false;

                timeline = (GoogleCalendarTimeline) timelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.SourceTypeName);
                timeline.SourceAddress = "";
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.TimelineKey = clientTokenKey;
            }
            else
            {
                timeline = (GoogleCalendarTimeline) State.EditedTimeline!;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current[Texts.GoogleCalendarPlugin.GoogleCalendar] : Title;
            // Five minutes for every timeline saved here, new or edited.
            timeline.UpdateInterval = 5.Minutes();

            // A list that never loaded counts as having no checked calendars.
            var checkedCalendars = CalendarList?.Where(c => c.IsChecked).ToArray() ?? [];
            if (!checkedCalendars.Any())
            {
                // The Error setter displays this message, and the page stays open.
                Error = new ArgumentException(Texts.GoogleCalendarPlugin.AtLeastOneCalendarMustBeSelected);
                ConnectionStatusVisible = true;
                return false;
            }
            timeline.CalendarsToShow = checkedCalendars.Select(c => c.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                State.AddTimeline!(timeline);
            }
            else
            {
                State.UpdateTimeline!(timeline);
            }

            return true;
        });
    }

    public override WizardModel<TimelineEditorWizardState>? GetNextPage()
    {
        return null;
    }

    public override bool IsLastPage => true;

    protected override void OnCancel()
    {
        // Only acts while an authorization is pending: it cancels the credential request and asks
        // to close with Cancel; otherwise this override does nothing.
        if (refreshCancellationTokenSource != null)
        {
            refreshCancellationTokenSource.Cancel();
            refreshCancellationTokenSource.Dispose();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
