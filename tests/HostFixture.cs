using System.Runtime.InteropServices;
using ExampleHost;
using ManicTime.Client;
using Microsoft.Extensions.DependencyInjection;
using StandInServers;

namespace Tests;

/// <summary>
/// One example host for the whole run (the socket part binds its port once), with the README's timelines, and the
/// stand-in servers answering from the README's calendar data; the settings point the parts at them.
/// </summary>
public class HostFixture
{
    public string ContentDir { get; } = NewFolder();
    public PluginHost Host { get; }
    public StandInServer Server { get; }

    public HostFixture()
    {
        Environment.SetEnvironmentVariable("TZ", "UTC");
        TimeZoneInfo.ClearCachedData();
        var certificate = Path.Combine(ContentDir, "cert.pem");
        setenv("SSL_CERT_FILE", certificate, 1);
        Server = StandInServer.StartAsync(Example("calendars.json"), certificate, "http://127.0.0.1:0", "https://127.0.0.1:0").Result;
        foreach (var (name, value) in Server.Settings)
            Environment.SetEnvironmentVariable(name, value);
        var tokens = Directory.CreateDirectory(Path.Combine(ContentDir, "Google")).FullName;
        File.Copy(Example("google-token.json"), Path.Combine(tokens, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-google-example"));
        Host = ExampleHost.Example.Start(ContentDir, Example("timelines.json"));
    }

    /// <summary>The native environment, where TLS looks for SSL_CERT_FILE.</summary>
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public static string Example(string file) => Path.Combine(AppContext.BaseDirectory, "examples", file);

    public string Run(string command) => ExampleHost.Example.Run(Host, command);

    /// <summary>A new folder one level below a temporary one (the rules file watcher watches the parent folder).</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "content")).FullName;

    /// <summary>Joins one part the way the example host joins them all.</summary>
    public static PluginHost StartPart(Type partType, string contentDir) =>
        new(new ServiceCollection().AddHostStandIn(contentDir), [partType.Assembly], contentDir);
}

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>;
