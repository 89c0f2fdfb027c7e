/*
 * Reads Office 365 calendars, their items in a date range and the calendar time zone setting
 * through DataAccessApi, always passing the access token held in the shared credentials object.
 * Each public call refreshes that token first when it is within five minutes of expiry. When a
 * timeline is supplied, the refreshed credentials are copied into it and saved, and the timeline's
 * timestamp is updated from the save result. Calendar selection uses the timeline's selected ids,
 * or the default calendars when there are none. Picker items are pre-checked for default calendars
 * and get a fallback color when a calendar has none.
 */
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;
    /// <summary>
    /// Read for AccessToken on every data call and checked for expiry before each one, so every
    /// call made through this service uses the same credentials.
    /// </summary>
    private readonly Office365Credentials _globCredentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    /// <summary>
    /// Refreshes the token once at the start, then fetches and yields calendars one at a time. A
    /// caller that stops enumerating early avoids the item requests for the remaining calendars.
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline? timeline = null)
    {
        var calendars = await GetCalendars(timeline);
        // A null timeline also leaves this null, so only default calendars are returned.
        var selectedCalendarIds = timeline?.SelectedCalendars;
        IEnumerable<Office365Calendar> filteredCalendars;

        // Backwards compatibility: If select calendars is missing, include the default
        if (!selectedCalendarIds.IsNullOrEmpty())
            filteredCalendars = calendars.Where(a => selectedCalendarIds!.Contains(a.Id));
        else
            filteredCalendars = calendars.Where(a => a.IsDefault);

        foreach (var calendar in filteredCalendars)
        {
            // ToArrayAsync loads every item of this calendar before it is yielded.
            var items = await _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken,
                              calendar.Id,
                              from,
                              to)
                          .ToArrayAsync();
            yield return new(calendar, items);
        }
    }

    public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAccessTokenIfNeeded(timeline);
        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        // No timeline is passed, so a refresh here is not copied into any timeline.
        var calendars = await GetCalendars();

        return calendars.Select(calendar => new Office365CalendarViewModelItem
        {
            Id = calendar.Id,
            Name = calendar.Name,
            IsChecked = calendar.IsDefault,
            CalendarColor = ClientColorHelper.FromArgb(calendar.Color.IsNullOrEmpty()
                ? Office365DefaultCalendarColor.Get()
                : ColorHelper.ToArgb(calendar.Color)),
        }).ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAccessTokenIfNeeded(timeline);
        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken);
    }

    /// <summary>
    /// Refreshes when ValidUntilUtc is less than five minutes away. For example, a token valid
    /// until 12:04 is refreshed at 12:00, but one valid until 12:06 is not. A null token cache
    /// means no token was ever stored, so full authentication is used instead of the silent
    /// refresh.
    /// </summary>
    private async Task RefreshAccessTokenIfNeeded(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // Refresh if expired
        if (_globCredentials.ValidUntilUtc < (DateTime.UtcNow.Add(TimeSpan.FromMinutes(5))))
        {
            // If no token was initially acquired, do the full authentication
            if (_globCredentials.SerializedTokenCache == null)
                await _authentication.AuthenticateAsync(cancellationToken);
            else
                await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken);

            if (timeline != null)
                SaveToTimeline(timeline);
        }
    }

    private void SaveToTimeline(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = _globCredentials.ValidUntilUtc.FormatIso8601();
        // Each element of the serialized cache is cast to int for storage on the timeline.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(a => (int) a).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
        // Blocks synchronously on the save because this method is not async.
        var result = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

        // Timestamp update, otherwise MT won't reload data
        timeline.Timestamp = result.Timestamp;
    }
}
