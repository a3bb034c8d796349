/*
 * Checks that the Google calendar plugin shows events only from the calendars named in
 * CalendarsToShow, in both the day view and activities. Colours are kept per calendar, all-day
 * events are marked inactive, and each day is clipped to its own bounds.
 */
using Xunit;

namespace Plugins.Tests;

public class GoogleTests
{
    /// <summary>
    /// The token sits beside properties at the timeline level, not inside them as in the Exchange
    /// timelines.
    /// </summary>
    private const string WorkAndHome = """
        [{ "timelineType": "ManicTime/GoogleCalendar", "sourceType": "ManicTime/GoogleCalendar", "timelineKey": "google-1", "displayName": "Google",
           "properties": { "CalendarsToShow": [ "work", "home" ] }, "accessToken": "stand-in-token" }]
        """;

    [Fact]
    public void DayViewShowsTheDaysEventsOfTheShownCalendarsClippedToTheDay()
    {
        // Both calendars contribute an all-day row, and the location is shown in brackets after
        // the title.
        Assert.Equal([
            "Google (ManicTime/GoogleCalendar)",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Work #AC725E]  inactive",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Holiday  [Home #D06B64]  inactive",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup ( Room 1)  [Work #AC725E]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Work #AC725E]",
            "  2026-12-18 16:00 - 2026-12-18 17:00  Dentist  [Home #D06B64]",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Work #AC725E]"
        ], Runner.Run(WorkAndHome, "dayview", "2026-12-18"));
    }

    [Fact]
    public void ActivitiesGiveEachDayOfTheRangeLatestFirst()
    {
        // The later day's rows come before the earlier day's, and the event crossing midnight is
        // split into one row for each day.
        Assert.Equal([
            "Google (ManicTime/GoogleCalendar)",
            "  2026-12-19 00:00 - 2026-12-20 00:00  Party  [Work #AC725E]  inactive",
            "  2026-12-19 00:00 - 2026-12-20 00:00  Holiday  [Home #D06B64]  inactive",
            "  2026-12-19 00:00 - 2026-12-19 02:00  Release night  [Work #AC725E]",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Work #AC725E]  inactive",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Work #AC725E]",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Holiday  [Home #D06B64]  inactive",
            "  2026-12-18 16:00 - 2026-12-18 17:00  Dentist  [Home #D06B64]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Work #AC725E]",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup ( Room 1)  [Work #AC725E]"
        ], Runner.Run(WorkAndHome, "activities", "2026-12-18", "2026-12-19"));
    }
}
