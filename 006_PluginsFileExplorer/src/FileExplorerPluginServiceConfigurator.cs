/*
 * Registers FileExplorerRetriever with the dependency injection container to serve
 * IDocumentRetreiver requests.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.FileExplorer
{
	public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// Singleton lifetime: one shared instance serves every resolution of the interface.
			services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
		}
	}
}
