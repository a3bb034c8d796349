/*
 * Holds a calendar's display name and identifier as two plain settable strings, with no
 * validation.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        private string _name;
        private string _id;

        public string Name
        {
            get => _name;
            set => _name = value;
        }

        public string Id
        {
            get => _id;
            set => _id = value;
        }
    }
}
