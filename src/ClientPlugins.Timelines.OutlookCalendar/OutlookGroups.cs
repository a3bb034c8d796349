/*
 * Keeps category groups together with one replaceable default group, which is used for items whose
 * categories are empty or match no group. The importer fills the list with category groups and
 * calls SetDefaultGroup once per calendar. It then asks GetGroup for each item's category string.
 * MapOutlookColorToColor turns a category color index into a packed color value.
 */
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar.Properties;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  /// <summary>
  /// Inherits List&lt;Group&gt; so callers can Add and search directly; the default group lives in
  /// the same list as the category groups.
  /// </summary>
  public class OutlookGroups : List<Group>
  {
    // Holds uncategoriezd and undefined groups
    private Group _defaultGroup;

    public Group DefaultGroup => _defaultGroup;

    /// <summary>
    /// Removes the previous default before adding the new one, so at most one group added here
    /// stays in the list. On the first call _defaultGroup is null, and Contains finds nothing
    /// unless a null was added.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
      if (Contains(_defaultGroup))
      {
        Remove(_defaultGroup);
      }

      _defaultGroup = defaultGroup;
      Add(_defaultGroup);
    }

    /// <summary>
    /// Maps indexes 0 through 25 to fixed RGB triples, with 2 and 25 giving the same triple. Any
    /// other index throws ArgumentOutOfRangeException, which is not a COMException, so it
    /// propagates out of GetEvents.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor(255, 74, 86);
        case 1:
          return ColorHelper.RgbValuesToColor(255, 143, 83);
        case 2:
          return ColorHelper.RgbValuesToColor(255, 210, 83);
        case 3:
          return ColorHelper.RgbValuesToColor(8, 204, 106);
        case 4:
          return ColorHelper.RgbValuesToColor(70, 214, 219);
        case 5:
          return ColorHelper.RgbValuesToColor(14, 200, 232);
        case 6:
          return ColorHelper.RgbValuesToColor(255, 56, 119);
        case 7:
          return ColorHelper.RgbValuesToColor(212, 91, 242);
        case 8:
          return ColorHelper.RgbValuesToColor(152, 152, 152);
        case 9:
          return ColorHelper.RgbValuesToColor(160, 190, 168);
        case 10:
          return ColorHelper.RgbValuesToColor(116, 158, 218);
        case 11:
          return ColorHelper.RgbValuesToColor(116, 234, 56);
        case 12:
          return ColorHelper.RgbValuesToColor(191, 147, 220);
        case 13:
          return ColorHelper.RgbValuesToColor(101, 101, 101);
        case 14:
          return ColorHelper.RgbValuesToColor(134, 134, 134);
        case 15:
          return ColorHelper.RgbValuesToColor(167, 167, 167);
        case 16:
          return ColorHelper.RgbValuesToColor(205, 186, 180);
        case 17:
          return ColorHelper.RgbValuesToColor(158, 221, 192);
        case 18:
          return ColorHelper.RgbValuesToColor(68, 125, 255);
        case 19:
          return ColorHelper.RgbValuesToColor(199, 146, 15);
        case 20:
          return ColorHelper.RgbValuesToColor(98, 39, 0);
        case 21:
          return ColorHelper.RgbValuesToColor(160, 76, 0);
        case 22:
          return ColorHelper.RgbValuesToColor(111, 111, 149);
        case 23:
          return ColorHelper.RgbValuesToColor(13, 163, 114);
        case 24:
          return ColorHelper.RgbValuesToColor(31, 75, 204);
        case 25:
          return ColorHelper.RgbValuesToColor(255, 210, 83);
        default:
          throw new System.ArgumentOutOfRangeException(Resources.OutlookGroups_MapOutlookColorToColor_colorCategory);
      }
    }

    /// <summary>
    /// Requires SetDefaultGroup to have been called first. It compares the first
    /// semicolon-separated entry, trimmed and case-sensitive, with each DisplayName and returns the
    /// earliest match. For example, "Red; Blue" picks the group "Red", and an empty or unmatched
    /// string gives DefaultGroup.
    /// </summary>
    public Group GetGroup(string categories)
    {
      if (DefaultGroup == null)
      {
        throw new System.Exception(Resources.OutlookGroups_GetGroup_This_should_not_happen_contact_developer);
      }

      if (string.IsNullOrEmpty(categories))
      {
        return DefaultGroup;
      }

      string c = categories.Split(';').First().Trim();
      Group group = this.FirstOrDefault(a => a.DisplayName == c);
      if (group == null)
      {
        group = DefaultGroup;
      }

      return group;
    }
  }
}
