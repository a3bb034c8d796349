/*
 * Loads calendar activities for the day view on a queued work item. BeginLoad takes the requested
 * timelines in the order set by OnlineCalendarTimelineComparer. For each one it asks
 * GetExchangeActivities for the activities between the two local times, using the stored
 * credentials, the calendar service and a day-start shift. Each list is wrapped in a
 * DayViewLoadResult that has no folders. The callback gets the filled dictionary and a null
 * exception on success, or a null result for every timeline together with the exception on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Helpers;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory m_TimelineEntityFactory;
    private readonly Office365Credentials m_Credentials;
    private readonly Office365CalendarService m_Office365CalendarService;
    private readonly IPE m_IPE;
    private readonly GlobalAppSettings m_GlobalAppSettings;

    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
    {
        m_TimelineEntityFactory = timelineEntityFactory;
        m_Credentials = credentials;
        m_Office365CalendarService = office365CalendarService;
        m_IPE = ipe;
        m_GlobalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// BeginLoad only queues the work, and onLoadComplete is called from inside the queued delegate
    /// rather than by BeginLoad itself. Only the keys of timelinesWithTimestamps are read.
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem((() =>
        {
            try
            {
                Dictionary<Timeline, DayViewLoadResult> resultDictionary = new Dictionary<Timeline, DayViewLoadResult>();
                // Distinct removes equal timelines before Add, because Add throws on a duplicate
                // key.
                foreach (var timeline in timelinesWithTimestamps.Keys.OrderBy(_ => _, OnlineCalendarTimelineComparer.Instance).Distinct())
                {
                    Func<Group> newGroupFunc = (() => m_TimelineEntityFactory.Create<Group>(timeline));
                    Func<Activity> newActivityFunc = (() => m_TimelineEntityFactory.Create<Activity>(timeline));
                    // Each timeline gets its own new group dictionary, so groups never mix across
                    // timelines.
                    var activities = GetExchangeActivities(new Dictionary<string, Group>(), m_Credentials, m_Office365CalendarService, new DayStartShift(m_GlobalAppSettings.DayStartHour), newGroupFunc, newActivityFunc, fromLocalTime, toLocalTime, timeline);
                    // ToArray forces the fetch to run here inside the try, so errors from
                    // GetExchangeActivities reach the catch below rather than coming up later.
                    var result = new DayViewLoadResult(activities.ToArray<Activity>(), new Folder[0], null);
                    resultDictionary.Add(timeline, result);
                }
                onLoadComplete(resultDictionary, null);
            }
            catch (Exception ex)
            {
                // On any failure, every requested timeline is reported with a null result,
                // including timelines that had already loaded.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
            }
        }));
    }
}
