/*
 * Checks the Exchange calendar plugin through the host: that its source type resolves its icon and
 * description, and what rows its day view and activities produce for timelines with different
 * credential properties. Every timeline's JSON comes from Timeline. The rows are compared line by
 * line with the output of Runner.Run over the shared calendar data.
 */
using System.Resources;
using HostRunner;
using Xunit;

namespace Plugins.Tests;

public class ExchangeTests
{
    /// <summary>
    /// An unclosed JSON object holding a token and an empty token cache; each use appends either
    /// the rest of the properties and the closing brace, or just the brace.
    /// </summary>
    private const string Graph = """{ "AccessToken": "stand-in-token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [] """;

    /// <summary>
    /// Only a username and password, with no token, so this timeline takes the legacy credential
    /// path.
    /// </summary>
    private const string Legacy = """{ "ExchangeCredentials_Username": "legacy@example.com", "ExchangeCredentials_Password": "legacy-password" }""";

    /// <summary>
    /// Builds one timeline entry whose key and display name are both name; properties is inserted
    /// as raw JSON, so it must already be a complete object.
    /// </summary>
    private static string Timeline(string name, string properties) => $$"""
        { "timelineType": "ManicTime/ExchangeCalendar", "sourceType": "ManicTime/ExchangeCalendar", "timelineKey": "{{name}}", "displayName": "{{name}}", "properties": {{properties}} }
        """;

    /// <summary>
    /// Three timelines: Selected is limited to the work and home calendars, Default has a token but
    /// no calendar selection, and Legacy has only a password.
    /// </summary>
    private static readonly string Timelines = $"""
        [{Timeline("Selected", Graph + """, "SelectedCalendars": [ "work", "home" ] }""")},
         {Timeline("Default", Graph + "}")},
         {Timeline("Legacy", Legacy)}]
        """;

    [Fact]
    public void SourceTypeShowsItsIconFromThePluginsResources()
    {
        // The host is loaded from the temp directory only to reach its registry; no timeline data
        // is involved.
        var sourceType = Host.Load(Path.GetTempPath()).Registry.SourceTypes["ManicTime/ExchangeCalendar"];
        var assembly = typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarPlugin).Assembly;
        // The plugin's compiled resources are read straight from its assembly, so the icon path is
        // checked against what actually shipped.
        using var resources = new ResourceReader(assembly.GetManifestResourceStream("ClientPlugins.Timelines.ExchangeCalendar.g.resources")!);

        // The icon path is compared in lower case against the resource keys, so a difference in
        // case alone does not fail the test.
        Assert.Contains(sourceType.Icon32Path.ToLowerInvariant(), resources.Cast<System.Collections.DictionaryEntry>().Select(r => r.Key));
        // The description comes back as the resource key text itself.
        Assert.Equal("ManicTime.Plugin.ExchangeCalendar.SourceTypeDescription", sourceType.GetDescription());
    }

    [Fact]
    public void DayViewShowsTheDaysEventsOverGraphPerCalendarAndOverEwsForLegacyTimelines()
    {
        // Only Selected shows Dentist and the per-calendar names and colours; Default and Legacy
        // fall back to one Calendar group with the same four events. All-day Offsite is marked
        // inactive, and Release night is cut off at midnight.
        Assert.Equal([
            "Selected (ManicTime/ExchangeCalendar)",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Work #AC725E]  inactive",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup, at Room 1, categories: Team  [Work #AC725E]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Work #AC725E]",
            "  2026-12-18 16:00 - 2026-12-18 17:00  Dentist  [Home #D06B64]",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Work #AC725E]",
            "Default (ManicTime/ExchangeCalendar)",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Calendar #000000]  inactive",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup, at Room 1, categories: Team  [Calendar #000000]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Calendar #000000]",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Calendar #000000]",
            "Legacy (ManicTime/ExchangeCalendar)",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Calendar #000000]  inactive",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup, at Room 1, categories: Team  [Calendar #000000]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Calendar #000000]",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Calendar #000000]"
        ], Runner.Run(Timelines, "dayview", "2026-12-18"));
    }

    [Fact]
    public void ActivitiesGiveEachDayOfTheRangeAsItsDayView()
    {
        // Over two days, Release night crosses midnight and appears as two rows, one clipped to
        // each day. Party appears only on the second day, and the Default timeline is left out.
        Assert.Equal([
            "Selected (ManicTime/ExchangeCalendar)",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup, at Room 1, categories: Team  [Work #AC725E]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Work #AC725E]",
            "  2026-12-18 16:00 - 2026-12-18 17:00  Dentist  [Home #D06B64]",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Work #AC725E]  inactive",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Work #AC725E]",
            "  2026-12-19 00:00 - 2026-12-19 02:00  Release night  [Work #AC725E]",
            "  2026-12-19 00:00 - 2026-12-20 00:00  Party  [Work #AC725E]  inactive",
            "Legacy (ManicTime/ExchangeCalendar)",
            "  2026-12-18 09:00 - 2026-12-18 09:15  Standup, at Room 1, categories: Team  [Calendar #000000]",
            "  2026-12-18 13:00 - 2026-12-18 14:00  Review  [Calendar #000000]",
            "  2026-12-18 00:00 - 2026-12-19 00:00  Offsite  [Calendar #000000]  inactive",
            "  2026-12-18 22:00 - 2026-12-19 00:00  Release night  [Calendar #000000]",
            "  2026-12-19 00:00 - 2026-12-19 02:00  Release night  [Calendar #000000]",
            "  2026-12-19 00:00 - 2026-12-20 00:00  Party  [Calendar #000000]  inactive"
        ], Runner.Run($"[{Timeline("Selected", Graph + """, "SelectedCalendars": [ "work", "home" ] }""")}, {Timeline("Legacy", Legacy)}]",
            "activities", "2026-12-18", "2026-12-19"));
    }

    /// <summary>
    /// InlineData supplies the whole command, so one method covers both the activities and the
    /// dayview commands.
    /// </summary>
    [Theory]
    [InlineData("activities", "2026-12-18", "2026-12-18")]
    [InlineData("dayview", "2026-12-18")]
    public void ATimelineWithoutTokenOrPasswordReportsIt(params string[] command)
    {
        // Empty properties yield a single error row under the timeline header instead of events.
        Assert.Equal(["None (ManicTime/ExchangeCalendar)", "  error: no credentials/password, can't fetch the data"],
            Runner.Run($"[{Timeline("None", "{}")}]", command));
    }
}
