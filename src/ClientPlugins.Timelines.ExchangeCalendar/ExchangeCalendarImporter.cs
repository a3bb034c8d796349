/*
 * Turns calendar events from either an Exchange web service account or an Office 365 connection
 * into plugin activities for a date range. GetEvents picks the source from the timeline's stored
 * credentials or access token and fetches a window one day wider on each side. It then hands the
 * items to one of two GetActivities overloads, which group them, filter and fit them to the range
 * and build their display text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public static class ExchangeCalendarImporter
  {
    /// <summary>
    /// Username and password win over an access token; a password without a username falls through
    /// to the token check, and with neither the method throws. The widened fetch window is narrowed
    /// later, when items are filtered.
    /// </summary>
    public static Activity[] GetEvents(
      ExchangeCalendarTimeline timeline,
      Func<Group> getNewGroup,
      Func<Activity> getNewActivity,
      DateTime from,
      DateTime to,
      Office365CalendarService office365CalendarService,
      Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
      object password;
      if (timeline.Properties.TryGetValue("ExchangeCredentials_Password", out password))
      {
        object username;
        if (timeline.Properties.TryGetValue("ExchangeCredentials_Username", out username))
        {
          IEnumerable<CalendarItemType> calendarItems = ExchangeCalendarService.GetCalendarItems((string) username, decryptPassword((string) password), from.AddDays(-1.0), to.AddDays(1.0));
          return GetActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
        }
      }
      if (timeline.AccessToken != null)
      {
        // Both async calls are blocked on with Result, so this method waits for the service; when
        // no calendars are selected, every item gets the default group.
        CalendarWithItems[] calendarWithItemsArray = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1.0), to.AddDays(1.0), timeline).ToArrayAsync().Result;
        Office365TimeZone timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
        return GetActivities(getNewActivity, getNewGroup, calendarWithItemsArray, from, to, dayStartShift, timezoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
      }
      throw new Exception("no credentials/password, can't fetch the data");
    }

    /// <summary>
    /// A new group object is made per calendar even when setDefaultGroup is set; then all of them
    /// get the same default name and colour.
    /// </summary>
    private static Activity[] GetActivities(
      Func<Activity> getNewActivity,
      Func<Group> getNewGroup,
      CalendarWithItems[] calendarItems,
      DateTime from,
      DateTime to,
      TimeSpan dayStartShift, Office365TimeZone timeZone, bool setDefaultGroup)
    {
      // An id the system does not know makes FindSystemTimeZoneById throw before any item is read.
      System.TimeZoneInfo ianaTimeZoneInfo = System.TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
      
      List<Activity> activityList = new List<Activity>();

      foreach (CalendarWithItems calendarWithItems in calendarItems)
      {
        Group group = setDefaultGroup ? getNewGroup().SetDefaultGroup() : getNewGroup().SetGroup(calendarWithItems.Calendar.Name, calendarWithItems.Calendar.Color);

        foreach (CalendarItem calendarItem in calendarWithItems.Items)
        {
          // An all-day item is kept only when its start equals the range start moved by the
          // day-start shift, so it is taken only for the day it begins on.
          if (calendarItem.IsAllDay && from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
          {
            continue;
          }

          // A timed item is kept only when GetTimes returns a non-null result for the shifted
          // range.
          var times = CalendarItemService.GetTimes(calendarItem, ianaTimeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
          if (calendarItem.IsAllDay || times != null)
          {
            Activity activity = getNewActivity();
            activity.SourceId = calendarItem.Id;
            string subject = calendarItem.Subject;
            string atLocation = !string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? $", at {calendarItem.Location.DisplayName}" : "";
            string withCategories = calendarItem.Categories?.Count > 0 ? $", categories: {string.Join(", ", calendarItem.Categories)}" : "";
            // Example: subject "Standup", location "Room 2" and categories "Work" and "Team" give
            // "Standup, at Room 2, categories: Work, Team"; empty parts are left out.
            activity.DisplayName = $"{subject}{atLocation}{withCategories}";
            string tooltipDescription = calendarItem.Subject;
            activity.Group = group;
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
            if (calendarItem.IsAllDay)
            {
              // All-day activities cover the whole unshifted requested range and are marked
              // inactive.
              activity.StartTime = from;
              activity.IsActive = false;
              activity.EndTime = to;
            }
            else
            {
              activity.StartTime = times.StartTime;
              activity.EndTime = times.EndTime;
            }
            activityList.Add(activity);
          }
        }
      }
      return activityList.ToArray();
    }

    private static Group SetDefaultGroup(this Group group)
    {
      group.DisplayName = "Calendar";
      group.SourceId = "Calendar";
      group.DisplayKey = group.DisplayName;
      group.Color = ColorHelper.RgbValuesToColor(0, 0, 0);
      return group;
    }

    /// <summary>
    /// The calendar name becomes both display name and source id, so two calendars with the same
    /// name share a source id; a null colour falls back to black.
    /// </summary>
    private static Group SetGroup(this Group group, string groupName, string groupColor)
    {
      group.DisplayName = groupName;
      group.SourceId = groupName;
      group.DisplayKey = group.DisplayName;
      group.Color = groupColor != null ? ColorHelper.ToRgb(groupColor) : ColorHelper.RgbValuesToColor(0, 0, 0);
      return group;
    }

    /// <summary>
    /// One group named "Calendar" is shared by every activity, and item times are converted to
    /// local time before any comparison.
    /// </summary>
    private static Activity[] GetActivities(
      Func<Activity> getNewActivity,
      Func<Group> getNewGroup,
      CalendarItemType[] calendarItems,
      DateTime from,
      DateTime to,
      TimeSpan dayStartShift)
    {
      List<Activity> activityList = new List<Activity>();
      Group group = getNewGroup();
      group.DisplayName = "Calendar";
      group.DisplayKey = group.DisplayName;
      group.SourceId = "Calendar";
      group.Color = ColorHelper.RgbValuesToColor(0, 0, 0);
      foreach (CalendarItemType calendarItemType in calendarItems)
      {
        // Timed items must overlap the unshifted range, starting before to and ending after from.
        if (calendarItemType.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != calendarItemType.Start.ToLocalTime()
            || !calendarItemType.IsAllDayEvent && (calendarItemType.Start.ToLocalTime() >= to || calendarItemType.End.ToLocalTime() <= from))
          continue;
        Activity activity = getNewActivity();
        activity.SourceId = calendarItemType.ItemId.Id;
        string subject = calendarItemType.Subject;
        string atLocation = !string.IsNullOrEmpty(calendarItemType.Location) ? $", at {calendarItemType.Location}" : "";
        string withCategories = calendarItemType.Categories != null && calendarItemType.Categories.Length != 0 ? $", categories: {string.Join(", ", calendarItemType.Categories)}" : "";
        activity.DisplayName = $"{subject}{atLocation}{withCategories}";
        string tooltipDescription = calendarItemType.Subject;
        activity.Group = group;
        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);
        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
        if (calendarItemType.IsAllDayEvent)
        {
          activity.StartTime = from;
          activity.IsActive = false;
          activity.EndTime = to;
        }
        else
        {
          // Timed items are clipped to the range: with from 08:00, to 17:00 and an item from 07:00
          // to 09:00, the activity runs 08:00 to 09:00.
          activity.StartTime = from > calendarItemType.Start.ToLocalTime() ? from : calendarItemType.Start.ToLocalTime();
          activity.EndTime = to < calendarItemType.End.ToLocalTime() ? to : calendarItemType.End.ToLocalTime();
        }
        activityList.Add(activity);
      }
      return activityList.ToArray();
    }
  }
}
