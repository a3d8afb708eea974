/*
 * A checkable Outlook folder row for the wizard list. Both properties raise PropertyChanged only
 * on a real change. The event starts with an empty handler, so OnPropertyChanged can invoke it
 * without a null check. The names are passed as strings and must match the property names for
 * bindings to update.
 */
using System.ComponentModel;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool isChecked = false;
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                    return;

                isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        private OutlookCalendarFolder outlookCalendarFolder;
        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return outlookCalendarFolder; }
            set
            {
                if (outlookCalendarFolder == value)
                    return;

                outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }
    }
}
