/*
 * Checks the Outlook calendar timeline without Outlook to reach, and the OutlookGroups helper,
 * which maps categories to groups and Outlook colour numbers to RGB values.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void Saved_timeline_reaches_outlook_and_reports_that_it_is_not_there()
    {
        using var host = new TestHost();
        host.Write("timelines.json", """
            [{ "SourceTypeName": "ManicTime/OutlookCalendar", "DisplayName": "Outlook",
               "Properties": { "OutlookCalendars": [{ "Name": "Calendar", "Color": 255 }] } }]
            """);

        // Without Outlook, both commands print the same argument-null failure for parameter
        // 'type'.
        Assert.Equal("timeline Outlook (ManicTime/OutlookCalendar)\nfailed: Value cannot be null. (Parameter 'type')", host.Run("dayview 2026-12-18"));
        Assert.Equal("timeline Outlook (ManicTime/OutlookCalendar)\nfailed: Value cannot be null. (Parameter 'type')", host.Run("activities 2026-12-17 2026-12-18"));
    }

    [Fact]
    public void Category_gives_its_group_else_the_default_group()
    {
        var groups = new OutlookGroups { new Group { DisplayName = "Travel" }, new Group { DisplayName = "Meetings" } };
        // Asking for a group before any default group is set throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Travel"));

        var calendar = new Group { DisplayName = "Calendar" };
        groups.SetDefaultGroup(new Group { DisplayName = "Earlier calendar" });
        // The later default replaces the earlier one rather than being added: Count ends at 3, the
        // two named groups plus Calendar.
        groups.SetDefaultGroup(calendar);

        // A list of categories gives the group of the first one that matches, here Meetings.
        Assert.Equal("Meetings", groups.GetGroup("Meetings; Travel").DisplayName);
        Assert.Same(calendar, groups.GetGroup(""));
        // An empty or unknown category falls back to the default group.
        Assert.Same(calendar, groups.GetGroup("Holidays"));
        Assert.Equal(3, groups.Count);
    }

    [Fact]
    public void Outlook_colours_map_to_colours_within_their_range()
    {
        // Outlook colours 0 to 25 are valid, 26 values in all; any number outside that range
        // throws.
        Assert.Equal(0xDB2C38, OutlookGroups.MapOutlookColorToColor(0));
        Assert.Equal(0x6226B0, OutlookGroups.MapOutlookColorToColor(25));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
    }
}
