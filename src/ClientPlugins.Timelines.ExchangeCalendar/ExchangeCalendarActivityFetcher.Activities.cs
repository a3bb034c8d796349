using System;
using System.Collections.Generic;
using ClientPlugins.Helpers;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public partial class ExchangeCalendarActivityFetcher
{
    private IEnumerable<Activity> GetExchangeActivities(Dictionary<string, Group> groups, Office365Credentials credentials,
        Office365CalendarService office365CalendarService, DayStartShift dayStartShift, Func<Group> newGroupFunc, Func<Activity> newActivityFunc,
        int startDate, int endDate, Timeline timeline)
    {
        for (var date = endDate; date >= startDate; date--)
        {
            foreach (var activity in ExchangeActivities.Get((ExchangeCalendarTimeline)timeline, credentials, office365CalendarService, m_IPE, dayStartShift,
                newGroupFunc, newActivityFunc, date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift)))
            {
                yield return activity;
            }
        }
    }
}
