/*
 * Runs the plugins outside the real application. Start loads every plugin assembly beside the
 * executable into a PluginHost and can fill its timeline store from a JSON file. Run parses one
 * text command and sends it to the day view loader, the activity fetcher, a setting write or
 * document tracking for a window, returning the text answer or an error line. Timelines are found
 * by display name, and their loader or fetcher by source type name.
 */
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Client;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ExampleHost;

/// <summary>The example host's work: joins every part as the host does, and answers one command at a time.</summary>
public static class Example
{
    public static PluginHost Start(string contentDir, string? timelinesFile = null)
    {
        // Select is lazy, so each matching assembly is loaded when PluginHost enumerates the
        // sequence.
        var parts = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
            .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file)));
        var host = new PluginHost(new ServiceCollection().AddHostStandIn(contentDir), parts, contentDir);
        if (timelinesFile != null)
            LoadTimelines(host, timelinesFile);
        return host;
    }

    /// <summary>
    /// Timelines as the host keeps them once the wizard saved them: [{"type", "name", "key", "properties": {…}}]. Each is made by
    /// its type's registered factory and kept in the host's timeline store; its source type is its type.
    /// </summary>
    public static void LoadTimelines(PluginHost host, string timelinesFile)
    {
        var registry = host.Services.GetRequiredService<TypeRegistry>();
        var store = host.Services.GetRequiredService<TimelinesMessageClient>();
        foreach (var saved in JsonDocument.Parse(File.ReadAllText(timelinesFile)).RootElement.EnumerateArray())
        {
            var type = saved.GetProperty("type").GetString()!;
            // The registry's factory for the type builds the timeline, and without a key entry the
            // timeline keeps whatever key that factory gave it.
            var timeline = registry.Create(type, saved.GetProperty("name").GetString()!);
            timeline.SourceTypeName = type;
            if (saved.TryGetProperty("key", out var key))
                timeline.TimelineKey = key.GetString()!;
            foreach (var property in saved.GetProperty("properties").EnumerateObject())
                timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()! : property.Value.Clone();
            // Stored by timeline key, so a later entry with the same key replaces an earlier one.
            store.Saved[timeline.TimelineKey] = timeline;
        }
    }

    public static string Run(PluginHost host, string command)
    {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            // A timeline name may hold spaces, so dates are taken from the end: "day Team calendar
            // YYYY-MM-DD" names Team calendar, and fetch reads its last two words as the first and
            // last day.
            return words[0] switch
            {
                "day" => Day(host, string.Join(' ', words[1..^1]), DateTime.ParseExact(words[^1], "yyyy-MM-dd", null)),
                "fetch" => Fetch(host, string.Join(' ', words[1..^2]), DateTime.ParseExact(words[^2], "yyyy-MM-dd", null), DateTime.ParseExact(words[^1], "yyyy-MM-dd", null)),
                "set" => Set(host, words[1], string.Join(' ', words.Skip(2))),
                "window" => Window(host, words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3))),
                _ => "unknown command: " + words[0]
            };
        }
        catch (Exception e)
        {
            // Any failure, including a blank command, a missing word or a bad date, becomes one
            // error line instead of ending the host.
            return "error: " + e.Message;
        }
    }

    /// <summary>
    /// The first timeline with that display name wins; if none has it, the throw becomes an error
    /// line in Run.
    /// </summary>
    private static Timeline FindTimeline(PluginHost host, string name) =>
        host.Services.GetRequiredService<TimelinesMessageClient>().Saved.Values.FirstOrDefault(t => t.DisplayName == name)
        ?? throw new ArgumentException("no timeline named " + name);

    /// <summary>The day view: the registered loader of the timeline's source type, from the day's start to its end.</summary>
    private static string Day(PluginHost host, string name, DateTime date)
    {
        var timeline = FindTimeline(host, name);
        var loader = host.Services.GetRequiredService<TypeRegistry>().DayViewLoaders[timeline.SourceTypeName!];
        var result = new TaskCompletionSource<string>();
        // DayNumber counts days from the start of the calendar, the same numbering the shift
        // helper and the fetchers take.
        var day = DateOnly.FromDateTime(date).DayNumber;
        // A zero shift makes the span the calendar day's own start and end.
        loader.BeginLoad(new() { [timeline] = timeline.Timestamp }, WindowsDayStartShiftHelper.AsStartDateTime(day, TimeSpan.Zero),
            WindowsDayStartShiftHelper.AsEndDateTime(day, TimeSpan.Zero), (results, error) =>
            result.TrySetResult(error != null ? "error: " + error.Message : Print(results[timeline].Activities)));
        // Waits up to a minute for the callback; after that, an error line is returned.
        return result.Task.Wait(TimeSpan.FromMinutes(1)) ? result.Task.Result : "error: no answer from the loader";
    }

    /// <summary>The registered activity fetcher of the timeline's source type over a range of days.</summary>
    private static string Fetch(PluginHost host, string name, DateTime from, DateTime to)
    {
        var timeline = FindTimeline(host, name);
        var fetcher = host.Services.GetRequiredService<TypeRegistry>().ActivityFetchers[timeline.SourceTypeName!];
        return Print(fetcher.Enumerate(timeline, DateOnly.FromDateTime(from).DayNumber, DateOnly.FromDateTime(to).DayNumber, null!, default));
    }

    /// <summary>
    /// Sorted by start time and then by group name, one line per activity; an empty set prints "no
    /// activities".
    /// </summary>
    private static string Print(IEnumerable<Activity> activities) => string.Join('\n', activities
        .OrderBy(a => a.StartTime).ThenBy(a => a.Group?.DisplayName)
        .Select(a => $"{a.Group?.DisplayName} | {a.StartTime:yyyy-MM-dd HH:mm} | {a.EndTime:yyyy-MM-dd HH:mm} | {a.DisplayName}")
        .DefaultIfEmpty("no activities"));

    private static string Set(PluginHost host, string key, string value)
    {
        host.Services.GetRequiredService<GlobalAppSettings>().Set(key, value);
        return $"{key} = {value}";
    }

    private static string Window(PluginHost host, string process, int processId, string title)
    {
        // The process ID also serves as the window handle here, so the command's number identifies
        // both.
        var application = new ApplicationInfo { ProcessName = process, ProcessId = processId, WindowTitle = title, WindowHandle = processId };
        var document = DocumentTracker.GetDocument(host.Services, application);
        var output = new StringBuilder(document == null
            ? "document: none"
            : $"document: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}");
        var activeProcess = new ActiveProcess { ProcessName = process, ProcessId = processId };
        // Adds one line per status provider, with "none" where a provider reports no status.
        foreach (var (provider, status) in DocumentTracker.GetStatuses(host.Services, activeProcess, application.WindowHandle))
            output.Append($"\nstatus {provider}: {status?.ToString() ?? "none"}");
        return output.ToString();
    }
}
