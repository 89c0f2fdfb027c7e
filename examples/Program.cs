// Example host: does the host's part (services, configurators, [Plugin] classes) and takes commands on standard input.
// Usage: ExampleHost <content dir> [timelines.json]
using ManicTime.Client;

namespace ExampleHost;

public static class Program
{
    public static void Main(string[] args)
    {
        var host = Example.Start(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "example-host"),
            args.Length > 1 ? args[1] : null);
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
                Console.WriteLine(Example.Run(host, line));
        }
    }
}
