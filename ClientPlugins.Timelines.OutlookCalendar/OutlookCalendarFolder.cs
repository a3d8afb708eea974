/*
 * Plain holder pairing an Outlook calendar folder's display name with its identifier.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        string name;
        public string Name { get { return name; } set { name = value; } }

        string id;
        public string Id { get { return id; } set { id = value; } }
    }
}
