using ExampleHost;
using ManicTime.Client;

namespace Tests;

/// <summary>One example host for the whole run: the socket part binds its port once.</summary>
public class HostFixture
{
    public string ContentDir { get; } = Directory.CreateTempSubdirectory("content").FullName;
    public PluginHost Host { get; }

    public HostFixture()
    {
        Host = Example.Start(ContentDir);
    }

    public string Run(string command) => Example.Run(Host, command);
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;
