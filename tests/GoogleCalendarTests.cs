/*
 * Tests the Google Calendar plugin in the shared host. Some registrations are keyed by timeline
 * type and others by source type. The tests also cover the day and fetch output for the saved
 * Google timeline, the importer and calendar list, and the add-timeline wizard's error and save
 * paths. The fixture copies a token file named for the account id into the content folder, and
 * that is what these calendar calls authenticate with. The wizard tests use reflection to set a
 * private credential and call SaveTimeline, so no sign-in is needed.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Google.Apis.Auth.OAuth2;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

[Collection("host")]
public class GoogleCalendarTests(HostFixture fixture)
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;
    private TypeRegistry Registry => fixture.Host.Services.GetRequiredService<TypeRegistry>();

    [Fact]
    public void RegistersTimelineSourceWizardLoaderAndFetcher()
    {
        Assert.IsType<GoogleCalendarTimeline>(Registry.TimelineFactories[Type]());
        Assert.Equal(WebTopics.HelpAddGoogleTimeline, Registry.SourceTypes[GoogleCalendarPlugin.SourceTypeName].HelpTopic);
        Assert.True(Registry.AddTimelineViewModelFactories.ContainsKey(GoogleCalendarPlugin.SourceTypeName));
        Assert.IsType<GoogleCalendarDayViewLoader>(Registry.DayViewLoaders[GoogleCalendarPlugin.SourceTypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(Registry.ActivityFetchers[GoogleCalendarPlugin.SourceTypeName]);
    }

    /// <summary>
    /// Times are shown in host local time (UTC, set by the fixture), and both items that cross
    /// midnight are clipped at 23:59.
    /// </summary>
    [Fact]
    public void DayViewShowsCheckedCalendarsInLocalTimeClippedToTheDay() => Assert.Equal("""
        Work | 2026-12-18 00:00 | 2026-12-18 23:59 | Company day
        Work | 2026-12-18 08:00 | 2026-12-18 08:15 | Standup (Room 1)
        Work | 2026-12-18 13:00 | 2026-12-18 14:30 | Review
        Home | 2026-12-18 16:00 | 2026-12-18 17:00 | Dentist
        Work | 2026-12-18 22:00 | 2026-12-18 23:59 | Night release
        Home | 2026-12-18 23:30 | 2026-12-18 23:59 | Late call
        """, fixture.Run("day Google 2026-12-18"));

    [Fact]
    public void FetchGoesDayByDayWithOneGroupPerCalendar()
    {
        var output = fixture.Run("fetch Google 2026-12-18 2026-12-20").Split('\n');
        // Skipping the first day's six lines leaves Night release continuing from 00:00, then the
        // later items.
        Assert.Equal(["Work | 2026-12-19 00:00 | 2026-12-19 02:00 | Night release", "Work | 2026-12-19 09:00 | 2026-12-19 10:00 | Planning",
            "Home | 2026-12-20 18:00 | 2026-12-20 20:00 | Dinner"], output[6..]);

        var timeline = fixture.Host.Services.GetRequiredService<TimelinesMessageClient>().Saved.Values.First(t => t.DisplayName == "Google");
        var day = DateOnly.Parse("2026-12-18").DayNumber;
        // There is one group per calendar, with its colour printed as six hex digits. Home still
        // gets a colour even though the calendar list shows none for it.
        var groups = Registry.ActivityFetchers[Type].Enumerate(timeline, day, day, null!, default).GroupBy(a => a.Group).ToArray();
        Assert.Equal(["Work:3366FF", "Home:6794EB"], groups.Select(g => $"{g.Key!.DisplayName}:{g.Key.Color:X6}"));

        var importer = fixture.Host.Services.GetRequiredService<GoogleCalendarImporter>();
        // GetEvents takes factories for new groups and activities, the calendar ids, and a range
        // whose end is midnight after the last day.
        var range = importer.GetEvents("google-example", () => new Group(), () => new Activity(), ["work"], new DateTime(2026, 12, 18), new DateTime(2026, 12, 21));
        Assert.Contains(range, a => a.DisplayName == "Planning");
    }

    [Fact]
    public async Task WizardListsAccountCalendars()
    {
        var calendars = await fixture.Host.Services.GetRequiredService<GoogleCalendarService>().GetCalendarList("google-example");
        Assert.Equal(["work:Work:#3366FF", "home:Home:"], calendars.Select(c => $"{c.Id}:{c.Name}:{c.Color}"));
    }

    [Fact]
    public async Task WizardShowsTheErrorWhenTheEditedTimelinesCalendarsDoNotLoad()
    {
        var wizard = (AddGoogleCalendarTimelineViewModel)Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        // Setting EditedTimeline makes the wizard load the calendars for an existing timeline when
        // the view loads.
        wizard.State = new TimelineEditorWizardState { EditedTimeline = fixture.Host.Services.GetRequiredService<TimelinesMessageClient>().Saved.Values.First(t => t.DisplayName == "Google") };
        var baseUrl = Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL");
        // Port 1 on loopback refuses the connection, so loading fails. The old value is restored
        // in finally because environment variables are shared by every test in the process.
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL", "http://127.0.0.1:1/calendar/v3/");
        try
        {
            wizard.OnViewLoaded(false);
            // Loading ends asynchronously, so the test polls Error for up to about five seconds.
            for (var i = 0; i < 250 && wizard.Error == null; i++)
                await Task.Delay(20);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL", baseUrl);
        }
        Assert.NotNull(wizard.Error);
    }

    [Fact]
    public void WizardSavesTimelineThatTheRegisteredTypesServe()
    {
        var wizard = (AddGoogleCalendarTimelineViewModel)Registry.AddTimelineViewModelFactories[GoogleCalendarPlugin.SourceTypeName]();
        wizard.State = new TimelineEditorWizardState();
        wizard.CalendarList = [new GoogleCalendarListItem { Id = "home" }, new GoogleCalendarListItem { Id = "work" }];
        // An uninitialized UserCredential fills the private field so that SaveTimeline can
        // proceed.
        typeof(AddGoogleCalendarTimelineViewModel).GetField("userCredential", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(wizard, RuntimeHelpers.GetUninitializedObject(typeof(UserCredential)));
        var save = typeof(AddGoogleCalendarTimelineViewModel).GetMethod("SaveTimeline", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // With no calendar checked, save returns false and puts an ArgumentException in Error.
        Assert.False((bool)save.Invoke(wizard, null)!);
        Assert.IsType<ArgumentException>(wizard.Error);

        wizard.CalendarList[0].IsChecked = true;
        Assert.True((bool)save.Invoke(wizard, null)!);

        // Only the checked calendar is kept. The saved type is the same instance as the
        // registry's, and its source type has a registered day loader.
        var saved = Assert.IsType<GoogleCalendarTimeline>(Assert.Single(wizard.State.Added));
        Assert.Equal(["home"], saved.CalendarsToShow);
        Assert.Same(Registry.TimelineTypes[Type], saved.TimelineType);
        Assert.True(Registry.DayViewLoaders.ContainsKey(saved.SourceTypeName!));
    }
}
