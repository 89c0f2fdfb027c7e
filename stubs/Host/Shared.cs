// Stand-in of the host's SDK: shared helpers, cache and log.
using System.IO;
namespace Finkit.ManicTime.Shared
{
    /// <summary>Least recently used cache; entries also expire a given time after they were set.</summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly int capacity;
        private readonly TimeSpan? expiresAfter;
        private readonly LinkedList<(TKey Key, TValue Value, DateTime SetAt)> order = new();
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime SetAt)>> nodes = new();

        public LruCache(int capacity = 100, TimeSpan? expiresAfter = null)
        {
            this.capacity = capacity;
            this.expiresAfter = expiresAfter;
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (nodes)
                {
                    if (nodes.Remove(key, out var old))
                        order.Remove(old);
                    nodes[key] = order.AddFirst((key, value, DateTime.UtcNow));
                    if (nodes.Count > capacity)
                    {
                        nodes.Remove(order.Last!.Value.Key);
                        order.RemoveLast();
                    }
                }
            }
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            if (key is null)
                return default;
            lock (nodes)
            {
                if (!nodes.TryGetValue(key, out var node))
                    return default;
                order.Remove(node);
                if (expiresAfter != null && DateTime.UtcNow - node.Value.SetAt > expiresAfter)
                {
                    nodes.Remove(key);
                    return default;
                }
                order.AddFirst(node);
                return node.Value.Value;
            }
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine("log: " + exception.Message);

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("log: " + string.Format(format, args));

        public static void WriteDebug(Exception exception) => System.Diagnostics.Debug.WriteLine(exception.Message);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs an IO action, trying again a few times while the file is in use.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour (0xRRGGBB) that looks random but is always the same for the same text.</summary>
        public static int GetRandomColor(string text) => text.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)) & 0xFFFFFF;
    }

    public static class UriParserHelper
    {
        public static Uri? TryParse(string? text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }
}
