// Stand-in of the host's SDK: timelines, their entities, registration of types, loading and fetching.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginSpec
    {
        public string Name { get; set; } = "";
    }
}

namespace Finkit.ManicTime.Plugins
{
    public abstract class TimelineEntity
    {
        public string? SourceId { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity;
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Stand-in translator: gives the key itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : Plugins.TimelineEntity
    {
        public string? DisplayName { get; set; }
        public string? TooltipDescription { get; set; }
        public string? DetailsDescription { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public Group? Group { get; set; }
    }

    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : Plugins.TimelineEntity
    {
        public string? DisplayName { get; set; }
        public string? DisplayKey { get; set; }
        public int Color { get; set; }
        public long GroupId { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder : Plugins.TimelineEntity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(PluginSpec? spec, string typeName, Func<string> getDefaultDisplayName)
    {
        internal TypeRegistry? Registry { get; init; }
        public PluginSpec? Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }
        public Func<string> DefaultDisplayName { get; set; } = getDefaultDisplayName;

        public void SetEnabled(bool enabled, object owner)
        {
            if (enabled)
                Registry!.TimelineTypes[TypeName] = this;
            else
                Registry!.TimelineTypes.TryRemove(TypeName, out _);
        }

        public void AddTimeline(Func<Timeline> create) => Registry!.TimelineFactories[TypeName] = create;

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => DefaultDisplayName();
    }

    public abstract class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;

        protected Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string? DisplayName { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public string? SourceTypeName { get; set; }
        public string? SourceAddress { get; set; }
        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();
        public long Timestamp { get; set; }

        public string GetDefaultDisplayName() => getDefaultDisplayName(this);

        /// <summary>The property as T; values the host read from its store (JSON) are converted on the way.</summary>
        protected T? GetPropertyValueOrDefault<T>(string key) =>
            !Properties.TryGetValue(key, out var value) || value == null ? default
            : value is JsonElement json ? json.Deserialize<T>()
            : (T)value;
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string typeName, Func<T> factory) where T : Timeline;
        void RegisterTimelineEntityFactory(string typeName, Func<Activity> factory);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SourceType(string name, Func<string> getTitle, int order)
    {
        public string Name { get; } = name;
        public int Order { get; } = order;
        public string? HelpTopic { get; private set; }
        public string? Icon32Path { get; private set; }
        public Func<string> GetTitle { get; } = getTitle;
        public Func<string>? GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic) { HelpTopic = helpTopic; return this; }
        public SourceType WithIcon32Path(string icon32Path) { Icon32Path = icon32Path; return this; }
        public SourceType WithGetDescription(Func<string> getDescription) { GetDescription = getDescription; return this; }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> factory) where T : class;
        void RegisterDayViewLoader(string sourceTypeName, Views.DayView.IDayViewLoader loader);
        void RegisterActivityFetcher(string sourceTypeName, Plugins.IActivityFetcher fetcher);
    }

    /// <summary>What the parts register, by timeline type name and by source type name.</summary>
    public class TypeRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, Finkit.ManicTime.Plugins.ITimelineEntityFactory,
        Finkit.ManicTime.Plugins.ITypeRegistryConfigurator, Finkit.ManicTime.Plugins.ISourceTypeManager, Finkit.ManicTime.Plugins.ITimelineTypeManager
    {
        private long lastGroupId;
        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();
        public ConcurrentDictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public ConcurrentDictionary<string, Func<Activity>> ActivityFactories { get; } = new();
        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();
        public ConcurrentDictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new();
        public ConcurrentDictionary<string, Views.DayView.IDayViewLoader> DayViewLoaders { get; } = new();
        public ConcurrentDictionary<string, Plugins.IActivityFetcher> ActivityFetchers { get; } = new();
        public ConcurrentDictionary<string, Func<object>> SourceViewFactories { get; } = new();
        public List<System.Reflection.Assembly> SerializerAssemblies { get; } = new();
        public List<Type> ContractTypes { get; } = new();

        public Finkit.ManicTime.Plugins.TypeRegistration AddAssemblyContaining<T>() => new Finkit.ManicTime.Plugins.TypeRegistration(this).AddAssemblyContaining<T>();

        public Finkit.ManicTime.Plugins.Registration AddSourceType(string sourceTypeName, Func<object> createView, Func<Timeline, string> getDisplayName) =>
            new(_ =>
            {
                SourceTypes[sourceTypeName] = new SourceType(sourceTypeName, () => sourceTypeName, 0);
                SourceViewFactories[sourceTypeName] = createView;
            });

        public TimelineType AddTimelineType(string typeName) => new(null, typeName, () => typeName) { Registry = this };

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory<T>(string typeName, Func<T> factory) where T : Timeline => TimelineFactories[typeName] = factory;
        public void RegisterTimelineEntityFactory(string typeName, Func<Activity> factory) => ActivityFactories[typeName] = factory;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> factory) where T : class => AddTimelineViewModelFactories[sourceTypeName] = factory;
        public void RegisterDayViewLoader(string sourceTypeName, Views.DayView.IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;
        public void RegisterActivityFetcher(string sourceTypeName, Plugins.IActivityFetcher fetcher) => ActivityFetchers[sourceTypeName] = fetcher;

        /// <summary>A new timeline of a registered type, as the add-timeline wizard asks for it.</summary>
        public Timeline Create(string typeName, string displayName)
        {
            var timeline = TimelineFactories[typeName]();
            timeline.DisplayName = displayName;
            return timeline;
        }

        /// <summary>A group, or an activity of the kind the timeline's type registered.</summary>
        public T Create<T>(Timeline timeline) where T : Finkit.ManicTime.Plugins.TimelineEntity
        {
            if (typeof(T) == typeof(Group))
                return (T)(object)new Group { GroupId = Interlocked.Increment(ref lastGroupId) };
            if (typeof(T) == typeof(Activity) && ActivityFactories.TryGetValue(timeline.TimelineType.TypeName, out var factory))
                return (T)(object)factory();
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object? state)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object? State { get; } = state;
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
            Shared.ManicTimeGrammar.DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    public class SaveTimelineResult
    {
        public long Timestamp { get; set; }
    }

    /// <summary>Stand-in of the host's timeline store: keeps the saved timelines and stamps each save.</summary>
    public class TimelinesMessageClient
    {
        public ConcurrentDictionary<string, Timeline> Saved { get; } = new();

        public Task<SaveTimelineResult> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            Saved[timeline.TimelineKey] = timeline;
            return Task.FromResult(new SaveTimelineResult { Timestamp = DateTime.UtcNow.Ticks });
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Stand-in of the host's password protection: plain and reversible (Base64), not a secret.</summary>
    public class IPE
    {
        public string Encrypt(string text) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

        public string Decrypt(string text) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text));
    }
}
