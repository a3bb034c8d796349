/*
 * Timeline subtype whose two settings live in the inherited Properties dictionary under string
 * keys, and each getter writes its default back on the first read that finds nothing stored.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
	public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
		Func<Timeline, string> getDefaultDisplayName)
		: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
	{
	}

	public List<OutlookCalendar> OutlookCalendars
	{
		// When no list is stored, the setter stores a new empty list and that same instance is
		// returned, so items added by callers stay in Properties.
		get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>());
		set => Properties["OutlookCalendars"] = value;
	}

	public bool UseCategories
	{
		// A missing value reads as true and is written back, so later reads find it stored.
		get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = true);
		set => Properties["UseCategories"] = value;
	}
}
