/*
 * Supplies calendar activities for one timeline through the activity-fetcher interface. Enumerate
 * creates group and activity factories bound to that timeline and passes them, with the stored
 * credentials, calendar service and a day-start shift taken from the global settings, to
 * GetExchangeActivities. It then yields the returned activities in order of end time. The
 * constructor only stores its dependencies, so every call to Enumerate uses the same service and
 * credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ClientPlugins.Helpers;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory m_TimelineEntityFactory;
    private readonly Office365Credentials m_Credentials;
    private readonly Office365CalendarService m_Office365CalendarService;
    private readonly IPE m_IPE;
    private readonly GlobalAppSettings m_GlobalAppSettings;

    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
    {
        m_TimelineEntityFactory = timelineEntityFactory;
        m_Credentials = credentials;
        m_Office365CalendarService = office365CalendarService;
        m_IPE = ipe;
        m_GlobalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// The body uses yield return, so nothing is fetched until the caller starts iterating, and
    /// iterating the result a second time runs the whole fetch again.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // A new dictionary is made on each call, so groups that GetExchangeActivities records in
        // it are never shared between enumerations.
        var dict = new Dictionary<string, Group>();

        // Both lambdas capture the timeline argument, so every group and activity they create
        // belongs to the timeline being enumerated.
        Func<Group> newGroupFunc = () => m_TimelineEntityFactory.Create<Group>(timeline);
        Func<Activity> newActivityFunc = () => m_TimelineEntityFactory.Create<Activity>(timeline);

        var event2ActivityList = GetExchangeActivities(dict, m_Credentials, m_Office365CalendarService,
            new DayStartShift(m_GlobalAppSettings.DayStartHour), newGroupFunc, newActivityFunc,
            startDate, endDate, timeline);

        // OrderBy is stable, so activities with the same EndTime keep the order in which
        // GetExchangeActivities returned them.
        var activities = event2ActivityList.OrderBy(a => a.EndTime);

        foreach (var activity in activities)
        {
            yield return activity;
        }
    }
}
