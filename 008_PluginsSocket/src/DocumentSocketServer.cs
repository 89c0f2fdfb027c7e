/*
 * Runs a loopback WebSocket server whose DocumentExtension sessions fill two static LRU caches of
 * browser reports, and answers lookups from those caches. The constructor creates both caches, so
 * it must run before any static lookup, and each construction replaces them. GetBrowserMessage
 * tries the id cache first and then the name cache, and both GetDocument and IsPrivate build on
 * it. A timer checks every minute and starts a new server if the current one is not listening.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using System.Collections.Generic;
using System;
using WebSocketSharp.Server;
using WebSocketSharp;
using Finkit.ManicTime.Shared.Helpers;
using System.IO;

namespace Plugins.Socket;
public class DocumentSocketServer
{
    #region fields

    /// <summary>
    /// Maps a lowercased tracked process name to the name-cache key, e.g. "chrome" to "chrome.exe";
    /// names missing here are used as they are.
    /// </summary>
    public static Dictionary<string, string> _mapProcessNames = new()
    {
        { "firefox", "firefox.exe"},
        { "chrome", "chrome.exe"},
        { "vivaldi", "vivaldi.exe"},
        { "msedge", "msedge.exe"},
        { "brave", "brave.exe"}
    };
    #endregion
    #region props

    public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }
    public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }
    #endregion
    public DocumentSocketServer()
    {
        TimeSpan? timeout = TimeSpan.FromMinutes(1);
        DocumentCacheById = new LruCache<int?, BrowserMessage>(expiresAfter: timeout);
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(expiresAfter: timeout);

        // The timer fires every 60000 ms (one minute) and repeats, restarting the server whenever
        // it has stopped listening.
        StartServer();
        var timer = new System.Timers.Timer();
        timer.Elapsed += RestartServerIfNotListening;
        timer.Interval = 60000;
        timer.AutoReset = true;
        timer.Start();
    }
    #region methods

    public static DocumentInfo GetDocument(string processName, int? processId)
    {
        var browserMessage = GetBrowserMessage(processName, processId);
        if (browserMessage == null)
            return null;
        return GetDocument(browserMessage);
    }
    /// <summary>
    /// With no DocumentType the report is treated as a Website and reprocessed. A missing
    /// DocumentName is derived from Document, and if it is still null no document is returned. A
    /// missing group is derived from the name.
    /// </summary>
    private static DocumentInfo GetDocument(BrowserMessage browserMessage)
    {
        if (browserMessage.DocumentType == null)
            return GetFromUrl(browserMessage);

        var documentType = browserMessage.DocumentType;
        var documentName = browserMessage.DocumentName;
        if (documentName == null)
            documentName = ParseDocumentName(browserMessage.Document, documentType);
        if (documentName == null)
            return null;
        var documentGroup = browserMessage.DocumentGroup;
        if (documentGroup == null)
            documentGroup = ParseDocumentGroupName(documentName, documentType);
        return new DocumentInfo()
        {
            DocumentGroupName = documentGroup,
            DocumentName = documentName,
            DocumentType = documentType,
            Title = browserMessage.Title,
        };

        static DocumentInfo GetFromUrl(BrowserMessage browserMessage)
        {
            // This mutates the cached message itself, so a later lookup of the same report sees
            // "Website" and skips this branch.
            browserMessage.Document = browserMessage.Url;
            browserMessage.DocumentType = "Website";
            return GetDocument(browserMessage);
        }

        // A "File" document must parse as a URI and its string form is used; an unparsable one
        // yields null. Other types pass through unchanged.
        static string ParseDocumentName(string document, string type)
        {
            if (type == "File")
            {
                var uri = UriParserHelper.TryParse(document);
                if (uri == null)
                    return null;
                return uri.ToString();
            }
            return document;
        }

        static string ParseDocumentGroupName(string document, string type)
        {
            if (type == "Undefined")
            {
                if (UriParserHelper.TryParse(document) is not Uri uri)
                    return null;
                return uri.Host;
            }
            else if (type == "Application")
                return Path.GetFileName(document);

            return document;
        }
    }

    /// <summary>
    /// Returns null when no report is found, otherwise the report's IsPrivate, which may itself be
    /// null.
    /// </summary>
    public static bool? IsPrivate(string processName, int? processId)
    {
        var browserMessage = GetBrowserMessage(processName, processId);
        if (browserMessage == null)
            return null;
        return browserMessage.IsPrivate;
    }

    private static BrowserMessage GetBrowserMessage(string processName, int? processId)
    {
        var browserMessage = DocumentCacheById.GetValueOrDefault(processId);
        // Name fallback: "Chrome" lowercases to "chrome", maps to "chrome.exe" and is looked up;
        // an unmapped "Opera" becomes "opera". processName must not be null, because it is
        // lowercased here.
        browserMessage ??= DocumentCacheByProcessName.GetValueOrDefault(_mapProcessNames.GetValueOrDefault(processName.ToLower())?.ToLower() ?? processName.ToLower());
        return browserMessage;
    }
    private void RestartServerIfNotListening(object sender, System.Timers.ElapsedEventArgs e)
    {
        // A server that is null or not listening is replaced by a new one on the same port.
        if (_webSocketServer?.IsListening != true)
            StartServer();
    }
    #endregion
    #region server

    private int _port = 5349;
    WebSocketServer _webSocketServer;
    private void StartServer()
    {
        // The server binds only to the IPv4 loopback address on port 5349, so only local clients
        // reach the /document endpoint.
        _webSocketServer = new WebSocketServer(System.Net.IPAddress.Loopback, _port);
        // KeepClean false turns off websocket-sharp's periodic removal of inactive sessions.
        _webSocketServer.KeepClean = false;
        _webSocketServer.AddWebSocketService<DocumentExtension>("/document");
        _webSocketServer.Log.Level = LogLevel.Debug;
        // Each library log entry at Debug level and above is wrapped in an Exception and written
        // to the application's debug log.
        _webSocketServer.Log.Output = (x, y) => ApplicationLog.WriteDebug(new Exception(x.ToString()));
        _webSocketServer.Start();
    }
    #endregion
}
