/*
 * Reads appointments from a running or newly started Outlook through late-bound COM calls and
 * turns them into activities for a requested time range, and lists the calendar folders a user can
 * pick. GetEvents first builds groups from Outlook's categories, then walks each chosen calendar's
 * items, clips each event to the range and assigns a group by category or by subject.
 * GetAllCalendarFolders walks the folder tree recursively with AddFolders to collect calendar
 * names and entry ids. Every COM object obtained is handed back with Marshal.ReleaseComObject once
 * it has been read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using System.Reflection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Holds the groups for one import; one entry is the default group, which is used when an
	/// event's category matches no other group.
	/// </summary>
	public class OutlookGroups : List<Group>
	{
		private Group _defaultGroup;

		public Group DefaultGroup => _defaultGroup;

		/// <summary>
		/// Removes the previous default from the list before adding the new one, so that switching
		/// calendars keeps only one default in the list.
		/// </summary>
		public void SetDefaultGroup(Group defaultGroup)
		{
			if (Contains(_defaultGroup)) Remove(_defaultGroup);
			_defaultGroup = defaultGroup;
			Add(_defaultGroup);
		}

		/// <summary>
		/// Maps Outlook's category color indexes 0 to 25 to fixed RGB colors; for example, index 3
		/// gives RGB 17, 178, 85. Any other index throws ArgumentOutOfRangeException.
		/// </summary>
		public static int MapOutlookColorToColor(int outlookColor)
		{
			switch (outlookColor)
			{
				case 0:
					return ColorHelper.RgbValuesToColor(219, 44, 56);
				case 1:
					return ColorHelper.RgbValuesToColor(249, 130, 53);
				case 2:
					return ColorHelper.RgbValuesToColor(255, 241, 94);
				case 3:
					return ColorHelper.RgbValuesToColor(17, 178, 85);
				case 4:
					return ColorHelper.RgbValuesToColor(25, 150, 145);
				case 5:
					return ColorHelper.RgbValuesToColor(72, 209, 153);
				case 6:
					return ColorHelper.RgbValuesToColor(98, 174, 44);
				case 7:
					return ColorHelper.RgbValuesToColor(198, 192, 183);
				case 8:
					return ColorHelper.RgbValuesToColor(175, 163, 156);
				case 9:
					return ColorHelper.RgbValuesToColor(226, 44, 64);
				case 10:
					return ColorHelper.RgbValuesToColor(255, 126, 200);
				case 11:
					return ColorHelper.RgbValuesToColor(255, 126, 161);
				case 12:
					return ColorHelper.RgbValuesToColor(156, 97, 194);
				case 13:
					return ColorHelper.RgbValuesToColor(88, 88, 88);
				case 14:
					return ColorHelper.RgbValuesToColor(105, 105, 105);
				case 15:
					return ColorHelper.RgbValuesToColor(167, 167, 167);
				case 16:
					return ColorHelper.RgbValuesToColor(5, 57, 114);
				case 17:
					return ColorHelper.RgbValuesToColor(18, 138, 13);
				case 18:
					return ColorHelper.RgbValuesToColor(29, 134, 99);
				case 19:
					return ColorHelper.RgbValuesToColor(120, 194, 0);
				case 20:
					return ColorHelper.RgbValuesToColor(255, 188, 3);
				case 21:
					return ColorHelper.RgbValuesToColor(202, 122, 52);
				case 22:
					return ColorHelper.RgbValuesToColor(145, 68, 31);
				case 23:
					return ColorHelper.RgbValuesToColor(170, 15, 15);
				case 24:
					return ColorHelper.RgbValuesToColor(68, 0, 0);
				case 25:
					return ColorHelper.RgbValuesToColor(98, 38, 176);
				default:
					throw new ArgumentOutOfRangeException("outlookColor");
			}
		}

		/// <summary>
		/// Only the first of several semicolon-separated categories counts. For "Travel; Client",
		/// "Travel" is matched against DisplayName with an exact, case-sensitive comparison, and an
		/// unmatched or empty value falls back to the default group. SetDefaultGroup must have been
		/// called first, or this throws.
		/// </summary>
		public Group GetGroup(string categories)
		{
			if (DefaultGroup == null) throw new Exception("Default group missing");

			if (string.IsNullOrEmpty(categories)) return DefaultGroup;

			var categoryname = categories.Split(';').First().Trim();

			var group = this.FirstOrDefault(a => a.DisplayName == categoryname);
			return group ?? DefaultGroup;
		}
	}

	public static class OutlookCalendarImporter
	{
		/// <summary>
		/// Returns activities from all listed calendars combined into one array, each clipped to
		/// from and to.
		/// </summary>
		public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
		{
			object outlook = null;
			try
			{
				// Tries to attach to an Outlook that is already running and retries once when the
				// error message contains that code. Any COMException makes it start a new instance
				// instead.
				try
				{
					try
					{
						outlook = MarshalEx.GetActiveObject("Outlook.Application");
					}
					catch (FileNotFoundException efe)
					{
						if (!efe.Message.Contains("0x80040154")) throw;
						ApplicationLog.WriteError(efe);
						outlook = MarshalEx.GetActiveObject("Outlook.Application");
					}
				}
				catch (COMException ce)
				{
					ApplicationLog.WriteError(ce);
					outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
				}

				var session = InvokeMember(outlook, StringLookup.GetString(28165), BindingFlags.GetProperty);
				var activities = new List<Activity>();
				var groups = new OutlookGroups();

				var myNamespace = InvokeMember(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
				try
				{
					// Each Outlook category becomes a group whose name also serves as its key and
					// source id. If reading categories fails with a COMException, the import goes
					// on with no category groups, so category lookups then fall back to the
					// calendar's default group.
					var calendars = (IEnumerable)InvokeMember(myNamespace, "Categories", BindingFlags.GetProperty);

					foreach (var calendar in calendars)
					{
						var group = getNewGroup();
						group.DisplayName = InvokeMember(calendar, "Name", BindingFlags.GetProperty).ToString();
						group.DisplayKey = group.DisplayName;
						group.Color = OutlookGroups.MapOutlookColorToColor((int)InvokeMember(calendar, "Color", BindingFlags.GetProperty));
						group.SourceId = group.DisplayName;

						groups.Add(group);
					}
					Marshal.ReleaseComObject(calendars);
				}
				catch (COMException)
				{
				}
				// The Restrict filter keeps items that overlap the range. Dates are formatted with
				// the current culture's "g" pattern, and the loop below checks the range again.
				var sFilter = "[Start] < '" + to.ToString("g") + "' AND [End] > '" + from.ToString("g") + "'";

				foreach (var outlookCalendar in outlookCalendars)
				{
					object folder;
					// A calendar without an id reads the profile's default folder; otherwise the
					// folder is looked up by its stored entry id through the session object.
					if (outlookCalendar.OutlookCalendarId == null) folder = InvokeMember(myNamespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9);
					else folder = InvokeMember(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);

					var items = InvokeMember(folder, "Items", BindingFlags.InvokeMethod);
					var group = getNewGroup();
					group.Color = outlookCalendar.Color;
					group.DisplayName = outlookCalendar.Name;
					group.DisplayKey = group.DisplayName;
					group.SourceId = outlookCalendar.OutlookCalendarId;

					// The group built from the calendar's own settings becomes the default for
					// this calendar's events, replacing the previous calendar's default.
					groups.SetDefaultGroup(group);

					// Sorting by start and turning on IncludeRecurrences happen before Restrict,
					// so that recurring meetings are expanded into separate occurrences in the
					// restricted set.
					InvokeMember(items, "Sort", BindingFlags.InvokeMethod, new object[] { "[Start]", false });
					InvokeMember(items, "IncludeRecurrences", BindingFlags.SetProperty, new object[] { true });

					var restrictedItems = InvokeMember(items, "Restrict", BindingFlags.InvokeMethod, sFilter);

					object item = InvokeMember(restrictedItems, "GetFirst", BindingFlags.InvokeMethod);
					// Subject-based groups are kept per calendar and keyed by lower-cased subject,
					// so "Standup" and "standup" share the group named after whichever appeared
					// first.
					var captionGroups = new Dictionary<string, Group>();
					while (item != null)
					{
						var eventStart = (DateTime)InvokeMember(item, "Start", BindingFlags.GetProperty);
						var eventEnd = (DateTime)InvokeMember(item, "End", BindingFlags.GetProperty);

						var allDayEvent = (bool)InvokeMember(item, "AllDayEvent", BindingFlags.GetProperty);

						// A timed event is skipped unless it overlaps the range and ends after it
						// starts. An all-day event is skipped when its start, converted with
						// FromUnshiftedDateTime, lies after the day start that AsStartDate derives
						// from from and dayStartShift.
						if (!(allDayEvent == false && eventStart <= to && eventEnd >= from && eventStart < eventEnd) &&
							(allDayEvent == false || DateTimeHelper.FromUnshiftedDateTime(eventStart) > DayStartShiftAppSettingsExtensions.AsStartDate(from, dayStartShift)))
						{
							Marshal.ReleaseComObject(item);
							item = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod); //the duration filtering is not perfect
							continue;
						}
						var caption = InvokeMember(item, "Subject", BindingFlags.GetProperty).ToString();
						var urlPart = InvokeMember(item, "MeetingWorkspaceURL", BindingFlags.GetProperty).ToString();
						var location = InvokeMember(item, "Location", BindingFlags.GetProperty).ToString();
						var sourceId = InvokeMember(item, StringLookup.GetString(28125), BindingFlags.GetProperty).ToString();
						var bodyPart = InvokeMember(item, "Body", BindingFlags.GetProperty).ToString();

						var activity = getNewActivity();
						activity.SourceId = sourceId;
						// A location is appended in parentheses, giving for example "Review (Room
						// 4)".
						activity.DisplayName = (caption + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : ""));
						var categories = InvokeMember(item, "Categories", BindingFlags.GetProperty).ToString();
						var groupname = categories;
						if (useCategories) activity.Group = groups.GetGroup(groupname);
						else
						{
							groupname = caption;
							if (!captionGroups.ContainsKey(groupname.ToLower()))
							{
								var captionGroup = getNewGroup();
								captionGroup.DisplayName = groupname;
								captionGroup.DisplayKey = captionGroup.DisplayName;
								captionGroup.Color = RandomColorGenerator.GetRandomColor(groupname);
								captionGroup.SourceId = groupname;
								captionGroups.Add(groupname.ToLower(), captionGroup);
							}
							activity.Group = captionGroups[groupname.ToLower()];
						}
						// When both a URL and a body exist, the text is the looked-up prefix, the
						// URL, a new line and then the body. With only a URL, the body line is
						// left out; with only a body, the body is used as is; with neither, the
						// text is empty.
						var eventBodyDescription = (!string.IsNullOrEmpty(urlPart) || !string.IsNullOrEmpty(bodyPart))
							? (!string.IsNullOrEmpty(urlPart)
								? (!string.IsNullOrEmpty(bodyPart) ? StringLookup.GetString(28087) + urlPart + Environment.NewLine + bodyPart : StringLookup.GetString(28087) + urlPart)
								: bodyPart)
							: "";
						activity.TooltipDescription = eventBodyDescription;
						activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(eventBodyDescription);
						activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(eventBodyDescription);

						// An all-day event covers the whole requested range and is marked
						// inactive.
						if (allDayEvent)
						{
							activity.StartTime = from;
							activity.EndTime = to;
							activity.IsActive = false;
						}
						else
						{
							// Timed events are clipped to the range; with from 09:00, to 17:00 and
							// an event from 08:00 to 10:00, the activity runs from 09:00 to 10:00.
							activity.StartTime = (from > eventStart) ? from : eventStart;
							activity.EndTime = (to < eventEnd) ? to : eventEnd;
						}
						activities.Add(activity);

						Marshal.ReleaseComObject(item);
						item = InvokeMember(restrictedItems, "GetNext", BindingFlags.InvokeMethod);
					}
					Marshal.ReleaseComObject(restrictedItems);
					Marshal.ReleaseComObject(items);
					Marshal.ReleaseComObject(folder);
				}
				Marshal.ReleaseComObject(myNamespace);
				Marshal.ReleaseComObject(session);

				return activities.ToArray();
			}
			finally
			{
				// The Outlook application object is released whether the import finished or threw.
				if (outlook != null) Marshal.ReleaseComObject(outlook);
			}
		}

		/// <summary>
		/// Unlike GetEvents, always creates a new Outlook instance, and throws
		/// InvalidOperationException when the Outlook ProgID is not registered.
		/// </summary>
		public static List<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			object outlook = null;
			try
			{
				Type t = Type.GetTypeFromProgID("Outlook.Application");
				if (t == null) throw new InvalidOperationException("Microsoft Outlook is not installed.");
				outlook = Activator.CreateInstance(t);

				var myNamespace = InvokeMember(outlook, StringLookup.GetString(27584), BindingFlags.GetProperty);
				var rootFolder = InvokeMember(myNamespace, "Folders", BindingFlags.GetProperty);

				var folders = new List<OutlookCalendarFolder>();
				// Traversal starts with an empty parent path at depth 0.
				AddFolders(folders, "", rootFolder, 0);

				Marshal.ReleaseComObject(myNamespace);
				Marshal.ReleaseComObject(rootFolder);

				return folders;
			}
			finally
			{
				if (outlook != null) Marshal.ReleaseComObject(outlook);
			}

		}

		//doesnt list shared calendars by other users
		private static void AddFolders(List<OutlookCalendarFolder> folderlist, string parent, object parentFolder, int index)
		{
			// The loop starts from the first child of parentFolder and moves on with GetNext on
			// the same parent until it returns null.
			var subFolders = InvokeMember(parentFolder, StringLookup.GetString(27592), BindingFlags.InvokeMethod);
			while (subFolders != null)
			{
				try
				{
					var defType = InvokeMember(subFolders, "DefaultItemType", BindingFlags.GetProperty);
					var name = InvokeMember(subFolders, "Name", BindingFlags.GetProperty);

					if ((int)defType == 1) //outlookitemtype calendar
					{
						var entryid = InvokeMember(subFolders, "EntryID", BindingFlags.GetProperty);
						folderlist.Add(new OutlookCalendarFolder()
						{
							Name = (string.IsNullOrEmpty(parent) ? name.ToString() : parent + "\\" + name),
							Id = entryid.ToString()
						});
					}

					var folders = InvokeMember(subFolders, "Folders", BindingFlags.GetProperty);
					// Calendar folders are always searched for nested calendars. Other folders are
					// searched only at depth 0 and 1, so deeper non-calendar branches are not
					// visited.
					if ((int)defType == 1 || index <= 1)
					{
						// Child paths join folder names with a backslash, for example
						// "Mailbox\Calendar\Team".
						AddFolders(folderlist, (string.IsNullOrEmpty(parent) ? name.ToString() : parent + "\\" + name), folders, index + 1);
					}
					Marshal.ReleaseComObject(folders);
				}
				catch (System.Exception ee)
				{
					// A folder that fails while being read is logged and skipped, and the finally
					// block still advances to the next sibling.
					ApplicationLog.WriteError(ee);
				}
				finally
				{
					Marshal.ReleaseComObject(subFolders);
					subFolders = InvokeMember(parentFolder, "GetNext", BindingFlags.InvokeMethod);
				}

			}
		}

		/// <summary>
		/// Late-bound call through reflection on the COM object's runtime type: BindingFlags picks
		/// a property get, a property set or a method call, and args are passed as the call's
		/// arguments.
		/// </summary>
		private static object InvokeMember(object parent, string name, BindingFlags invokeType, params object[] args)
		{
			return parent.GetType().InvokeMember(name, invokeType, null, parent, args);
		}
	}
}
