/*
 * Stores each text message received on the WebSocket endpoint as a BrowserMessage in
 * DocumentSocketServer's shared static caches. It is keyed by process id when present, otherwise
 * by the lowercased process name.
 */
using Finkit.ManicTime.Shared;
using Newtonsoft.Json;
using WebSocketSharp.Server;
using WebSocketSharp;


namespace Plugins.Socket;
public class DocumentExtension : WebSocketBehavior
{

    public DocumentExtension()
    {
        IgnoreExtensions = true;
        OriginValidator = origin => string.IsNullOrEmpty(origin) || origin.Contains("-extension://");
    }

    protected override void OnMessage(MessageEventArgs e)
    {
        var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
        if (message.ProcessId == null)
        {
            DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
        }
        else
        {
            DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
        }

    }

    protected override void OnOpen()
    {
    }

    protected override void OnClose(CloseEventArgs e)
    {
    }

    protected override void OnError(ErrorEventArgs e)
    {
    }
}
