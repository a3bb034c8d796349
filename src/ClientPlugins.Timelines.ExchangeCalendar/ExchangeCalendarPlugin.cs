/*
 * Registers the calendar's timeline type, its timeline and activity factories, and its source type
 * together with a day view loader, an add-timeline view model factory and an activity fetcher, all
 * keyed by the shared type name. The registries and services come in through constructor
 * injection, so this registration happens when the plugin is constructed.
 */
using System;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
	public partial class ExchangeCalendarPlugin
	{
        private const string DisplayNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader, Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
         {
             // The timeline factory below captures this variable rather than its current null
             // value, so timelines it creates get the type assigned further down; it must not be
             // invoked before that assignment.
             TimelineType timelineType = null;

			timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				() => new ExchangeCalendarTimeline(timelineType,
					ExchangeCalendarLoaderPluginConstants.TimelineTypeName, TimelineDescriptionKey, timeline =>
						timeline.TimelineType.GetDefaultDisplayName()));
			timelineType = new TimelineType(pluginContext.Spec,
				ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
				() => translator.GetTranslation(DisplayNameKey))
				.WithAllowMultipleInstances(true);
			timelineTypeRegistry.RegisterTimeline(timelineType);

			// Activities on this timeline are created as SingleGroupActivity instances.
			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

			sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
			   ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
			// The name and description are passed as lambdas, so each translation is looked up
			// when the lambda is called rather than at registration.
			sourceTypeRegistry.RegisterSourceType(
				new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
				               () => translator.GetTranslation(SourceTypeDisplayNameKey),
                               0).WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("Resources/Exchange32X32.png")
                    .WithGetDescription(() => translator.GetTranslation(SourceTypeDescriptionKey)));
			sourceTypeRegistry.RegisterActivityFetcher(
				ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
		}
	}
}
