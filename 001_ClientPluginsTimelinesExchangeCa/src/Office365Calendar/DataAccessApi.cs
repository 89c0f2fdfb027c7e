/*
 * Reads a Graph account's calendars, the occurrences in one calendar between two times, and the
 * mailbox time zone. Every request goes through Get, which sends the bearer token. On a
 * non-success reply it fails with the status code and response text; otherwise it deserializes the
 * JSON with web defaults. Calendar items come as an async stream that follows the service's
 * next-page links.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Microsoft Graph calls with the signed-in account's access token. The environment variable GRAPH_BASE_URL, where set,
/// takes the place of Graph's address.
/// </summary>
public class DataAccessApi
{
    private const string DefaultBaseUrl = "https://graph.microsoft.com/v1.0/";
    /// <summary>
    /// One HttpClient is shared by every instance, so connections are reused across calls.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Web defaults match camelCase JSON names such as subject to the PascalCase properties,
    /// without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Read at each use, so a changed variable affects the next request.
    /// </summary>
    private static string BaseUrl => Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? DefaultBaseUrl;

    public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken) =>
        (await Get<Page<Models.Office365Calendar[]>>(accessToken, BaseUrl + "me/calendars")).Value;

    /// <summary>The calendar view (occurrences of the items between the two times), page by page.</summary>
    public async IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId,
        DateTime from, DateTime to)
    {
        // Both times go out in UTC, in round-trip format and URL-escaped, and so does the calendar
        // ID, which may hold characters unsafe in a path.
        var url = $"{BaseUrl}me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                  $"?startDateTime={Uri.EscapeDataString(from.ToUniversalTime().ToString("o"))}" +
                  $"&endDateTime={Uri.EscapeDataString(to.ToUniversalTime().ToString("o"))}";
        while (url != null)
        {
            var page = await Get<Page<Office365CalendarItem[]>>(accessToken, url);
            foreach (var item in page.Value)
                yield return item;
            // An absent next link ends the loop; a present one is requested as it is, without the
            // base URL.
            url = page.NextLink;
        }
    }

    public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        new() { TimeZone = (await Get<Page<string>>(accessToken, BaseUrl + "me/mailboxSettings/timeZone")).Value };

    private static async Task<T> Get<T>(string accessToken, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await HttpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // The body is read before the status check so the exception text can include the service's
        // error response.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Microsoft Graph refused the request ({(int)response.StatusCode}): {body}", null, response.StatusCode);
        return JsonSerializer.Deserialize<T>(body, JsonOptions);
    }

    private class Page<T>
    {
        public T Value { get; set; }
        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
