// Stand-in of the host's SDK: plug-in loading (configurators, [Plugin] classes). Not the host itself.
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginSpec Spec { get; set; } = new();
        public string AssemblyDir { get; set; } = "";
        public string ContentDir { get; set; } = "";
    }
}

namespace ManicTime.Client
{
    public static class HostServices
    {
        /// <summary>The stand-in's services that the host puts into the service collection; dataDir is the host's data folder.</summary>
        public static IServiceCollection AddHostStandIn(this IServiceCollection services, string dataDir)
        {
            var registry = new TypeRegistry();
            return services.AddSingleton(new GlobalAppSettings(dataDir))
                .AddSingleton(registry)
                .AddSingleton<ITimelineTypeRegistry>(registry)
                .AddSingleton<ISourceTypeRegistry>(registry)
                .AddSingleton<ITimelineFactory>(registry)
                .AddSingleton<ITimelineEntityFactory>(registry)
                .AddSingleton<ITypeRegistryConfigurator>(registry)
                .AddSingleton<ISourceTypeManager>(registry)
                .AddSingleton<ITimelineTypeManager>(registry)
                .AddSingleton<ServiceConfigurators>()
                .AddSingleton<ISourceServiceConfigurator>(s => s.GetRequiredService<ServiceConfigurators>())
                .AddSingleton<ITimelineServiceConfigurator>(s => s.GetRequiredService<ServiceConfigurators>())
                .AddSingleton<ITranslator, Translator>()
                .AddSingleton<TimelinesMessageClient>()
                .AddSingleton<IPE>();
        }
    }

    /// <summary>
    /// Does the host's part in loading plug-ins: runs each part's IServiceConfigurator (given a
    /// PluginContext where its constructor takes one), then creates each [Plugin] class, supplying
    /// Func&lt;T&gt; parameters and the part's PluginContext.
    /// </summary>
    public class PluginHost
    {
        public IServiceProvider Services { get; }
        public List<object> Plugins { get; } = new();

        public PluginHost(IServiceCollection services, IEnumerable<Assembly> parts, string contentDir)
        {
            var contexts = parts.ToDictionary(part => part, part => new PluginContext
            {
                Spec = new PluginSpec { Name = part.GetName().Name! },
                AssemblyDir = Path.GetDirectoryName(part.Location)!,
                ContentDir = contentDir
            });
            foreach (var (part, context) in contexts)
                foreach (var type in LoadableTypes(part).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var takesContext = type.GetConstructors()[0].GetParameters().Length == 1;
                    var configurator = (IServiceConfigurator)(takesContext ? Activator.CreateInstance(type, context) : Activator.CreateInstance(type))!;
                    configurator.ConfigureServices(services);
                }
            Services = services.BuildServiceProvider();
            foreach (var (part, context) in contexts)
                foreach (var type in LoadableTypes(part).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                {
                    var arguments = type.GetConstructors()[0].GetParameters().Select(p => Resolve(p.ParameterType, context)).ToArray();
                    Plugins.Add(Activator.CreateInstance(type, arguments)!);
                }
        }

        /// <summary>The part's types; types built on WPF don't load here, which doesn't run WPF.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly part)
        {
            try
            {
                return part.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.OfType<Type>();
            }
        }

        private object Resolve(Type type, PluginContext context)
        {
            if (type == typeof(PluginContext))
                return context;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                return GetType().GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)!
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(this, null)!;
            return Services.GetRequiredService(type);
        }

        private Func<T> Factory<T>() where T : notnull => () => Services.GetRequiredService<T>();
    }
}
