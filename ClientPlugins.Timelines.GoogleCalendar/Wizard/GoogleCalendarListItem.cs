/*
 * A Google calendar row in the wizard list. IsChecked raises PropertyChanged only on a real
 * change, and SaveTimeline reads it to pick calendars. Summary, Id, Description and
 * BackgroundColor are plain properties whose later changes are not announced.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public string Summary { get; set; }

        public string Id { get; set; }

        public string Description { get; set; }

        public SolidColorBrush BackgroundColor { get; set; }
    }
}
