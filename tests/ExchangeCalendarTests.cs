/*
 * Tests the Exchange calendar plugin through the shared host: its registrations, the lines that
 * the day and fetch commands print for saved timelines, the wizard's calendar list, how errors
 * reach the load callback, and the time conversion in CalendarItemService.GetTimes. Timeline finds
 * a saved timeline by display name, so these tests depend on the timelines the fixture loaded.
 * Each printed line reads group, start, end and title. The fixture sets TZ to UTC, so any shift
 * from UTC in the expected times comes from the mailbox time zone that the plugin applies.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

[Collection("host")]
public class ExchangeCalendarTests(HostFixture fixture)
{
    private const string Type = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;

    /// <summary>
    /// First throws if the fixture saved no timeline with this display name, and the cast assumes
    /// it is an Exchange timeline.
    /// </summary>
    private ExchangeCalendarTimeline Timeline(string name) => (ExchangeCalendarTimeline)fixture.Host.Services
        .GetRequiredService<TimelinesMessageClient>().Saved.Values.First(t => t.DisplayName == name);

    [Fact]
    public void RegistersTimelineSourceWizardLoaderAndFetcher()
    {
        var registry = fixture.Host.Services.GetRequiredService<TypeRegistry>();
        Assert.True(registry.TimelineTypes[Type].AllowMultipleInstances);
        Assert.IsType<ExchangeCalendarTimeline>(registry.TimelineFactories[Type]());
        Assert.IsType<SingleGroupActivity>(registry.ActivityFactories[Type]());
        var icon = registry.SourceTypes[ExchangeCalendarLoaderPluginConstants.SourceTypeName].Icon32Path;
        Assert.NotNull(typeof(ExchangeCalendarPlugin).Assembly.GetManifestResourceStream(icon!));
        Assert.True(registry.AddTimelineViewModelFactories.ContainsKey(Type));
        Assert.IsType<ExchangeCalendarDayViewLoader>(registry.DayViewLoaders[Type]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(registry.ActivityFetchers[Type]);
    }

    /// <summary>
    /// All-day items run from 00:00 to 23:59. An item that runs past midnight is clipped at 23:59,
    /// and group names come from the selected calendars.
    /// </summary>
    [Fact]
    public void DayViewGroupsSelectedCalendarsInMailboxTimeZone() => Assert.Equal("""
        Work | 2026-12-18 00:00 | 2026-12-18 23:59 | Company day
        Work | 2026-12-18 09:00 | 2026-12-18 09:15 | Standup (Room 1) [Team]
        Work | 2026-12-18 14:00 | 2026-12-18 15:30 | Review
        Home | 2026-12-18 17:00 | 2026-12-18 18:00 | Dentist
        Work | 2026-12-18 23:00 | 2026-12-18 23:59 | Night release
        """, fixture.Run("day Office 2026-12-18"));

    [Fact]
    public void FetchGoesDayByDayAndKeepsAllDayItemsInactiveOnTheirOwnDay()
    {
        // Three days give nine lines. Indexes 5 to 8 show Night release continuing from 00:00 on
        // the next day, clipped from the previous day, followed by the later items.
        var output = fixture.Run("fetch Office 2026-12-18 2026-12-20").Split('\n');
        Assert.Equal(9, output.Length);
        Assert.Equal("Work | 2026-12-19 00:00 | 2026-12-19 03:00 | Night release", output[5]);
        Assert.Equal("Home | 2026-12-19 00:30 | 2026-12-19 01:00 | Late call", output[6]);
        Assert.Equal("Work | 2026-12-19 10:00 | 2026-12-19 11:00 | Planning", output[7]);
        Assert.Equal("Home | 2026-12-20 19:00 | 2026-12-20 21:00 | Dinner", output[8]);

        var fetcher = fixture.Host.Services.GetRequiredService<TypeRegistry>().ActivityFetchers[Type];
        var day = DateOnly.Parse("2026-12-18").DayNumber;
        // Enumerating one day directly exposes IsActive, which the printed lines do not show. Only
        // the all-day item is inactive.
        var activities = fetcher.Enumerate(Timeline("Office"), day, day, null!, default).ToArray();
        Assert.False(activities.Single(a => a.DisplayName == "Company day").IsActive);
        Assert.All(activities.Where(a => a.DisplayName != "Company day"), a => Assert.True(a.IsActive));
    }

    [Fact]
    public void NoSelectedCalendarsTakesTheDefaultCalendar() => Assert.Equal("""
        Calendar items | 2026-12-19 00:00 | 2026-12-19 03:00 | Night release
        Calendar items | 2026-12-19 10:00 | 2026-12-19 11:00 | Planning
        """, fixture.Run("day Default calendar 2026-12-19"));

    [Fact]
    public void RefusedRequestReachesOnLoadComplete() =>
        Assert.StartsWith("error: Microsoft Graph refused the request (401)", fixture.Run("day Expired 2026-12-18"));

    [Fact]
    public async Task WizardListsAccountCalendars()
    {
        // The calendar service reads global credentials, so they are taken from the saved timeline
        // before the list is requested.
        fixture.Host.Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(Timeline("Office"));
        var calendars = await fixture.Host.Services.GetRequiredService<Office365CalendarService>().GetCalendarViewModelItems();
        // Each entry is Id, Name, IsChecked and the colour as eight hex ARGB digits, with alpha
        // FF.
        Assert.Equal(["work:Work:True:FF3366FF", "home:Home:False:FF6794EB"],
            calendars.Select(c => $"{c.Id}:{c.Name}:{c.IsChecked}:{c.CalendarColor.ToArgb():X8}"));
    }

    /// <summary>
    /// The same items appear one hour earlier than in the mailbox-zone view, because this path uses
    /// local time, which the fixture sets to UTC. Night release ends at 02:00 here instead of
    /// 03:00.
    /// </summary>
    [Theory]
    [InlineData("2026-12-18", """
        Calendar items | 2026-12-18 00:00 | 2026-12-18 23:59 | Company day
        Calendar items | 2026-12-18 08:00 | 2026-12-18 08:15 | Standup (Room 1) [Team]
        Calendar items | 2026-12-18 13:00 | 2026-12-18 14:30 | Review
        Calendar items | 2026-12-18 22:00 | 2026-12-18 23:59 | Night release
        """)]
    [InlineData("2026-12-19", """
        Calendar items | 2026-12-19 00:00 | 2026-12-19 02:00 | Night release
        Calendar items | 2026-12-19 09:00 | 2026-12-19 10:00 | Planning
        """)]
    public void LegacyTimelineLoadsThroughExchangeWebServicesInLocalTime(string day, string expected) =>
        Assert.Equal(expected, fixture.Run($"day Legacy {day}"));

    [Fact]
    public void LegacyWrongPasswordReachesOnLoadComplete() =>
        Assert.StartsWith("error: The HTTP request is unauthorized", fixture.Run("day Legacy wrong password 2026-12-18"));

    /// <summary>
    /// W. Europe Standard Time is UTC plus one hour in December. So 08:00–09:00 becomes
    /// 09:00–10:00; 22:00 the day before until 01:00 becomes 23:00–02:00 and is clipped to
    /// 00:00–02:00; 22:30 until 03:00 the next day is clipped to 23:30–23:59. An item that starts
    /// at the following midnight, or ends exactly at 00:00 when the day starts, gives null.
    /// </summary>
    [Theory]
    [InlineData("2026-12-18T08:00:00", "2026-12-18T09:00:00", "09:00-10:00")]
    [InlineData("2026-12-17T22:00:00", "2026-12-18T01:00:00", "00:00-02:00")]
    [InlineData("2026-12-18T22:30:00", "2026-12-19T03:00:00", "23:30-23:59")]
    [InlineData("2026-12-18T23:00:00", "2026-12-19T01:00:00", null)]
    [InlineData("2026-12-17T20:00:00", "2026-12-17T23:00:00", null)]
    public void TimesInMailboxTimeZoneClippedToTheDay(string startUtc, string endUtc, string expected)
    {
        var item = new Office365CalendarItem
        {
            Start = new DateTimeTimeZone { DateTime = DateTime.Parse(startUtc), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = DateTime.Parse(endUtc), TimeZone = "UTC" }
        };
        var times = CalendarItemService.GetTimes(item, TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"),
            new DateTime(2026, 12, 18), new DateTime(2026, 12, 18, 23, 59, 0));
        Assert.Equal(expected, times == null ? null : $"{times.StartTime:HH:mm}-{times.EndTime:HH:mm}");
    }
}
