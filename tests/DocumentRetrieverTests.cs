/*
 * Tests the socket document plugin end to end: JSON messages are sent over one shared WebSocket,
 * and then the host's window command reports the document and socket status it finds for a
 * process. The server handles messages asynchronously, so Send polls DocumentSocketServer until
 * the message shows up. DocumentRules writes to the cache directly, without the socket, to check
 * how the group and name are derived for each document type.
 */
using Plugins.Socket;
using WebSocketSharp;

namespace Tests;

[Collection("host")]
public class DocumentRetrieverTests(HostFixture fixture)
{
    /// <summary>
    /// Lazy means the class opens one connection on first use, and every test then reuses it
    /// instead of connecting again.
    /// </summary>
    private static readonly Lazy<WebSocket> Socket = new(() =>
    {
        var socket = new WebSocket("ws://127.0.0.1:5349/document");
        socket.Connect();
        return socket;
    });

    private static void Send(string json, Func<bool> received)
    {
        Socket.Value.Send(json);
        // Polls up to 250 times at 20 ms (about five seconds) and stops as soon as the predicate
        // sees the message. On timeout it just returns, and the next assertion fails.
        for (var i = 0; i < 250 && !received(); i++)
            Thread.Sleep(20);
    }

    [Theory]
    [InlineData("acad 1 Drawing1.dwg")]
    [InlineData("explorer 2 Documents")]
    [InlineData("Inventor 3 Part1.ipt")]
    [InlineData("visio 4 Drawing1.vsdx")]
    public void ApplicationNotRunningGivesNoDocument(string window) =>
        Assert.StartsWith("document: none", fixture.Run("window " + window));

    [Fact]
    public void BrowserMessageGivesDocumentAndStatusByProcessIdThenByName()
    {
        // This message carries a ProcessId, so looking up firefox with 4242 finds it by id. A Url
        // with no DocumentType is reported as a Website.
        Send("""{"ProcessName":"firefox","ProcessId":4242,"Title":"Example","IsPrivate":true,"Url":"https://example.org/a"}""",
            () => DocumentSocketServer.GetDocument("firefox", 4242) != null);
        Assert.Equal("document: https://example.org/a | https://example.org/a | Website\nstatus SocketStatusProvider: Sleeping",
            fixture.Run("window firefox 4242 Example"));

        // There is no ProcessId here and the name ends in .exe, yet chrome with an unrelated id
        // still finds it, so the lookup falls back to the name without the extension.
        Send("""{"ProcessName":"chrome.exe","Title":"Other","IsPrivate":false,"DocumentType":"File","Document":"file:///tmp/a.pdf"}""",
            () => DocumentSocketServer.GetDocument("chrome", 4243) != null);
        Assert.Equal("document: file:///tmp/a.pdf | file:///tmp/a.pdf | File\nstatus SocketStatusProvider: Active",
            fixture.Run("window chrome 4243 Other"));

        // A connection that sends a page Origin header is refused, so its state never becomes
        // Open.
        using var page = new WebSocket("ws://127.0.0.1:5349/document") { Origin = "https://example.org" };
        page.Connect();
        Assert.NotEqual(WebSocketState.Open, page.ReadyState);
    }

    /// <summary>
    /// An Undefined URL gives its host as the group and the URL as the name. An Application path
    /// gives its file name as the group. An explicit DocumentName and DocumentGroup override the
    /// document. A File whose document is not a URI gives no result, so both expected values are
    /// null.
    /// </summary>
    [Theory]
    [InlineData("Undefined", "https://example.org/x", null, null, "example.org", "https://example.org/x")]
    [InlineData("Application", "/opt/app/editor", null, null, "editor", "/opt/app/editor")]
    [InlineData("Application", "ignored", "Given name", "Given group", "Given group", "Given name")]
    [InlineData("File", "not a uri", null, null, null, null)]
    public void DocumentRules(string type, string document, string name, string group, string expectedGroup, string expectedName)
    {
        // Every case overwrites the same id entry, so each lookup sees only its own message.
        DocumentSocketServer.DocumentCacheById[9001] = new BrowserMessage
        {
            ProcessName = "firefox", ProcessId = 9001, DocumentType = type, Document = document, DocumentName = name, DocumentGroup = group
        };
        var result = DocumentSocketServer.GetDocument("firefox", 9001);
        Assert.Equal(expectedGroup, result?.DocumentGroupName);
        Assert.Equal(expectedName, result?.DocumentName);
    }

    [Fact]
    public void UnknownWindowHasNoStatus() =>
        Assert.Equal("document: none\nstatus SocketStatusProvider: none", fixture.Run("window brave 777 Nothing"));
}
