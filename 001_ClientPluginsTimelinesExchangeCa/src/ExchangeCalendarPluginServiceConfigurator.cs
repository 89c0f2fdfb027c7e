/*
 * Registers the Exchange calendar plugin's types with the dependency injection container. Each
 * type except the wizard view model is a singleton, so one instance is shared wherever it is
 * injected.
 */
using Finkit.ManicTime.Shared.Logging;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365Authentication>();
            // Transient, so each resolve returns a new wizard view model instead of reusing state
            // from an earlier wizard run.
            services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
        }
    }
}
