/*
 * Tests the registrations made by OutlookCalendarPlugin and how its loader, fetcher and importer
 * behave when their calendar source cannot be reached in this host. It also checks the fixed
 * colour table, and how OutlookGroups picks a group from a category string or falls back to its
 * default group.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Groups;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

[Collection("host")]
public class OutlookCalendarTests(HostFixture fixture)
{
    private TypeRegistry Registry => fixture.Host.Services.GetRequiredService<TypeRegistry>();

    [Fact]
    public void RegistersViewTimelineLoaderAndFetcherForItsSourceType()
    {
        Assert.True(Registry.SourceViewFactories.ContainsKey(OutlookCalendarPlugin.SourceTypeName));
        var timeline = Assert.IsType<OutlookCalendarTimeline>(Registry.TimelineFactories[OutlookCalendarPlugin.TimelineTypeName]());
        Assert.Equal(OutlookCalendarPlugin.TimelineTypeName, timeline.TypeName);
        Assert.Equal("ManicTime.Plugin.OutlookCalendar.Name", Registry.TimelineTypes[OutlookCalendarPlugin.TimelineTypeName].GetDefaultDisplayName());
        Assert.Contains(typeof(OutlookCalendar), Registry.ContractTypes);
        Assert.IsType<OutlookCalendarDayViewLoader>(Registry.DayViewLoaders[OutlookCalendarPlugin.SourceTypeName]);
        Assert.IsType<OutlookCalendarActivityFetcher>(Registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName]);
    }

    [Fact]
    public void WithoutOutlookTheLoaderReportsAndTheFetcherThrows()
    {
        // The day loader turns the failure into an error line, while the fetcher and
        // GetAllCalendarFolders throw.
        Assert.StartsWith("error: ", fixture.Run("day Outlook 2026-12-18"));
        var timeline = fixture.Host.Services.GetRequiredService<TimelinesMessageClient>().Saved.Values.First(t => t.DisplayName == "Outlook");
        var fetcher = Registry.ActivityFetchers[OutlookCalendarPlugin.SourceTypeName];
        // ToArray forces enumeration, so the test does not depend on whether Enumerate throws
        // eagerly or only while it is iterated.
        Assert.ThrowsAny<Exception>(() => fetcher.Enumerate(timeline, 1, 2, null!, default).ToArray());
        Assert.Throws<InvalidOperationException>(OutlookCalendarImporter.GetAllCalendarFolders);
    }

    [Fact]
    public void ColourTable()
    {
        // Valid indexes run from 0 to 25, and 26 is out of range.
        Assert.Equal(0xC32A2A, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xAC1B9E, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GroupsByFirstKnownCategoryElseDefault()
    {
        var groups = new OutlookGroups();
        // When no group matches, GetGroup throws a plain Exception instead of returning null.
        Assert.Throws<Exception>(() => groups.GetGroup("Team"));
        var team = new Group { DisplayName = "Team" };
        var defaultGroup = new Group { DisplayName = "Calendar" };
        groups.Add(team);
        groups.SetDefaultGroup(new Group { DisplayName = "Old default" });
        // The second default replaces the first, so enumeration yields only the added group and
        // the latest default, in that order.
        groups.SetDefaultGroup(defaultGroup);

        Assert.Equal([team, defaultGroup], groups);
        Assert.Same(defaultGroup, groups.GetGroup(""));
        // Categories are split on semicolons and trimmed, and only the first decides. So " Team ;
        // Other" gives Team, while "Other; Team" and an empty string fall back to the default.
        Assert.Same(team, groups.GetGroup(" Team ; Other"));
        Assert.Same(defaultGroup, groups.GetGroup("Other; Team"));
    }
}
