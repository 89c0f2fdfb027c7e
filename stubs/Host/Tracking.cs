// Stand-in of the host's SDK: application and document tracking types, and the tracker's use of them.
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; } = "";
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; } = "";
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string? DocumentGroupName { get; set; }
        public string? DocumentName { get; set; }
        public string? DocumentType { get; set; }
        public string? Title { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        ByDocumentName,
        PerProcessCachingEnabled,
        RefreshAlways,
        MatchAll
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }

    /// <summary>A document remembered for a window: up to date for a short while, matching the same window.</summary>
    public class DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
    {
        private static readonly TimeSpan UpToDatePeriod = TimeSpan.FromSeconds(2);
        private readonly DateTime createdUtc = DateTime.UtcNow;

        public DocumentInfo Document { get; } = document;

        public bool IsUpToDate() => option != DocumentCacheOption.RefreshAlways && DateTime.UtcNow - createdUtc < UpToDatePeriod;

        public bool IsMatch(ApplicationInfo other) =>
            string.Equals(other.ProcessName, application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && other.ProcessId == application.ProcessId
            && (option != DocumentCacheOption.MatchAll || other.WindowTitle == application.WindowTitle);
    }

    public interface IApplicationStatusProvider
    {
        ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo? GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetDocumentInfo(ApplicationInfo application);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public class ActiveProcess
    {
        public string ProcessName { get; set; } = "";
        public int ProcessId { get; set; }
    }

    public enum ApplicationStatus
    {
        Active,
        Sleeping
    }

    public enum ApplicationStatusPriority
    {
        Default,
        Declared
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}

namespace ManicTime.Client.Tracker
{
    /// <summary>The tracker's questions about the active window, put to the registered plug-ins.</summary>
    public static class DocumentTracker
    {
        /// <summary>The first document that the retrievers give, asked in their CallOrder.</summary>
        public static DocumentInfo? GetDocument(IServiceProvider services, ApplicationInfo application) =>
            services.GetServices<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
                .Select(r => r.GetDocument(application))
                .FirstOrDefault(d => d != null);

        /// <summary>Each status provider with the status it gives.</summary>
        public static IEnumerable<(string Provider, ApplicationStatus? Status)> GetStatuses(IServiceProvider services, ActiveProcess process, nint windowHandle) =>
            services.GetServices<IApplicationStatusProvider>()
                .Select(p => (p.GetType().Name, p.GetApplicationStatus(process, windowHandle)));
    }
}
