/*
 * Reports which drawing AutoCAD has open for acad processes by asking the running AutoCAD COM
 * object for the full path of its active document. Each successful lookup is cached under the
 * window title. When AutoCAD is busy and rejects the call, the last result for that title is
 * returned instead, and any other COM failure yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Common.Win32.COM;

namespace Plugins.AutoCAD;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.ByDocumentName)]
public class AutoCADRetriever : DocumentRetreiverBase
{
	/// <summary>
	/// HRESULT the COM server returns when it is busy and asks the caller to retry later; it
	/// selects the cache fallback.
	/// </summary>
	private const uint RpcServerCallRetryLater = 0x8001010Au;

	/// <summary>
	/// Keyed by window title; entries are added or replaced but never removed.
	/// </summary>
	private readonly Dictionary<string, DocumentInfo> _documentInfoDict = new();

	protected override bool CheckForProcess(ApplicationInfo application) =>
		string.Equals(application.ProcessName, "acad", StringComparison.OrdinalIgnoreCase);

	protected override DocumentInfo? GetDocumentInfo(ApplicationInfo application)
	{
		try
		{
			var documentInfo = GetDocumentFromApplication();
			if (documentInfo != null)
				_documentInfoDict[application.WindowTitle] = documentInfo;
			return documentInfo;
		}
		catch (COMException e) when ((uint)e.HResult == RpcServerCallRetryLater)
		{
			// Yields null when no document has been cached for this title yet.
			return _documentInfoDict.GetValueOrDefault(application.WindowTitle);
		}
		catch (COMException)
		{
			return null;
		}
	}

	private DocumentInfo? GetDocumentFromApplication()
	{
		dynamic autoCadApp = null;
		try
		{
			autoCadApp = MarshalEx.GetActiveObject("AutoCAD.Application");
			var activeDocument = ReflectionDynamicWrapperExtension.ToDynamicWrapper(autoCadApp).ActiveDocument;
 			var documentName = ReflectionDynamicWrapperExtension.ToDynamicWrapper(activeDocument).FullName;
 
 			// A null or empty path means there is no usable document, so nothing is cached for it.
 			if (string.IsNullOrEmpty(documentName)) return null;
			// For example, C:\Drawings\Plan.dwg gives the group name Plan and keeps the full path
			// as the document name.
			return new DocumentInfo
			{
				DocumentGroupName = Path.GetFileNameWithoutExtension(documentName),
                DocumentName = documentName,
				DocumentType = "CAD"
			};
		}
		finally
		{
			// The application's COM reference is released even when reading a property throws.
			if (autoCadApp != null)
				Marshal.ReleaseComObject(autoCadApp);
		}
	}
}
