/*
 * Turns Google Calendar events from the calendar service into ManicTime activities for the window
 * from `from` to `to`. Each calendar event group becomes one `Group`, and its events are filtered
 * to those that fit the window. Each kept event becomes an `Activity` tied to that group. The
 * caller supplies factories for new groups and activities, and the day start shift from global
 * settings decides how all-day events are matched.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService _googleCalendarService;
    private readonly GlobalAppSettings      _globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        _googleCalendarService = googleCalendarService;
        _globalAppSettings     = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
    {
        // Blocks on the async service call through `.Result`, then flattens the activities of
        // every returned group into one array.
        return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result.SelectMany(ConvertCalendarEventGroupToActivities).ToArray();

        IEnumerable<Activity> ConvertCalendarEventGroupToActivities(CalendarEventGroup calendarEventGroup)
        {
            // The shift is read again for each group, so all-day checks use the current setting.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            var group = createGroup();
            group.DisplayName = calendarEventGroup.Title;
            // The display key is the same as the title, so groups with equal titles share a key.
            group.DisplayKey  = group.DisplayName;
            group.SourceId = calendarEventGroup.Id;
            group.Color       = calendarEventGroup.Color;

            return calendarEventGroup.CalendarEvents.Where(e =>
            {
                // An all-day event is kept only if its unshifted start falls on or before the
                // start date of `from`, and its unshifted end falls on or after the start date of
                // `to`. In other words, it must cover the whole requested range.
                if (e.IsAllDay)
                {
                    var startTime = e.StartTime;
                    if (startTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift))
                        return false;
                    var            endTime           = e.EndTime;
                    DateTime endTimeToCheckAgainstTo = endTime.DateTime.FromUnshiftedDateTime();
                    return endTimeToCheckAgainstTo >= to.AsStartDate(dayStartShift);
                }

                // This is a strict overlap test. For a 10:00–12:00 window, an event from 12:00 to
                // 13:00 fails `StartTime < to` and is dropped.
                return e.StartTime.DateTime < to && e.EndTime.DateTime > from;
            }).Select(calendarEvent =>
            {
                var activity = createActivity();
                // The group id is prefixed so the same event id in different groups still yields a
                // distinct source id.
                activity.SourceId = $"{group.GroupId}-{calendarEvent.Id}";
                // A location "Room" turns "Meeting" into "Meeting ( Room)".
                activity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? $" ( {calendarEvent.Location})" : "");

                var description = calendarEvent.Description;
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);

                activity.Group = group;
                if (!calendarEvent.IsAllDay)
                {
                    // Times are clipped to the window. For from=10:00 and to=12:00, an event from
                    // 9:00 to 11:00 becomes an activity from 10:00 to 11:00.
                    if (from > calendarEvent.StartTime.DateTime)
                    {
                        activity.StartTime = from;
                    }
                    else
                    {
                        activity.StartTime = calendarEvent.StartTime.DateTime;
                    }

                    if (to < calendarEvent.EndTime.DateTime)
                    {
                        activity.EndTime = to;
                    }
                    else
                    {
                        activity.EndTime = calendarEvent.EndTime.DateTime;
                    }


                    activity.IsActive = true;
                }
                else
                {
                    // All-day activities span the whole requested window and are marked inactive,
                    // unlike timed events.
                    activity.StartTime = from;
                    activity.EndTime   = to;
                    activity.IsActive  = false;
                }

                return activity;
            });
        }
    }
}
