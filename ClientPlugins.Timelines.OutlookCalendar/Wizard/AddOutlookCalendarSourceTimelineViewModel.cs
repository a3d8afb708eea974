/*
 * Drives the single wizard page that adds or edits an Outlook calendar timeline. On load it copies
 * the edited timeline's title and category flag, then lists every Outlook calendar folder,
 * checking those the timeline already uses. Moving on saves synchronously: at least one folder
 * must be checked, each kept folder keeps its earlier colour, and the timeline goes to the wizard
 * state as added or updated.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;

        private string _Title;

        /// <summary>
        /// True by default, so a new timeline uses categories unless the user unchecks it.
        /// </summary>
        private bool _UseCategories = true;

        /// <summary>
        /// Starts empty rather than null, so after a failed folder load the save still runs and
        /// reports that no calendar is selected.
        /// </summary>
        private OutlookCalendarModelItem[] _CalendarList = new OutlookCalendarModelItem[0];

        private Exception _Error;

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

        public bool UseCategories
        {
            get => _UseCategories;
            set
            {
                if (_UseCategories == value)
                {
                    return;
                }

                _UseCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public OutlookCalendarModelItem[] CalendarList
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
                // Only announces the change; showing the message is left to the caller, as
                // SaveOutlookCalendarTimeline does.
                OnPropertyChanged(nameof(Error));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            _timelineFactory = timelineFactory;
            Name = Translation.Current["Outlook"];
            Title = Translation.Current["Outlook"];
            HelpTopic = WebTopics.HelpAddOutlookTimeline;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Null for a new timeline; the direct cast throws InvalidCastException for any other
            // timeline type.
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null)
            {
                Title = editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                // Folders match saved calendars by Id, so a renamed folder stays checked.
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders()
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = editedTimeline != null
                                    && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                // The error is logged and kept in Error without a message box, and the list stays
                // as it was.
                ApplicationLog.WriteError(ex);
                Error = ex;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The save runs synchronously on the calling thread, so the task is already complete
            // when returned.
            return Task.FromResult(SaveOutlookCalendarTimeline());
        }

        private bool SaveOutlookCalendarTimeline()
        {
            var checkedFolders = CalendarList.Where(c => c.IsChecked).Select(c => c.OutlookCalendarFolder).ToArray();
            if (!checkedFolders.Any())
            {
                // Shown at once and the save is refused, so the page stays open.
                Error = new ArgumentException(Translation.Current["SelectCalendar"]);
                ViewHelper.ShowError(WindowHost, Error);
                return false;
            }

            Error = null;

            var timeline = (OutlookCalendarTimeline)State.EditedTimeline
                           ?? (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName);
            // Captured before OutlookCalendars is replaced below, so colours can be looked up from
            // the old list.
            var previousCalendars = timeline.OutlookCalendars;

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Outlook"] : Title;
            timeline.UseCategories = UseCategories;
            // A folder saved before keeps its colour, and a new one gets a colour from
            // RandomColorGenerator for its name. Unchecked folders drop out of the list.
            timeline.OutlookCalendars = checkedFolders
                .Select(folder => new OutlookCalendar
                {
                    Name = folder.Name,
                    OutlookCalendarId = folder.Id,
                    Color = previousCalendars.FirstOrDefault(c => c.OutlookCalendarId == folder.Id)?.Color
                            ?? RandomColorGenerator.GetRandomColor(folder.Name)
                })
                .ToList();

            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;
    }
}
