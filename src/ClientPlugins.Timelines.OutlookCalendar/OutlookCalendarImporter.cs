/*
 * Reads appointments from Outlook calendar folders over late-bound COM and turns them into
 * timeline activities and groups; it also lists the calendar folders that can be chosen. GetEvents
 * attaches to a running Outlook instance or starts one, and builds a group for each category. It
 * then walks each requested folder's items, restricted to the from/to window, and clips each event
 * to that window. GetAllCalendarFolders starts Outlook and recurses through the folder tree with
 * GetChildFolders, naming each folder by its backslash-joined path. Every member access goes
 * through Invoke, and each COM object obtained is released with Marshal.ReleaseComObject once it
 * has been used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public static class OutlookCalendarImporter
  {
    /// <summary>
    /// Returns one activity per matching appointment, calendar by calendar in the order given. The
    /// getNewGroup and getNewActivity factories supply every instance. Each activity's group is
    /// either a category group or a group made from its subject, depending on useCategories.
    /// </summary>
    public static Finkit.ManicTime.Plugins.Activities.Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Finkit.ManicTime.Plugins.Groups.Group> getNewGroup, Func<Finkit.ManicTime.Plugins.Activities.Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
      // Declared outside the try so the finally can release whichever instance was obtained, even
      // when a later call throws.
      object outlook = null;
      try
      {
        try
        {
          try
          {
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
          catch (System.IO.FileNotFoundException e)
          {
            // Only the unavailability error named in the message is logged and retried once; any
            // other FileNotFoundException propagates.
            if (!e.Message.Contains("0x800401E3 (MK_E_UNAVAILABLE)"))
            {
              throw;
            }

            ApplicationLog.WriteError(e);
            outlook = MarshalEx.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException e)
        {
          // A COMException from either attempt, including the retry, falls back to creating a new
          // instance from the ProgID.
          ApplicationLog.WriteError(e);
          outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }

        object namespaceOutlook = Invoke(outlook, "GetNamespace", System.Reflection.BindingFlags.GetProperty, new object[] { });

        List<Finkit.ManicTime.Plugins.Activities.Activity> activities = new List<Finkit.ManicTime.Plugins.Activities.Activity>();
        OutlookGroups groups = new OutlookGroups();

        // The MAPI namespace supplies the categories and the default folder, while
        // namespaceOutlook is used for GetFolderFromId lookups.
        object mapiNamespace = Invoke(outlook, "GetNamespace", System.Reflection.BindingFlags.InvokeMethod, new object[] {"MAPI"});
        // A COMException while reading categories leaves no category groups, so GetGroup then
        // returns the calendar's default group for every item.
        try
        {
          var categories = (System.Collections.IEnumerable)Invoke(mapiNamespace, "Categories", System.Reflection.BindingFlags.GetProperty, new object[] { });
          foreach (var category in categories)
          {
            var group = getNewGroup();
            // The category name serves as display name, key and source id, so GetGroup can later
            // match an item's category text against DisplayName.
            group.DisplayName = Invoke(category, "Name", System.Reflection.BindingFlags.GetProperty, new object[] { }).ToString();
            group.Color = OutlookGroups.MapOutlookColorToColor((int)Invoke(category, "Color", System.Reflection.BindingFlags.GetProperty, new object[] { }));
            group.DisplayKey = group.DisplayName;
            group.SourceId = group.DisplayName;

            groups.Add(group);
          }

          System.Runtime.InteropServices.Marshal.ReleaseComObject(categories);
        }
        catch (COMException)
        {
        }

        // Keeps items that overlap the window: they start no later than to and end no earlier than
        // from, with both dates in the current culture's "G" pattern. For example, with from 9:00
        // and to 17:00, an 8:00–9:30 meeting is included.
        string restrictionString = "[Start] <= '" + to.ToString("G") + "' AND [End] >= '" + from.ToString("G") + "'";

        foreach (OutlookCalendar outlookCalendar in outlookCalendars)
        {
          // A calendar with a null id reads the default folder from the MAPI namespace; otherwise
          // its stored entry id locates the folder.
          var calendarObject = outlookCalendar.OutlookCalendarId == null
            ? Invoke(mapiNamespace, "GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, new object[] { 9 })
            : Invoke(namespaceOutlook, "GetFolderFromId", System.Reflection.BindingFlags.InvokeMethod, new object[] { outlookCalendar.OutlookCalendarId });
          var itemsObject = Invoke(calendarObject, "Items", System.Reflection.BindingFlags.InvokeMethod, null);
          // This calendar's own group, used when categories are on and an item has no category or
          // an unmatched one.
          var calendarCategoryGroup = getNewGroup();
          calendarCategoryGroup.DisplayName = outlookCalendar.Name;
          calendarCategoryGroup.DisplayKey = calendarCategoryGroup.DisplayName;
          calendarCategoryGroup.SourceId = outlookCalendar.OutlookCalendarId;
          calendarCategoryGroup.Color = outlookCalendar.Color;

          // Sorting by start ascending and enabling recurrences before Restrict means
          // GetFirst/GetNext walk the restricted items in start order, with recurring occurrences
          // included.
          Invoke(itemsObject, "Sort", System.Reflection.BindingFlags.InvokeMethod, new object[] { "[Start]", false });
          Invoke(itemsObject, "IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, new object[] { true });
          object restrictionObject = Invoke(itemsObject, "Restrict", System.Reflection.BindingFlags.InvokeMethod, new object[] { restrictionString });
          object item = Invoke(restrictionObject, "GetFirst", System.Reflection.BindingFlags.InvokeMethod, null);
          // Replaces the previous calendar's default in the shared list, so each calendar's items
          // fall back to that calendar's group.
          groups.SetDefaultGroup(calendarCategoryGroup);
          // Subject groups are keyed by lower-cased subject, so subjects that differ only in case
          // share one group, named after the first spelling seen. The dictionary is new for each
          // calendar, so the same subject in two calendars gives two groups.
          Dictionary<string, Finkit.ManicTime.Plugins.Groups.Group> categoryGroups = new Dictionary<string, Finkit.ManicTime.Plugins.Groups.Group>();
          while (item != null)
          {
            DateTime start = (DateTime)Invoke(item, "Start", System.Reflection.BindingFlags.GetProperty, null);
            DateTime end = (DateTime)Invoke(item, "End", System.Reflection.BindingFlags.GetProperty, null);
            bool isAllDayEvent = (bool)Invoke(item, "AllDayEvent", System.Reflection.BindingFlags.GetProperty, null);

            // Because && binds tighter than ||, the test has two branches. A timed event must
            // overlap [from, to] and have start < end, which drops zero-length events. An all-day
            // event is kept when its unshifted start falls on or before the day start of from
            // under dayStartShift.
            if (!isAllDayEvent && start <= to && end >= from && start < end || isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift))
            {
              string subject = Invoke(item, "Subject", System.Reflection.BindingFlags.GetProperty, null).ToString();
              string organizer = Invoke(item, "Organizer", System.Reflection.BindingFlags.GetProperty, null).ToString();
              string location = Invoke(item, "Location", System.Reflection.BindingFlags.GetProperty, null).ToString();
              string body = Invoke(item, "Body", System.Reflection.BindingFlags.GetProperty, null).ToString();
              string outlookId = Invoke(item, "EntryID", System.Reflection.BindingFlags.GetProperty, null).ToString();

              Finkit.ManicTime.Plugins.Activities.Activity activity = getNewActivity();
              // The organizer is appended in brackets when present: subject "Standup" with
              // organizer "Team" gives "Standup [Team]".
              activity.DisplayName = subject + (string.IsNullOrEmpty(organizer) == false ? " [" + organizer + "]" : "");
              activity.SourceId = outlookId;

              // Read for every item but used only when useCategories is true.
              string categoryString = Invoke(item, "Categories", System.Reflection.BindingFlags.GetProperty, null).ToString();
              if (useCategories == true)
              {
                // Only the first semicolon-separated category picks the group; see GetGroup.
                activity.Group = groups.GetGroup(categoryString);
              }
              else
              {
                // Without categories, the subject itself is the grouping key, and the color is
                // derived from the subject text.
                string category = subject;
                if (categoryGroups.ContainsKey(category.ToLower()) == false)
                {
                  var categoryGroup = getNewGroup();
                  categoryGroup.DisplayName = category;
                  categoryGroup.DisplayKey = categoryGroup.DisplayName;
                  categoryGroup.Color = RandomColorGenerator.GetRandomColor(category);
                  categoryGroup.SourceId = category;
                  categoryGroups.Add(category.ToLower(), categoryGroup);
                }

                activity.Group = categoryGroups[category.ToLower()];
              }

              // With a location, this is the location resource prefix plus the location, followed
              // by the body on a new line when there is one. Without a location it is the body
              // alone, and it is empty when both are missing.
              string tooltip = string.IsNullOrEmpty(location) == false || string.IsNullOrEmpty(body) == false ? (string.IsNullOrEmpty(location) == false ? Resources.OutlookCalendarImporter_GetEvents_Location_ + location + (string.IsNullOrEmpty(body) == false ? Environment.NewLine + body : "") : body) : "";
              activity.TooltipDescription = tooltip;
              // The display name and tooltip text are combined into the details and tooltip
              // descriptions by the plugin helpers.
              activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltip);
              activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltip);

              // All-day events span the whole requested window and are marked inactive. Timed
              // events are clipped to it: 8:00–9:30 with from 9:00 becomes 9:00–9:30.
              if (isAllDayEvent)
              {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
              }
              else
              {
                activity.StartTime = from > start ? from : start;
                activity.EndTime = to < end ? to : end;
              }

              activities.Add(activity);
            }

            // Each item is released before the next is fetched, so only one item reference is held
            // at a time.
            Marshal.ReleaseComObject(item);
            item = Invoke(restrictionObject, "GetNext", System.Reflection.BindingFlags.InvokeMethod, null);
          }

          Marshal.ReleaseComObject(restrictionObject);
          Marshal.ReleaseComObject(itemsObject);
          Marshal.ReleaseComObject(calendarObject);
        }

        // Released only after every calendar is done, because all the folder lookups go through
        // these namespaces.
        System.Runtime.InteropServices.Marshal.ReleaseComObject(mapiNamespace);
        Marshal.ReleaseComObject(namespaceOutlook);
        return activities.ToArray();
      }
      finally
      {
        if (outlook != null)
        {
          Marshal.ReleaseComObject(outlook);
        }
      }
    }

    /// <summary>
    /// Throws InvalidOperationException when no class is registered for the ProgID. It always
    /// starts a new instance rather than attaching, walks from the namespace's top-level folders,
    /// and returns the folders in walk order.
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      object outlookObject = null;
      try
      {
        Type t = Type.GetTypeFromProgID("Outlook.Application");
        if (t == null)
        {
          throw new InvalidOperationException("Outlook not found!");
        }

        outlookObject = Activator.CreateInstance(t);
        var namespaceObject = Invoke(outlookObject, "GetNamespace", System.Reflection.BindingFlags.GetProperty, new object[] { });
        var foldersObject = Invoke(namespaceObject, "Folders", System.Reflection.BindingFlags.GetProperty, new object[] { });

        List<OutlookCalendarFolder> calendars = new List<OutlookCalendarFolder>();
        GetChildFolders(calendars, "", foldersObject, 0);

        Marshal.ReleaseComObject(namespaceObject);
        Marshal.ReleaseComObject(foldersObject);

        return calendars;
      }
      finally
      {
        if (outlookObject != null)
        {
          Marshal.ReleaseComObject(outlookObject);
        }
      }
    }

    /// <summary>
    /// Adds each folder whose DefaultItemType is 1, and descends into a folder when it matches or
    /// when recursionLevel is 0 or 1. Top-level entries and their direct children are therefore
    /// always explored, but deeper non-matching folders are not: in Store\Inbox\Sub\Cal, Sub is at
    /// level 2 and does not match, so Cal is not reached.
    /// </summary>
    private static void GetChildFolders(List<OutlookCalendarFolder> calendars, string parentFolderPrefix, object folders, int recursionLevel)
    {
      object folder = Invoke(folders, "GetFirst", System.Reflection.BindingFlags.InvokeMethod, null);

      while (folder != null)
      {
        // If one folder fails, the error is logged and the walk continues with the next sibling;
        // the finally always releases the folder and advances.
        try
        {
          var folderType = Invoke(folder, "DefaultItemType", System.Reflection.BindingFlags.GetProperty, new object[] { });
          var name = Invoke(folder, "Name", System.Reflection.BindingFlags.GetProperty, new object[] { });

          if (Convert.ToInt32(folderType) == 1)
          {
            // The name is the parent path plus this folder, so "Mailbox" and "Calendar" give
            // "Mailbox\Calendar".
            calendars.Add(new OutlookCalendarFolder
            {
              Name = string.IsNullOrEmpty(parentFolderPrefix) ? name.ToString() : parentFolderPrefix + @"\" + (name == null ? null : name.ToString()),
              Id = Invoke(folder, "EntryID", System.Reflection.BindingFlags.GetProperty, new object[] { }).ToString()
            });
          }

          var childFolders = Invoke(folder, "Folders", System.Reflection.BindingFlags.GetProperty, new object[] { });
          if (Convert.ToInt32(folderType) == 1 || recursionLevel <= 1)
          {
            GetChildFolders(calendars, string.IsNullOrEmpty(parentFolderPrefix) ? name.ToString() : parentFolderPrefix + @"\" + (name == null ? null : name.ToString()), childFolders, recursionLevel + 1);
          }

          Marshal.ReleaseComObject(childFolders);
        }
        catch (Exception e)
        {
          ApplicationLog.WriteError(e);
        }
        finally
        {
          Marshal.ReleaseComObject(folder);
          folder = Invoke(folders, "GetNext", System.Reflection.BindingFlags.InvokeMethod, null);
        }
      }
    }

    /// <summary>
    /// The flags choose a method call, property get or property set on the late-bound object; a
    /// null target throws NullReferenceException from GetType.
    /// </summary>
    private static object Invoke(object target, string memberName, System.Reflection.BindingFlags flags, params object[] parameters)
    {
      return target.GetType().InvokeMember(memberName, flags, null, target, parameters);
    }
  }
}
