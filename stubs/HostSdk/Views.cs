// Stand-in for the host application's views and wizard types (WPF: built here, not run).
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    /// <summary>What the add/edit timeline wizard works on: the edited timeline, or how to add a new one.</summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }

        public Action<Timeline> AddTimeline { get; set; }

        public Action<Timeline> UpdateTimeline { get; set; }
    }

    /// <summary>One page of a wizard: the host shows it in its view and asks it whether it may go on.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool _isRefreshing;
        private bool _showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }

        public string HelpTopic { get; set; }

        public TState State { get; set; }

        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => _isRefreshing;
            set { _isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => _showCancelButton;
            set { _showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage() => Task.FromResult(true);

        public abstract WizardModel<TState> GetNextPage();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        public static void ShowMessage(Window owner, string message, string caption, MessageButtons buttons) =>
            MessageBox.Show(owner, message, caption, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool _canExecute = true;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => _canExecute;
            set { _canExecute = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
        }

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Has no translations: a key stands for its text.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }

    public static class Texts
    {
        public static class GoogleCalendarPlugin
        {
            public const string GoogleCalendar = "GoogleCalendar";
            public const string AddGoogleCalendarTimeline = "AddGoogleCalendarTimeline";
            public const string AtLeastOneCalendarMustBeSelected = "AtLeastOneCalendarMustBeSelected";
        }
    }
}
