/*
 * Derives a window's application status from the browser's reported private-mode flag for that
 * process.
 */
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Socket;
[ApplicationStatusProvider(ApplicationStatusPriority = ApplicationStatusPriority.Declared)]
public class SocketStatusProvider : IApplicationStatusProvider
{
    public ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle)
    {
        var isPrivate = DocumentSocketServer.IsPrivate(process.ProcessName, process.ProcessId);
        // A report that is not private gives Active and a private one gives Sleeping. No report,
        // or no IsPrivate value, returns null.
        return isPrivate is not null ?
        !isPrivate.Value ? ApplicationStatus.Active : ApplicationStatus.Sleeping : null;
    }
}
