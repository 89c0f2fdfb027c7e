using System.Reflection;
using System.Text;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client;
using ManicTime.Client.Tracker;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ExampleHost;

/// <summary>The example host's work: joins every part as the host does, and answers one command at a time.</summary>
public static class Example
{
    public static PluginHost Start(string contentDir)
    {
        var parts = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
            .Select(file => Assembly.Load(AssemblyName.GetAssemblyName(file)));
        return new PluginHost(new ServiceCollection().AddHostStandIn(contentDir), parts, contentDir);
    }

    public static string Run(PluginHost host, string command)
    {
        var words = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            return words[0] switch
            {
                "set" => Set(host, words[1], string.Join(' ', words.Skip(2))),
                "window" => Window(host, words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3))),
                _ => "unknown command: " + words[0]
            };
        }
        catch (Exception e)
        {
            return "error: " + e.Message;
        }
    }

    private static string Set(PluginHost host, string key, string value)
    {
        host.Services.GetRequiredService<GlobalAppSettings>().Set(key, value);
        return $"{key} = {value}";
    }

    private static string Window(PluginHost host, string process, int processId, string title)
    {
        var application = new ApplicationInfo { ProcessName = process, ProcessId = processId, WindowTitle = title, WindowHandle = processId };
        var document = DocumentTracker.GetDocument(host.Services, application);
        var output = new StringBuilder(document == null
            ? "document: none"
            : $"document: {document.DocumentGroupName} | {document.DocumentName} | {document.DocumentType}");
        var activeProcess = new ActiveProcess { ProcessName = process, ProcessId = processId };
        foreach (var (provider, status) in DocumentTracker.GetStatuses(host.Services, activeProcess, application.WindowHandle))
            output.Append($"\nstatus {provider}: {status?.ToString() ?? "none"}");
        return output.ToString();
    }
}
