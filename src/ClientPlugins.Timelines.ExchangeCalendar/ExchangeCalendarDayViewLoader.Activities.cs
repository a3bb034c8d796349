using System;
using System.Collections.Generic;
using ClientPlugins.Helpers;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarDayViewLoader
{
    private IEnumerable<Activity> GetExchangeActivities(Dictionary<string, Group> groups, Office365Credentials credentials,
        Office365CalendarService office365CalendarService, DayStartShift dayStartShift, Func<Group> newGroupFunc, Func<Activity> newActivityFunc,
        DateTime fromLocalTime, DateTime toLocalTime, Timeline timeline)
    {
        return ExchangeActivities.Get((ExchangeCalendarTimeline)timeline, credentials, office365CalendarService, m_IPE, dayStartShift,
            newGroupFunc, newActivityFunc, fromLocalTime, toLocalTime);
    }
}
