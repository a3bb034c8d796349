/*
 * Checks that the host registers each calendar plugin under its type name in every registry table,
 * with a consistent help topic.
 */
using HostRunner;
using Xunit;

namespace Plugins.Tests;

public class LoadingTests
{
    [Theory]
    [InlineData("ManicTime/ExchangeCalendar")]
    [InlineData("ManicTime/GoogleCalendar")]
    [InlineData("ManicTime/OutlookCalendar")]
    public void HostLoadsThePlugin(string typeName)
    {
        var registry = Host.Load(Path.GetTempPath()).Registry;

        Assert.Contains(typeName, registry.TimelineTypes.Keys);
        Assert.NotNull(registry.SourceTypes[typeName].HelpTopic);
        Assert.Contains(typeName, registry.DayViewLoaders.Keys);
        Assert.Contains(typeName, registry.ActivityFetchers.Keys);
        // The view model made by the add-timeline factory must carry the same help topic as the
        // source type.
        Assert.Equal(registry.SourceTypes[typeName].HelpTopic, registry.AddTimelineViewModelFactories[typeName]().HelpTopic);
        // Create is given the type name twice, and the resulting timeline must report that same
        // type name.
        Assert.Equal(typeName, registry.Create(typeName, typeName).TypeName);
    }
}
