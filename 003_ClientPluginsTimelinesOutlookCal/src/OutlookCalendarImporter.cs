/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into timeline
 * activities for a requested time window. GetEvents attaches to Outlook (or starts it), builds
 * groups from Outlook categories, then walks each requested calendar folder's date-filtered items.
 * Each event is clipped to the window and given a group, taken either from its first category or
 * from its subject. GetAllCalendarFolders and the recursive AddSubFolders list every folder whose
 * default item type is 1, with a slash-joined path and entry ID. Every member access goes through
 * Invoke, and the COM objects obtained are released with Marshal.ReleaseComObject once they are no
 * longer needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns the activities of all listed calendars that fall in from..to; the caller
        /// supplies new Group and Activity instances through the factories, and an empty calendar
        /// list yields an empty array.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlookApplication = null;
            try
            {
                try
                {
                    try
                    {
                        // Attaches to an already running Outlook first; a FileNotFoundException
                        // whose message contains that code is logged and the attach retried once,
                        // any other FileNotFoundException is rethrown.
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (System.IO.FileNotFoundException e)
                    {
                        if (!e.Message.Contains("0x800401E3"))
                            throw;
                        ApplicationLog.WriteError(e);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException e)
                {
                    ApplicationLog.WriteError(e);
                    // A COMException from either attach attempt makes the method start a new
                    // Outlook instance instead.
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                var nameSpace = Invoke(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");

                var outlookActivities = new List<Activity>();
                var outlookGroups = new OutlookGroups();
                try
                {
                    // Each Outlook category becomes a group whose DisplayName is the category
                    // name, so GetGroup can find it later; a COMException here only means no
                    // category groups are added, and the import continues.
                    var categories = (System.Collections.IEnumerable)Invoke(nameSpace, "Categories", BindingFlags.GetProperty);
                    foreach (var category in categories)
                    {
                        var categoryGroup = getNewGroup();

                        var categoryColor = Invoke(category, "Color", BindingFlags.GetProperty);
                        categoryGroup.Color = OutlookGroups.MapOutlookColorToColor((int)categoryColor);
                        categoryGroup.DisplayName = Invoke(category, "Name", BindingFlags.GetProperty).ToString();
                        categoryGroup.DisplayKey = categoryGroup.DisplayName;
                        categoryGroup.SourceId = categoryGroup.DisplayName;
                        outlookGroups.Add(categoryGroup);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // The filter is built once and reused for every calendar, using date-only bounds:
                // one property must be before midnight of the day after to, the other after the
                // date of from. The bounds are coarse, so the exact overlap check is repeated per
                // item below.
                var searchFilter = "@SQL=\"http://schemas.microsoft.com/mapi/proptag/0x00600040\" < '" + to.AddDays(1).ToString("yyyy-MM-dd") + "' and \"http://schemas.microsoft.com/mapi/proptag/0x00610040\" > '" + from.ToString("yyyy-MM-dd") + "'";
                foreach (var outlookCalendar in outlookCalendars)
                {
                    // A calendar without an ID reads the default folder for index 9; otherwise the
                    // folder is looked up by its stored entry ID.
                    var folder = outlookCalendar.OutlookCalendarId == null ? Invoke(nameSpace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9) : Invoke(nameSpace, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
                    var calendar = Invoke(folder, "Items", BindingFlags.GetProperty);
                    var group = getNewGroup();
                    group.DisplayName = outlookCalendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.Color = outlookCalendar.Color;
                    group.SourceId = outlookCalendar.OutlookCalendarId;
                    // Each calendar's group replaces the previous default, so appointments with no
                    // matching category land in the group of the calendar currently being read.
                    outlookGroups.SetDefaultGroup(group);
                    // IncludeRecurrences is set after Sort and before Restrict, so the restricted
                    // set yields recurring appointments as individual occurrences.
                    Invoke(calendar, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
                    Invoke(calendar, "IncludeRecurrences", BindingFlags.SetProperty, true);
                    var restrictedItems = Invoke(calendar, "Restrict", BindingFlags.InvokeMethod, searchFilter);

                    // Subject groups are per calendar and keyed by lower-cased subject, so
                    // "Standup" and "standup" share one group named after the first spelling seen.
                    var outlookAppointmentDictionary = new Dictionary<string, Group>();
                    var existingAppointment = Invoke(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
                    while (existingAppointment != null)
                    {
                        // Access appointment properties
                        var start = (DateTime)Invoke(existingAppointment, "Start", BindingFlags.GetProperty);
                        var finish = (DateTime)Invoke(existingAppointment, "End", BindingFlags.GetProperty);
                        var allDayEvent = (bool)Invoke(existingAppointment, "AllDayEvent", BindingFlags.GetProperty);

                        // Timed events must overlap the window and have positive length, e.g. with
                        // a 9:00–17:00 window an 8:00–10:00 event passes while a 12:00–12:00 one
                        // does not. All-day events are kept when their unshifted start is not
                        // after the shifted start date of from.
                        if ((!allDayEvent && start <= to && finish >= from && start < finish) || (allDayEvent && start.FromUnshiftedDateTime() <= from.AsStartDate(dayStartShift)))
                        {
                            var displayName = Invoke(existingAppointment, "Subject", BindingFlags.GetProperty).ToString();

                            var appointmentCategories = Invoke(existingAppointment, "Categories", BindingFlags.GetProperty).ToString();
                            var location = Invoke(existingAppointment, "Location", BindingFlags.GetProperty).ToString();
                            var description = Invoke(existingAppointment, "Body", BindingFlags.GetProperty).ToString();
                            var outlookActivity = getNewActivity();

                            // SourceId keeps the raw semicolon-separated category string, which
                            // may be empty.
                            outlookActivity.SourceId = appointmentCategories;
                            // A subject "Review" with location "Room 2" becomes "Review (Room 2)";
                            // an empty location adds nothing.
                            outlookActivity.DisplayName = displayName + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");
                            if (useCategories)
                            {
                                // Only the first category decides the group; empty or unknown
                                // categories fall back to the current calendar's default group.
                                outlookActivity.Group = outlookGroups.GetGroup(appointmentCategories);
                            }
                            else
                            {
                                var groupSource = displayName;
                                if (!outlookAppointmentDictionary.ContainsKey(groupSource.ToLower()))
                                {
                                    var newGroup = getNewGroup();
                                    newGroup.DisplayName = groupSource;
                                    newGroup.DisplayKey = newGroup.DisplayName;
                                    newGroup.Color = RandomColorGenerator.GetRandomColor(groupSource);
                                    newGroup.SourceId = groupSource;
                                    outlookAppointmentDictionary.Add(groupSource.ToLower(), newGroup);
                                }
                                outlookActivity.Group = outlookAppointmentDictionary[groupSource.ToLower()];
                            }

                            // Empty when both location and body are empty; the body alone when
                            // there is no location; otherwise "Location: ..." followed by the body
                            // on a new line if there is one.
                            outlookActivity.TooltipDescription = String.IsNullOrEmpty(location) && String.IsNullOrEmpty(description)
                                ? ""
                                : String.IsNullOrEmpty(location)
                                    ? description
                                    : "Location: " + location + (String.IsNullOrEmpty(description) ? "" : Environment.NewLine + description);
                            // The combined text is saved first because TooltipDescription is
                            // overwritten next, and both derived descriptions must start from the
                            // same input.
                            var detailsDescription = outlookActivity.TooltipDescription;
                            outlookActivity.DetailsDescription = outlookActivity.DisplayName.GetPluginDetailsDescription(detailsDescription);
                            outlookActivity.TooltipDescription = outlookActivity.DisplayName.GetPluginTooltipDescription(detailsDescription);
                            if (allDayEvent)
                            {
                                // All-day events cover the whole requested window and are marked
                                // inactive rather than being clipped to their own dates.
                                outlookActivity.StartTime = from;
                                outlookActivity.EndTime = to;
                                outlookActivity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clipped to the window; the 8:00–10:00 event in
                                // a 9:00–17:00 window becomes 9:00–10:00.
                                outlookActivity.StartTime = from > start ? from : start;
                                outlookActivity.EndTime = to < finish ? to : finish;
                            }
                            outlookActivities.Add(outlookActivity);
                        }
                        // Each item is released before GetNext fetches the following one; the loop
                        // ends when GetNext returns null.
                        Marshal.ReleaseComObject(existingAppointment);
                        existingAppointment = Invoke(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
                    }
                    Marshal.ReleaseComObject(restrictedItems);
                    Marshal.ReleaseComObject(calendar);
                    Marshal.ReleaseComObject(folder);
                }
                Marshal.ReleaseComObject(nameSpace);
                return outlookActivities.ToArray();
            }
            finally
            {
                // Released in finally so the Outlook reference is dropped even when a call above
                // throws.
                if (outlookApplication != null)
                    Marshal.ReleaseComObject(outlookApplication);
            }
        }

        /// <summary>
        /// Unlike GetEvents, this always creates the Outlook object from its ProgID instead of
        /// attaching to a running one, and a missing ProgID raises InvalidOperationException.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlookApplication = null;
            try
            {
                var officeType = Type.GetTypeFromProgID("Outlook.Application");
                if (officeType == null)
                    throw new InvalidOperationException("Outlook not found");

                outlookApplication = Activator.CreateInstance(officeType);
                var mapi = Invoke(outlookApplication, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
                var stores = Invoke(mapi, "Folders", BindingFlags.GetProperty);

                var result = new List<OutlookCalendarFolder>();
                // The walk starts at level 0 with the namespace's top-level folders.
                AddSubFolders(result, "", stores, 0);
                Marshal.ReleaseComObject(mapi);
                Marshal.ReleaseComObject(stores);
                return result;
            }
            finally
            {
                if (outlookApplication != null)
                    Marshal.ReleaseComObject(outlookApplication);
            }
        }

        /// <summary>
        /// Adds every folder with default item type 1 to the list. It recurses into such folders
        /// and into any folder at level 0 or 1, so folders down to level 2 are always visited,
        /// while deeper ones are reached only beneath type-1 folders.
        /// </summary>
        static void AddSubFolders(List<OutlookCalendarFolder> result, string prefix, object folders, int level)
        {
            var folder = Invoke(folders, "GetFirst", BindingFlags.InvokeMethod);

            while (folder != null)
            {
                try
                {
                    var defaultItemType = Invoke(folder, "DefaultItemType", BindingFlags.GetProperty);
                    var folderName = Invoke(folder, "Name", BindingFlags.GetProperty);
                    // Paths join ancestor names with " / ", so a top folder "Mailbox" and a child
                    // "Calendar" give "Mailbox / Calendar".
                    var folderPath = String.IsNullOrEmpty(prefix) ? folderName.ToString() : prefix + " / " + folderName?.ToString();

                    if ((int)defaultItemType == 1)
                    {
                        result.Add(new OutlookCalendarFolder()
                        {
                            Name = folderPath,
                            Id = Invoke(folder, "EntryID", BindingFlags.GetProperty).ToString()
                        });
                    }

                    var subFolders = Invoke(folder, "Folders", BindingFlags.GetProperty);
                    if ((int)defaultItemType == 1 || level <= 1)
                        AddSubFolders(result, folderPath, subFolders, level + 1);
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception x)
                {
                    // An error on one folder is logged and that folder skipped; the finally still
                    // releases it and advances, so one unreadable folder does not stop the
                    // listing.
                    ApplicationLog.WriteError(x);
                }
                finally
                {
                    Marshal.ReleaseComObject(folder);
                    folder = Invoke(folders, "GetNext", BindingFlags.InvokeMethod);
                }
            }
        }

        /// <summary>
        /// Late-bound call by member name through reflection; for COM objects the runtime routes it
        /// through IDispatch, and a null target throws before any call is made.
        /// </summary>
        private static object Invoke(object target, string name, BindingFlags membersBindingFlags, params object[] args)
        {
            return target.GetType().InvokeMember(
                name,
                membersBindingFlags,
                null,
                target,
                args);
        }
    }
}
