/*
 * Registers the calendar plugin's services with the dependency injection container, mostly as
 * singletons, so one credentials store and one authentication helper are shared by every consumer.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            // Transient, so each resolution of the add-source view model gets a new instance
            // instead of sharing one.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
        }
    }
}
