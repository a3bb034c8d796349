/*
 * Registers the calendar timeline type and source type with the host when the plugin is
 * constructed, using services taken from the container. The constructor wires the timeline
 * factory, the day view loader, the add-timeline wizard factory and the activity fetcher under one
 * shared type-name string. The service configurator registers the loader, the fetcher and the
 * wizard view model so the constructor can receive them.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
	private const string CalendarNameKey = "ManicTime.Plugin.OutlookCalendar.Name";

	public const string SourceTypeName = "ManicTime/OutlookCalendar";
	public const string TimelineTypeName = "ManicTime/OutlookCalendar";

	public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader, Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel, OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
	{
		// Declared before the factory lambda so the closure captures the variable rather than its
		// current value; the lambda reads it when invoked and so sees the TimelineType assigned
		// below.
		TimelineType timelineType = null;

		timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
			() => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, timeline =>
				timeline.TimelineType.GetDefaultDisplayName()));
		// The display name is a lambda that asks the translator on each call, not a stored string;
		// allowing multiple instances lets several calendar timelines exist at once.
		timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(CalendarNameKey))
			.WithAllowMultipleInstances(true);
		timelineTypeRegistry.RegisterTimeline(timelineType);

		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
		// The help topic is attached to the source type, which is registered under the same name
		// used for the loader and wizard factory above.
		sourceTypeRegistry.RegisterSourceType(
			new SourceType(SourceTypeName, () => translator.GetTranslation(CalendarNameKey), 0)
				.WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
	}
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		// The loader and fetcher are singletons shared by every use, while the wizard view model
		// is transient, so each resolution builds a fresh instance.
		services.AddSingleton<OutlookCalendarDayViewLoader>();
		services.AddSingleton<OutlookCalendarActivityFetcher>();
		services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
	}
}
