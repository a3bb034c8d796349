/*
 * Lists a calendar timeline's events one day at a time, newest day first and newest event first
 * within each day. Enumerate casts the timeline to OutlookCalendarTimeline and queries
 * OutlookCalendarImporter once per day, using that day's bounds after the day-start shift. The
 * importer gets factories that create groups and activities bound to the timeline. Because the
 * method yields lazily, nothing is fetched until the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Any other timeline type throws InvalidCastException on the first MoveNext.
            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
            
            // Read once per enumeration, so every day in the range uses the same shift.
            var dayStartShift = (TimeSpan)_globalAppSettings.GetSnapshot().GetDayStartShift();

            // Runs inclusively from endDate down to startDate, so for 5 to 3 it queries days 5, 4
            // and 3, and it yields nothing if startDate is greater than endDate.
            for (var i = endDate; i >= startDate; i--)
            {
                var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories, () => _timelineEntityFactory.Create<Finkit.ManicTime.Plugins.Groups.Group>(outlookCalendarTimeline), () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), i.AsStartDateTime(dayStartShift), i.AsEndDateTime(dayStartShift), dayStartShift);
                // Sorting within one day keeps the whole sequence newest-first across day
                // boundaries.
                foreach (var @event in events.OrderByDescending(a => a.EndTime))
                {
                    yield return @event;
                }
            }
        }
    }
}
