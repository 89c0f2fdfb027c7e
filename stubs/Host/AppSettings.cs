// Stand-in of the host's SDK: the host's settings. Values are kept as text; a change reaches the subscribers.
using System.Collections.Immutable;
using System.Globalization;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T? Get<T>(string key);
        string DataDir();
    }

    public class GlobalAppSettings(string dataDir)
    {
        private ImmutableDictionary<string, string> values = ImmutableDictionary<string, string>.Empty;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(values, dataDir);

        public IGlobalAppSettingsSnapshot GetSnapshot(object? scope, bool refresh) => GetSnapshot();

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (subscribers)
                subscribers.Add(onChanged);
            return new Subscription(() => { lock (subscribers) subscribers.Remove(onChanged); });
        }

        public void Set(string key, string value)
        {
            values = values.SetItem(key, value);
            var snapshot = GetSnapshot();
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers)
                current = subscribers.ToArray();
            foreach (var subscriber in current)
            {
                try { subscriber(snapshot); }
                catch (Exception e) { ApplicationLog.WriteError(e); }
            }
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private class Snapshot(ImmutableDictionary<string, string> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public T? Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var text))
                    return default;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }

            public string DataDir() => dataDir;
        }
    }
}
