/*
 * Reports the file open in a running Inventor process as the tracked document. CheckForProcess
 * matches the process name Inventor, ignoring case, and GetDocumentInfo asks GetInfo to read the
 * active document's path over COM. Each result is cached by window title. When COM reports the
 * server busy, the cached result is returned, and other COM errors yield null.
 */
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;


// l18n OK

namespace Plugins.AutoDeskInventor;

[DocumentRetreiver(
   DocumentCacheOption = DocumentCacheOption.PerProcessCachingEnabled)]
public class InventorRetriever : DocumentRetreiverBase
{
    private const uint RpcServerCallRetryLater = 0x8001010A;

    private readonly Dictionary<string, DocumentInfo> _cachedDocuments = [];

    protected override bool CheckForProcess(ApplicationInfo application) =>
      string.Equals(
         application.ProcessName,
         "Inventor",
         StringComparison.OrdinalIgnoreCase);

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        try
        {
            var documentInfo = GetInfo();
            if (documentInfo is not null)
            {
                // Only non-null results are cached, so a later busy reply returns the last real
                // document for this title.
                _cachedDocuments[application.WindowTitle] = documentInfo;
            }
            return documentInfo;
        }
        catch (COMException e) when ((uint)e.HResult == RpcServerCallRetryLater)
        {
            // A busy server gives the cached entry for this title, or null if nothing was stored.
            return _cachedDocuments.GetValueOrDefault(application.WindowTitle);
        }
        catch (COMException)
        {
            return null;
        }
    }

    private DocumentInfo? GetInfo()
    {
        dynamic? app = null;
        try
        {
            // A COM failure here propagates to GetDocumentInfo's catch clauses.
            app = MarshalEx.GetActiveObject("Inventor.Application");
            var docObj = ReflectionDynamicWrapperExtension.Wrap(app).ActiveDocument;
            var fileName = ReflectionDynamicWrapperExtension.Wrap(docObj).FullFileName;

            // A null or empty path is reported as no document and is not cached.
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            return new DocumentInfo
            {
                DocumentGroupName = Path.GetDirectoryName(fileName),
                DocumentName = fileName,
                DocumentType = "AutoDesk",
            };
        }
        finally
        {
            // This runs on success, on early return and on exception, so the application reference
            // is always released.
            if (app is not null)
            {
                Marshal.ReleaseComObject(app);
            }
        }
    }
}
