/*
 * Supplies a Google Calendar timeline's activities newest first, one day at a time. Enumerate
 * reads the day-start shift from the global settings, then walks day numbers from endDate back to
 * startDate. For each day it asks GoogleCalendarImporter for the events between the shifted day
 * bounds and yields them by descending end time. Because it is an iterator, no events are fetched
 * until the caller enumerates, and each earlier day is fetched only when the caller reaches it.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Shared.Windows;


namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;
    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter,
        GlobalAppSettings globalAppSettings)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
        this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The cast throws InvalidCastException if the timeline is not a GoogleCalendarTimeline.
        var googleCalendarTimeline = (GoogleCalendarTimeline) timeline;
        var dayStartTimeShift = globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
        // Counting down keeps the whole sequence newest first; when startDate is greater than
        // endDate nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            // The factory lambdas let the importer create groups and activities bound to this
            // timeline.
            var googleCalendarActivities = googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey,
                () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline),
                googleCalendarTimeline.CalendarsToShow,
                WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartTimeShift),
                WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartTimeShift));
            foreach (var activity in googleCalendarActivities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
