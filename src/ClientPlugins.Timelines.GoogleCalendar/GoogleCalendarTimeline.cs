/*
 * Extends Timeline with two settings, a group color and a list of calendars. Each setting is kept
 * in the inherited Properties store, keyed by its own property name.
 */
using System;

using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    public int GroupColor
    {
        get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
        set => Properties[nameof(GroupColor)] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
        set => Properties[nameof(CalendarsToShow)] = value;
    }

    /// <summary>
    /// All constructor arguments pass straight to the base Timeline unchanged.
    /// </summary>
    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
}
