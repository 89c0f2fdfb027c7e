// Stand-in of the host's SDK: the second registration API. It fills the same registry as the first one.
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Plugins
{
    /// <summary>A registration that takes effect once its owner enables it.</summary>
    public class Registration(Action<object>? apply = null)
    {
        protected internal virtual void Apply(object owner) => apply?.Invoke(owner);
    }

    public interface ISerializerContractDescriptor
    {
        IEnumerable<Type> GetContractTypes();
    }

    public interface ITypeRegistryConfigurator
    {
        TypeRegistration AddAssemblyContaining<T>();
    }

    /// <summary>Assemblies and serializer contracts that the host's serializer learns.</summary>
    public class TypeRegistration(TypeRegistry registry) : Registration
    {
        private readonly List<Assembly> assemblies = new();
        private readonly List<Type> descriptors = new();

        public TypeRegistration AddAssemblyContaining<T>()
        {
            assemblies.Add(typeof(T).Assembly);
            return this;
        }

        public TypeRegistration AddSerializerContractDescriptor<T>() where T : ISerializerContractDescriptor, new()
        {
            descriptors.Add(typeof(T));
            return this;
        }

        protected internal override void Apply(object owner)
        {
            registry.SerializerAssemblies.AddRange(assemblies);
            foreach (var descriptor in descriptors)
                registry.ContractTypes.AddRange(((ISerializerContractDescriptor)Activator.CreateInstance(descriptor)!).GetContractTypes());
        }
    }

    public interface ISourceTypeManager
    {
        Registration AddSourceType(string sourceTypeName, Func<object> createView, Func<Timeline, string> getDisplayName);
    }

    public interface ITimelineTypeManager
    {
        TimelineType AddTimelineType(string typeName);
    }

    /// <summary>Hands on a source type's day-view loader, resolved from the services.</summary>
    public interface ISourceServiceConfigurator
    {
        void AddDayViewLoader<T>(string sourceTypeName) where T : IDayViewLoader;
    }

    /// <summary>Hands on a source type's activity fetcher, resolved from the services.</summary>
    public interface ITimelineServiceConfigurator
    {
        void AddActivityFetcher<T>(string sourceTypeName) where T : IActivityFetcher;
    }

    public class ServiceConfigurators(IServiceProvider services, TypeRegistry registry) : ISourceServiceConfigurator, ITimelineServiceConfigurator
    {
        public void AddDayViewLoader<T>(string sourceTypeName) where T : IDayViewLoader =>
            registry.DayViewLoaders[sourceTypeName] = services.GetRequiredService<T>();

        public void AddActivityFetcher<T>(string sourceTypeName) where T : IActivityFetcher =>
            registry.ActivityFetchers[sourceTypeName] = services.GetRequiredService<T>();
    }
}

namespace Finkit.ManicTime.Common.Extensions
{
    public static class RegistrationExtensions
    {
        public static void Enable(this Registration registration, object owner) => registration.Apply(owner);
    }
}

namespace Finkit.ManicTime.Server.Main.Extensions
{
    public static class TimelineTypeExtensions
    {
        public static Registration SetDefaultDisplayName(this TimelineType timelineType, Func<string> getDefaultDisplayName) =>
            new(_ => timelineType.DefaultDisplayName = getDefaultDisplayName);
    }
}
