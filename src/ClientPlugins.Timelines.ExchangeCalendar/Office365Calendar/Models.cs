using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365Calendar
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>The calendar's colour as hex (#RRGGBB); empty when the calendar has none.</summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365Calendar calendar, CalendarItem[] items)
        {
            Calendar = calendar;
            Items = items;
        }

        public Office365Calendar Calendar { get; }

        public CalendarItem[] Items { get; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public Location Location { get; set; }

        public List<object> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeTimeZone Start { get; set; }

        public DateTimeTimeZone End { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>A time as the calendar gives it: a clock time and the time zone it is in.</summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }

        public string TimeZone { get; set; }
    }

    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }
}
