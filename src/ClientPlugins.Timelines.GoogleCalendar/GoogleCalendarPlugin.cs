/*
 * Registers the Google Calendar timeline type and its factory, and the matching source type with
 * its day view loader, add-timeline view model factory, help topic and activity fetcher. Both
 * types use one shared name string.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";

    private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader, Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The factory lambda captures this variable while it is still null. It is set a few
        // statements later, so the factory must not be invoked before the constructor finishes.
        TimelineType timelineType = null;

        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
            () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, timeline =>
                timeline.TimelineType.GetDefaultDisplayName()));
        // The display name is resolved through the translator each time it is requested, not fixed
        // at registration.
        timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayNameKey))
            .WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(timelineType);

        // The loader, the view model factory and the fetcher are all keyed by `SourceTypeName`, so
        // they must share that exact string.
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(SourceTypeName, () => translator.GetTranslation(DisplayNameKey), 0)
                .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
    }
}
