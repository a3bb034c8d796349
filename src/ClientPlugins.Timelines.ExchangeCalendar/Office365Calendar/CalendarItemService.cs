using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end, from its time zone (else the mailbox's) to local time, clipped to the range;
        /// null when the item lies outside the range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = ToLocalTime(item.Start, mailboxTimeZone);
            var end = ToLocalTime(item.End, mailboxTimeZone);
            if (start >= to || end <= from)
                return null;

            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        private static DateTime ToLocalTime(DateTimeTimeZone time, TimeZoneInfo mailboxTimeZone)
        {
            var timeZone = string.IsNullOrEmpty(time.TimeZone) ? mailboxTimeZone : TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone);
            return TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
        }
    }

    public class CalendarItemTimes
    {
        public CalendarItemTimes(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }

        public DateTime EndTime { get; }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>The colour (ARGB) of a calendar that has none of its own.</summary>
        public static int Get()
        {
            return unchecked((int)0xFF0078D4);
        }
    }
}
