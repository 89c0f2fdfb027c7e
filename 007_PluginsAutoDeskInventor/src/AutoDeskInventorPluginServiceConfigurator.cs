/*
 * Registers InventorRetriever as the singleton IDocumentRetreiver with dependency injection, so
 * one instance serves every request for that interface.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor;

public class AutoDeskInventorPluginServiceConfigurator :
    ManicTime.IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<
            IDocumentRetreiver,
            InventorRetriever>();
    }
}
