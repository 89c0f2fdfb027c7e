using ExampleHost;
using ManicTime.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>One example host for the whole run: the socket part binds its port once.</summary>
public class HostFixture
{
    public string ContentDir { get; } = NewFolder();
    public PluginHost Host { get; }

    public HostFixture()
    {
        Host = Example.Start(ContentDir);
    }

    public string Run(string command) => Example.Run(Host, command);

    /// <summary>A new folder one level below a temporary one (the rules file watcher watches the parent folder).</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "content")).FullName;

    /// <summary>Joins one part the way the example host joins them all.</summary>
    public static PluginHost StartPart(Type partType, string contentDir) =>
        new(new ServiceCollection().AddHostStandIn(contentDir), [partType.Assembly], contentDir);
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;
