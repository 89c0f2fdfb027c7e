/*
 * Signs a user key in to Google Calendar and reads its calendar list and, for chosen calendar IDs,
 * every event occurrence between two times. Each public call builds a new CalendarService from
 * fresh credentials and lists the account's calendars. For events, it keeps only the chosen
 * calendars, pages through each one's events and turns them into CalendarEvent values with local
 * times. The wizard list item holds one calendar with a checkable flag that raises
 * PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Google Calendar through its API, with the token of each user key kept in a file data store under the content
    /// folder. The environment variable GOOGLE_CALENDAR_BASE_URL, where set, takes the place of Google's address.
    /// </summary>
    public class GoogleCalendarService
    {
        private static readonly ClientSecrets Secrets = new() { ClientId = "YOUR_CLIENT_ID", ClientSecret = "YOUR_CLIENT_SECRET" };
        private readonly FileDataStore dataStore;

        public GoogleCalendarService(string contentDir)
        {
            // The token store sits in a Google folder under the content directory; passing true
            // makes that a full path rather than one under the user's application data.
            dataStore = new FileDataStore(Path.Combine(contentDir, "Google"), true);
        }

        /// <summary>The installed-app authorization: the stored token of the key, else the user signs in.</summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken) =>
            GoogleWebAuthorizationBroker.AuthorizeAsync(Secrets, [CalendarService.Scope.CalendarReadonly], key, cancellationToken, dataStore);

        /// <summary>
        /// Builds a new service, which authorizes again, and then lists the calendars.
        /// </summary>
        public async Task<GoogleCalendarListItem[]> GetCalendarList(string key) => await GetCalendarList(await CreateService(key));

        private static async Task<GoogleCalendarListItem[]> GetCalendarList(CalendarService service)
        {
            var calendars = await service.CalendarList.List().ExecuteAsync();
            // A user's own override of the calendar name wins over its summary, and
            // BackgroundColor supplies the hex colour.
            return calendars.Items.Select(c => new GoogleCalendarListItem
            {
                Id = c.Id,
                Name = c.SummaryOverride ?? c.Summary,
                Color = c.BackgroundColor
            }).ToArray();
        }

        /// <summary>The events (single occurrences) of each calendar between the two times.</summary>
        public async Task<IEnumerable<CalendarWithEvents>> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
        {
            var service = await CreateService(key);
            // IDs not in the account's list are dropped, and results follow the list's order
            // rather than that of calendarIds.
            var calendars = (await GetCalendarList(service)).Where(c => calendarIds.Contains(c.Id));
            var result = new List<CalendarWithEvents>();
            foreach (var calendar in calendars)
            {
                var request = service.Events.List(calendar.Id);
                request.TimeMin = from;
                request.TimeMax = to;
                // SingleEvents expands recurring events so that each occurrence comes back as its
                // own event.
                request.SingleEvents = true;
                var events = new List<CalendarEvent>();
                // Starts with no token, fetches a page, and repeats with that page's NextPageToken
                // until it is null, reusing the one request object.
                for (string pageToken = null; ;)
                {
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync();
                    events.AddRange(page.Items.Select(ToEvent));
                    if ((pageToken = page.NextPageToken) == null)
                        break;
                }
                result.Add(new CalendarWithEvents
                {
                    Id = calendar.Id,
                    Title = calendar.Name,
                    Color = ColorHelper.ToRgb(calendar.Color ?? "#6794EB"),
                    CalendarEvents = events
                });
            }
            return result;
        }

        /// <summary>
        /// All-day events carry Start.Date and timed ones a date-time, so a non-null date marks an
        /// all-day event. That date string has no offset, so DateTimeOffset.Parse gives its
        /// midnight at this machine's offset.
        /// </summary>
        private static CalendarEvent ToEvent(Event e) => new()
        {
            Id = e.Id,
            Summary = e.Summary,
            Location = e.Location,
            Description = e.Description,
            IsAllDay = e.Start.Date != null,
            StartTime = ToLocalTime(e.Start),
            EndTime = ToLocalTime(e.End)
        };

        /// <summary>A time as this machine's local time, the day view's; an all-day event's date as is.</summary>
        private static DateTimeOffset ToLocalTime(EventDateTime time) =>
            time.Date != null ? DateTimeOffset.Parse(time.Date) : DateTimeOffset.Parse(time.DateTimeRaw).ToLocalTime();

        /// <summary>
        /// Credentials come from GetCredentialsAsync without cancellation, so when no token is
        /// stored, this waits for the sign-in to finish.
        /// </summary>
        private async Task<CalendarService> CreateService(string key) => new(new BaseClientService.Initializer
        {
            HttpClientInitializer = await GetCredentialsAsync(key, CancellationToken.None),
            ApplicationName = "Time tracker Google calendar timelines",
            BaseUri = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL")
        });
    }

    /// <summary>
    /// One chosen calendar with its events; Color is the integer that ColorHelper.ToRgb returns.
    /// </summary>
    public class CalendarWithEvents
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public List<CalendarEvent> CalendarEvents { get; set; }
    }

    /// <summary>
    /// Times keep an offset: local for timed events, and the parsed date's for all-day ones.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>A calendar of the account in the wizard's list.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"#RRGGBB".</summary>
        public string Color { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // No event is raised when the value is unchanged.
                if (isChecked == value)
                    return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
