/*
 * Loads Google Calendar events for the day view on a thread-pool work item and reports each
 * timeline separately. BeginLoad returns at once. The worker fetches the events for each timeline
 * between fromLocalTime and toLocalTime. It then calls onLoadComplete once per timeline with a
 * one-entry dictionary holding either the events with an empty folder list, or a null result with
 * the exception.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter)
    {
        this.timelineEntityFactory = timelineEntityFactory;
        this.googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // onLoadComplete runs on this worker thread, not on the caller's thread, so the callback
        // has to marshal any UI work itself.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The inner try keeps one timeline's failure, such as a cast error for a
                    // non-Google timeline, from stopping the remaining timelines.
                    try
                    {
                        var googleCalendarTimeline = (GoogleCalendarTimeline) timeline;
                        var events = googleCalendarImporter
                            .GetEvents(googleCalendarTimeline.TimelineKey,
                                () => timelineEntityFactory.Create<Group>(timeline),
                                () => timelineEntityFactory.Create<Activity>(timeline),
                                googleCalendarTimeline.CalendarsToShow,
                                fromLocalTime,
                                toLocalTime);
                        onLoadComplete(new []{ timeline }.ToDictionary(a => a, a => new DayViewLoadResult(events, Array.Empty<Folder>(), null)),
                            null);
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new []{ timeline }.ToDictionary(a => a, a => (DayViewLoadResult) null),
                            ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // This is reached only when something outside the inner handler throws, for
                // example onLoadComplete throwing inside the inner catch. Every timeline then gets
                // a null result, including timelines that were already reported.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null),
                    ex);
            }
        });
    }
}
