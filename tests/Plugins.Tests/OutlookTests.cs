/*
 * Tests the Outlook calendar plugin on a machine without Outlook. They also cover OutlookGroups'
 * choice of group for a category string and its mapping of colour indices.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Plugins.Tests;

public class OutlookTests
{
    private const string Timelines = """
        [{ "timelineType": "ManicTime/OutlookCalendar", "sourceType": "ManicTime/OutlookCalendar", "displayName": "Outlook",
           "properties": { "OutlookCalendars": [ { "Name": "Calendar", "Color": 0 } ], "UseCategories": true } }]
        """;

    [Theory]
    [InlineData("dayview", "2026-12-18")]
    [InlineData("activities", "2026-12-17", "2026-12-18")]
    public void WithoutOutlookTheHostIsHandedTheImportersError(params string[] command)
    {
        // The importer's exception message becomes the timeline's single error row.
        Assert.Equal(["Outlook (ManicTime/OutlookCalendar)", "  error: Value cannot be null. (Parameter 'type')"], Runner.Run(Timelines, command));
    }

    [Fact]
    public void ActivitiesGetTheGroupOfTheirFirstKnownCategoryElseTheCalendars()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Red" }, new Group { DisplayName = "Blue" } };
        // Before a default group is set, GetGroup throws even for a name that matches a group.
        Assert.Throws<Exception>(() => groups.GetGroup("Red"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(calendar);

        // An empty string and an unknown category both give the default group.
        Assert.Same(calendar, groups.GetGroup(""));
        Assert.Same(calendar, groups.GetGroup("Green"));
        // Categories are split on semicolons and trimmed, so " Blue " matches Blue.
        Assert.Same(groups[1], groups.GetGroup(" Blue ; Red"));
        // Red is a known group, yet because it follows the unknown Green the default group is
        // returned.
        Assert.Same(calendar, groups.GetGroup("Green; Red"));
    }

    [Fact]
    public void OutlookColoursMapWithinTheirRange()
    {
        // Valid indices run from 0 to 25 inclusive; indices outside that range throw.
        Assert.Equal(0xFF4A56, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0xFFD253, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
