/*
 * Registers MsProjectRetriever as the single shared IDocumentRetreiver in the dependency injection
 * container, so the tracker can resolve it.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.MsProject;

public class MsProjectPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
    }
}
