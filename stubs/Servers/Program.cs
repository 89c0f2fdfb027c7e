// Stand-in calendar servers: Microsoft Graph (and more, see StandInServer) on this machine, from a JSON data file.
// Usage: StandInServers <data.json> [certificate.pem] [http url] [https url]
using StandInServers;

var server = await StandInServer.StartAsync(args[0], args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "stand-in-cert.pem"),
    args.Length > 2 ? args[2] : "http://127.0.0.1:5080", args.Length > 3 ? args[3] : "https://127.0.0.1:5443");
foreach (var (name, value) in server.Settings)
    Console.WriteLine($"export {name}={value}");
await server.App.WaitForShutdownAsync();
