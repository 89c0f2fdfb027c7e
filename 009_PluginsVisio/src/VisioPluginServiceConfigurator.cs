/*
 * Registers VisioRetriever as the document retriever in dependency injection, so the tracker can
 * resolve it.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using IServiceCollection = Microsoft.Extensions.DependencyInjection.IServiceCollection;

namespace Plugins.Visio;

public class VisioPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Singleton, so the retriever's per-title document cache persists between calls.
        services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
    }
}
