// Stand-in calendar servers on this machine, answering from a JSON data file that the run or test gives.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Globalization;
using System.Xml.Linq;

namespace StandInServers;

public class StandInServer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly string dataFile;

    public WebApplication App { get; }
    public string HttpAddress { get; private set; } = "";
    public string HttpsAddress { get; private set; } = "";

    /// <summary>The settings that point the parts at this server.</summary>
    public Dictionary<string, string> Settings { get; } = new();

    private StandInServer(string dataFile, WebApplication app)
    {
        this.dataFile = dataFile;
        App = app;
    }

    /// <summary>Starts the servers; the self-signed certificate for localhost is written to certificateFile (PEM).</summary>
    public static async Task<StandInServer> StartAsync(string dataFile, string certificateFile, string httpUrl, string httpsUrl)
    {
        var certificate = CreateCertificate();
        await File.WriteAllTextAsync(certificateFile, certificate.ExportCertificatePem());
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.WebHost.UseUrls(httpUrl, httpsUrl);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        var server = new StandInServer(Path.GetFullPath(dataFile), builder.Build());
        server.ReadData();
        server.MapGraph();
        server.MapExchangeWebServices();
        server.MapGoogleCalendar();
        await server.App.StartAsync();
        server.HttpAddress = server.App.Urls.First(u => u.StartsWith("http:"));
        server.HttpsAddress = server.App.Urls.First(u => u.StartsWith("https:"));
        server.Settings["GRAPH_BASE_URL"] = server.HttpAddress + "/v1.0/";
        server.Settings["GOOGLE_CALENDAR_BASE_URL"] = server.HttpAddress + "/calendar/v3/";
        server.Settings["EWS_URL"] = server.HttpsAddress + "/EWS/Exchange.asmx";
        server.Settings["SSL_CERT_FILE"] = Path.GetFullPath(certificateFile);
        return server;
    }

    private Data ReadData() => JsonSerializer.Deserialize<Data>(File.ReadAllText(dataFile), JsonOptions)!;

    /// <summary>
    /// A request passes only when its Authorization header is exactly "Bearer " plus the data
    /// file's token, and an empty token refuses every request; Graph and Google instead validate
    /// OAuth access tokens that they issued.
    /// </summary>
    private static bool HasBearer(HttpContext context, Data data) =>
        context.Request.Headers.Authorization.ToString() == "Bearer " + data.Token && data.Token.Length > 0;

    private static IResult Refused(string message) =>
        Results.Json(new { error = new { code = "InvalidAuthenticationToken", message } }, statusCode: 401);

    /// <summary>The calendar's events that meet [from, to), by their start; all-day dates count in the mailbox time zone.</summary>
    private static List<Event> EventsMeeting(Data data, Calendar calendar, DateTimeOffset from, DateTimeOffset to)
    {
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(data.TimeZone);
        return calendar.Events.Where(e => e.Meets(timeZone, from, to)).OrderBy(e => e.Span(timeZone).Start).ToList();
    }

    /// <summary>Microsoft Graph: the calendars, a calendar's view between two times (paged), the mailbox time zone.</summary>
    private void MapGraph()
    {
        var graph = App.MapGroup("/v1.0/me");
        graph.MapGet("/calendars", (HttpContext context) =>
        {
            var data = ReadData();
            return !HasBearer(context, data) ? Refused("Access token is empty or invalid.") : Results.Json(new
            {
                value = data.Calendars.Select(c => new { id = c.Id, name = c.Name, isDefaultCalendar = c.IsDefault, hexColor = c.Color ?? "" })
            });
        });
        graph.MapGet("/calendars/{id}/calendarView", (HttpContext context, string id, DateTimeOffset startDateTime, DateTimeOffset endDateTime) =>
        {
            var data = ReadData();
            if (!HasBearer(context, data))
                return Refused("Access token is empty or invalid.");
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
                return Results.Json(new { error = new { code = "ErrorItemNotFound", message = "The calendar was not found." } }, statusCode: 404);
            var events = EventsMeeting(data, calendar, startDateTime, endDateTime);
            // This ignores $top and always returns pages of the data file's PageSize, carrying the
            // offset in $skip of the next link; Graph honours $top on calendarView, and its next
            // links carry an opaque $skiptoken.
            var first = int.TryParse(context.Request.Query["$skip"], out var s) ? s : 0;
            var page = events.Skip(first).Take(data.PageSize).Select(e => new
            {
                id = e.Id,
                subject = e.Subject,
                isAllDay = e.IsAllDay,
                start = GraphTime(e, e.Start),
                end = GraphTime(e, e.End),
                location = new { displayName = e.Location ?? "" },
                categories = e.Categories
            });
            var next = first + data.PageSize < events.Count
                ? $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}?startDateTime={WebUtility.UrlEncode(startDateTime.ToString("o"))}&endDateTime={WebUtility.UrlEncode(endDateTime.ToString("o"))}&$skip={first + data.PageSize}"
                : null;
            return Results.Json(new Dictionary<string, object?> { ["value"] = page, ["@odata.nextLink"] = next });
        });
        graph.MapGet("/mailboxSettings/timeZone", (HttpContext context) =>
        {
            var data = ReadData();
            return !HasBearer(context, data) ? Refused("Access token is empty or invalid.") : Results.Json(new { value = data.TimeZone });
        });
    }

    /// <summary>Google Calendar: the calendar list, and a calendar's events (single occurrences) between timeMin and timeMax, paged.</summary>
    private void MapGoogleCalendar()
    {
        var google = App.MapGroup("/calendar/v3");
        IResult Refused() => Results.Json(new { error = new { code = 401, message = "Invalid Credentials" } }, statusCode: 401);
        google.MapGet("/users/me/calendarList", (HttpContext context) =>
        {
            var data = ReadData();
            return !HasBearer(context, data) ? Refused() : Results.Json(new
            {
                kind = "calendar#calendarList",
                items = data.Calendars.Select(c => new { kind = "calendar#calendarListEntry", id = c.Id, summary = c.Name, backgroundColor = c.Color, primary = c.IsDefault })
            });
        });
        google.MapGet("/calendars/{id}/events", (HttpContext context, string id, DateTimeOffset timeMin, DateTimeOffset timeMax, string? pageToken) =>
        {
            var data = ReadData();
            if (!HasBearer(context, data))
                return Refused();
            var calendar = data.Calendars.FirstOrDefault(c => c.Id == id);
            if (calendar == null)
                return Results.Json(new { error = new { code = 404, message = "Not Found" } }, statusCode: 404);
            var events = EventsMeeting(data, calendar, timeMin, timeMax);
            // pageToken is read as a plain event offset, and an unparsable one gives the first
            // page; maxResults is ignored, so pages hold PageSize events, whereas Google's tokens
            // are opaque and its default page is 250 events.
            var first = int.TryParse(pageToken, out var token) ? token : 0;
            object Time(Event e, DateTimeOffset time) => e.IsAllDay
                ? new { date = time.ToString("yyyy-MM-dd") }
                : new { dateTime = time.ToString("yyyy-MM-ddTHH:mm:sszzz") };
            return Results.Json(new
            {
                kind = "calendar#events",
                summary = calendar.Name,
                nextPageToken = first + data.PageSize < events.Count ? (first + data.PageSize).ToString() : null,
                items = events.Skip(first).Take(data.PageSize).Select(e => new
                {
                    kind = "calendar#event", id = e.Id, summary = e.Subject, location = e.Location, description = e.Description,
                    start = Time(e, e.Start), end = Time(e, e.End)
                })
            });
        });
    }

    /// <summary>
    /// Exchange Web Services over HTTPS with Basic authentication: FindItem on the calendar folder gives the default
    /// calendar's items that meet the calendar view (at most MaxEntriesReturned). Times without an offset are this
    /// machine's local times, as are the midnights of all-day items.
    /// </summary>
    private void MapExchangeWebServices()
    {
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", m = "http://schemas.microsoft.com/exchange/services/2006/messages",
            t = "http://schemas.microsoft.com/exchange/services/2006/types";
        App.MapPost("/EWS/Exchange.asmx", async (HttpContext context) =>
        {
            var data = ReadData();
            var credentials = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data.UserName + ":" + data.Password));
            if (context.Request.Headers.Authorization.ToString() != "Basic " + credentials || data.UserName.Length == 0)
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.StatusCode(401);
            }
            // Whatever operation or folder the body names, only its single CalendarView is read
            // and the default calendar answered; a body without exactly one CalendarView makes
            // Single throw, where Exchange would reply with a SOAP fault.
            var view = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Descendants(m + "CalendarView").Single();
            DateTimeOffset Local(string attribute) => DateTime.Parse(view.Attribute(attribute)!.Value, null, DateTimeStyles.AssumeLocal);
            var (from, to) = (Local("StartDate"), Local("EndDate"));
            var max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;
            var items = data.Calendars.Where(c => c.IsDefault).SelectMany(c => c.Events)
                .Where(e => e.Meets(TimeZoneInfo.Local, from, to)).Take(max)
                .Select(e => new XElement(t + "CalendarItem",
                    new XElement(t + "ItemId", new XAttribute("Id", e.Id), new XAttribute("ChangeKey", "1")),
                    new XElement(t + "Subject", e.Subject),
                    e.Categories.Count == 0 ? null : new XElement(t + "Categories", e.Categories.Select(c => new XElement(t + "String", c))),
                    new XElement(t + "Start", e.Span(TimeZoneInfo.Local).Start.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(t + "End", e.Span(TimeZoneInfo.Local).End.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                    new XElement(t + "IsAllDayEvent", e.IsAllDay ? "true" : "false"),
                    e.Location == null ? null : new XElement(t + "Location", e.Location))).ToList();
            var response = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap),
                new XElement(soap + "Body", new XElement(m + "FindItemResponse",
                    new XAttribute(XNamespace.Xmlns + "m", m), new XAttribute(XNamespace.Xmlns + "t", t),
                    new XElement(m + "ResponseMessages", new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                        new XElement(m + "ResponseCode", "NoError"),
                        new XElement(m + "RootFolder", new XAttribute("TotalItemsInView", items.Count), new XAttribute("IncludesLastItemInRange", "true"),
                            new XElement(t + "Items", items)))))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });
    }

    /// <summary>Graph's dateTimeTimeZone in UTC; an all-day event's dates stay midnights.</summary>
    private static object GraphTime(Event e, DateTimeOffset time) =>
        new { dateTime = (e.IsAllDay ? time.Date : time.UtcDateTime).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), timeZone = "UTC" };

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
