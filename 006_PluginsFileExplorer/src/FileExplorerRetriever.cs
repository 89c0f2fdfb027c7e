/*
 * Reports the folder open in the tracked file-explorer window as a document of type Folder. It
 * asks the Shell.Application COM object for its open windows and picks the one whose handle equals
 * the tracked window's. That folder's path is returned as both group and name. Every COM object is
 * released after use, and a missing ProgID, no matching window, an empty path or a COM error each
 * give null.
 */
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.RefreshAlways)]
public class FileExplorerRetriever : DocumentRetreiverBase
{
    protected override bool CheckForProcess(ApplicationInfo application) =>
        string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase);

    protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
    {
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType is null)
        {
            return null;
        }

        dynamic? shell = null;
        try
        {
            shell = Activator.CreateInstance(shellType);
            foreach (var window in shell!.Windows())
            {
                try
                {
                    // HWND arrives as a COM number, so it is cast through long to nint before
                    // being compared with the window handle.
                    if ((nint)(long)window.HWND != application.WindowHandle)
                    {
                        continue;
                    }

                    var folderPath = (string)window.Document.Folder.Self.Path;
                    if (string.IsNullOrEmpty(folderPath))
                    {
                        return null;
                    }

                    return new DocumentInfo
                    {
                        DocumentGroupName = folderPath,
                        DocumentName = folderPath,
                        DocumentType = "Folder"
                    };
                }
                finally
                {
                    // Runs on continue and on return as well, so every visited window is released.
                    Marshal.ReleaseComObject(window);
                }
            }
            return null;
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            if (shell is not null)
            {
                Marshal.ReleaseComObject(shell);
            }
        }
    }
}
