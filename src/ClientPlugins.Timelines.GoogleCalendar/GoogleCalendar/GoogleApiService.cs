using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

public static class GoogleApiService
{
    /// <summary>
    /// Gets the events of each calendar in the range, recurring events expanded, one group per calendar.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService calendarService, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> calendarColors)
    {
        var calendars = (await GetCalendarListAsync(calendarService).ConfigureAwait(false)).Items ?? [];
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            var calendar = calendars.FirstOrDefault(c => c.Id == calendarId);
            var calendarEvents = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = calendarService.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                request.SingleEvents = true;
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync().ConfigureAwait(false);
                calendarEvents.AddRange((page.Items ?? []).Select(ToCalendarEvent));
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            groups.Add(new CalendarEventGroup
            {
                Id = calendarId,
                Title = calendar?.Summary ?? calendarId,
                Color = calendar?.ColorId != null && calendarColors.TryGetValue(calendar.ColorId, out var color) ? ColorHelper.ToRgb(color.Background) : 0,
                CalendarEvents = calendarEvents.ToArray()
            });
        }
        return groups.ToArray();
    }

    public static Task<CalendarList> GetCalendarListAsync(CalendarService calendarService) =>
        calendarService.CalendarList.List().ExecuteAsync();

    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService calendarService) =>
        (await calendarService.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    private static CalendarEvent ToCalendarEvent(Event apiEvent) => new()
    {
        Id = apiEvent.Id,
        Summary = apiEvent.Summary,
        Location = apiEvent.Location,
        Description = apiEvent.Description,
        IsAllDay = apiEvent.Start.Date != null,
        StartTime = ToLocalTime(apiEvent.Start),
        EndTime = ToLocalTime(apiEvent.End)
    };

    // An all-day event has a date without a time: it starts at that date's midnight here.
    private static DateTimeOffset ToLocalTime(EventDateTime time) =>
        time.Date != null ? new DateTimeOffset(DateTime.Parse(time.Date, System.Globalization.CultureInfo.InvariantCulture)) : new DateTimeOffset(time.DateTime.Value.ToLocalTime());
}

public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
