using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Plugins;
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
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<OutlookCalendarDayViewLoader>();
		services.AddSingleton<OutlookCalendarActivityFetcher>();
	}
}
