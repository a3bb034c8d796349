using System;
using System.Collections.Generic;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Helpers;

public static class ExchangeActivities
{
    /// <summary>The timeline's events in the range: over Graph with the timeline's stored token, over EWS for a legacy timeline.</summary>
    public static Activity[] Get(ExchangeCalendarTimeline timeline, Office365Credentials credentials, Office365CalendarService office365CalendarService,
        IPE ipe, DayStartShift dayStartShift, Func<Group> newGroupFunc, Func<Activity> newActivityFunc, DateTime from, DateTime to)
    {
        if (timeline.AccessToken != null)
            credentials.SetGlobalCredentialsFromTimelineOptions(timeline);

        return ExchangeCalendarImporter.GetEvents(timeline, newGroupFunc, newActivityFunc, from, to, office365CalendarService, ipe.Decrypt, dayStartShift);
    }
}

/// <summary>Orders online calendar timelines by name, then key, so that they load in a stable order.</summary>
public class OnlineCalendarTimelineComparer : IComparer<Timeline>
{
    public static readonly OnlineCalendarTimelineComparer Instance = new();

    public int Compare(Timeline x, Timeline y)
    {
        var byName = string.Compare(x?.DisplayName, y?.DisplayName, StringComparison.CurrentCulture);
        return byName != 0 ? byName : string.CompareOrdinal(x?.TimelineKey, y?.TimelineKey);
    }
}
