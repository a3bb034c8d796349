using System.Globalization;
using System.Resources;

namespace ClientPlugins.Timelines.OutlookCalendar.Properties
{
  /// <summary>The strings of Resources.resx.</summary>
  internal static class Resources
  {
    private static ResourceManager resourceManager;

    internal static ResourceManager ResourceManager =>
      resourceManager ??= new ResourceManager("ClientPlugins.Timelines.OutlookCalendar.Properties.Resources", typeof(Resources).Assembly);

    internal static CultureInfo Culture { get; set; }

    internal static string OutlookCalendarImporter_GetEvents_Location_ =>
      ResourceManager.GetString(nameof(OutlookCalendarImporter_GetEvents_Location_), Culture);

    internal static string OutlookGroups_MapOutlookColorToColor_colorCategory =>
      ResourceManager.GetString(nameof(OutlookGroups_MapOutlookColorToColor_colorCategory), Culture);

    internal static string OutlookGroups_GetGroup_This_should_not_happen_contact_developer =>
      ResourceManager.GetString(nameof(OutlookGroups_GetGroup_This_should_not_happen_contact_developer), Culture);
  }
}
