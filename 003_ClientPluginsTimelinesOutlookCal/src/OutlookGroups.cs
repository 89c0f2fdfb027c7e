/*
 * Holds the groups that imported appointments are assigned to and resolves an appointment's
 * category string to one of them. The list mixes category groups added by the caller with a single
 * default group. SetDefaultGroup keeps the default at the end by removing the previous default
 * before appending the new one. GetGroup requires a default to be set and falls back to it
 * whenever no group's display name matches. MapOutlookColorToColor converts a category color index
 * into a color value through a fixed table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Being a List&lt;Group&gt;, plain Add calls append after the default group, so the default
    /// stays last only when it is set after the other groups are added, as GetEvents does.
    /// </summary>
    public class OutlookGroups : List<Group>
    {
        private Group _defaultGroup;

        /// <summary>
        /// Returns default (empty) group, always the last in the list
        /// </summary>
        public Group DefaultGroup
        {
            get { return _defaultGroup; }
        }

        /// <summary>
        /// Sets default group (default group always the last in the list, when used for mapping categories to group it has lowest importance
        /// </summary>
        public void SetDefaultGroup(Group defaultGroup)
        {
            // On the first call _defaultGroup is null and not in the list, so nothing is removed;
            // later calls drop only the previous default and leave category groups in place.
            if (Contains(_defaultGroup))
                Remove(_defaultGroup);
            _defaultGroup = defaultGroup;
            Add(_defaultGroup);
        }

        /// <summary>
        /// Looks the index up in a fixed table of 26 RGB triples covering indexes 0 to 25. Any
        /// other value, e.g. -1 or 26, throws ArgumentOutOfRangeException, which GetEvents does not
        /// catch, so it ends the whole import.
        /// </summary>
        public static int MapOutlookColorToColor(int outlookColor)
        {
            switch (outlookColor)
            {
                case 0:
                    return ColorHelper.RgbValuesToColor(0xc3, 0x2a, 0x2a);
                case 1:
                    return ColorHelper.RgbValuesToColor(0xed, 0x6c, 0x2e);
                case 2:
                    return ColorHelper.RgbValuesToColor(0x96, 0x79, 0x28);
                case 3:
                    return ColorHelper.RgbValuesToColor(0x18, 0x8b, 0x28);
                case 4:
                    return ColorHelper.RgbValuesToColor(0x0e, 0x81, 0x76);
                case 5:
                    return ColorHelper.RgbValuesToColor(0x0a, 0x57, 0xca);
                case 6:
                    return ColorHelper.RgbValuesToColor(0x69, 0x45, 0xc7);
                case 7:
                    return ColorHelper.RgbValuesToColor(0xac, 0x1b, 0x9e);
                case 8:
                    return ColorHelper.RgbValuesToColor(0xc2, 0x1b, 0x5f);
                case 9:
                    return ColorHelper.RgbValuesToColor(0xed, 0x6c, 0x02);
                case 10:
                    return ColorHelper.RgbValuesToColor(0xf3, 0x8f, 0x2e);
                case 11:
                    return ColorHelper.RgbValuesToColor(0x9a, 0x71, 0x2b);
                case 12:
                    return ColorHelper.RgbValuesToColor(0x14, 0xd0, 0x4f);
                case 13:
                    return ColorHelper.RgbValuesToColor(0x00, 0x8b, 0x80);
                case 14:
                    return ColorHelper.RgbValuesToColor(0x02, 0x3c, 0x82);
                case 15:
                    return ColorHelper.RgbValuesToColor(0x69, 0x45, 0xc7);
                case 16:
                    return ColorHelper.RgbValuesToColor(0xb2, 0x36, 0xbd);
                case 17:
                    return ColorHelper.RgbValuesToColor(0x83, 0x26, 0x5a);
                case 18:
                    return ColorHelper.RgbValuesToColor(0xf5, 0xd3, 0x45);
                case 19:
                    return ColorHelper.RgbValuesToColor(0x71, 0x59, 0x1b);
                case 20:
                    return ColorHelper.RgbValuesToColor(0x28, 0xc7, 0x9a);
                case 21:
                    return ColorHelper.RgbValuesToColor(0x08, 0x3f, 0x7f);
                case 22:
                    return ColorHelper.RgbValuesToColor(0x55, 0x55, 0x55);
                case 23:
                    return ColorHelper.RgbValuesToColor(0x7e, 0x7e, 0x7e);
                case 24:
                    return ColorHelper.RgbValuesToColor(0xa8, 0xa8, 0xa8);
                case 25:
                    return ColorHelper.RgbValuesToColor(0xac, 0x1b, 0x9e);
                default:
                    throw new ArgumentOutOfRangeException("outlookColor");
            }
        }

        /// <summary>
        /// Returns group matching string categories
        /// </summary>
        public Group GetGroup(string categories)
        {
            // SetDefaultGroup must be called before this; otherwise every lookup throws.
            if (DefaultGroup == null)
                throw new Exception("OutlookGroups.DefaultGroup is missing");
            if (string.IsNullOrEmpty(categories))
                return DefaultGroup;

            // Only the first entry counts and it is trimmed, so "Personal; Work" looks up
            // "Personal", and "Unknown" returns the default group.
            var firstCategory = categories.Split(';').First().Trim();

            // Matching is an exact, case-sensitive comparison in list order, so a category group
            // with a given name is found before the default group at the end.
            var group = this.FirstOrDefault(g => g.DisplayName == firstCategory);
            if (group == null)
                group = DefaultGroup;

            return group;
        }
    }
}
