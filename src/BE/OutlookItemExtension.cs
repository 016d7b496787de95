/*
 * Extension helpers that connect Outlook task, appointment and mail items to Planner task data
 * held in TaskWrapper objects. They read and write custom text properties, decode a JSON map,
 * merge category strings and find the account behind a folder. They also build an upload copy of a
 * cached TaskWrapper that carries only the changes made in Outlook, and compare wrappers and
 * checklists to detect differences. Categories named "CategoryN" stand for Planner category index
 * N-1 throughout, and Outlook's 4501-01-01 date stands for "no date". The only shared state is the
 * static logger.
 */
using log4net;
using Microsoft.Office.Interop.Outlook;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PlannerAddIn.BE
{
    /// <summary>
    /// Stateless apart from the logger, so every method depends only on its arguments and the
    /// Outlook objects it reads.
    /// </summary>
    internal static class OutlookItemExtension
    {
        private readonly static ILog Log;

      /// <summary>
      /// Names the logger after the declaring type, which is this class.
      /// </summary>
      static OutlookItemExtension()
      {
         Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      }




      /// <summary>
      /// Looks up a custom user property by name and returns empty string when it is absent, so
      /// callers cannot tell a missing property from an empty one.
      /// </summary>
      [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetString(this TaskItem ti, string property)
        {
            UserProperty prop = ti.UserProperties.Find(property, true);
            return (prop == null) ? string.Empty : prop.Value;
        }

        /// <summary>
        /// Upserts a custom text property: it overwrites the value if the property exists,
        /// otherwise it first adds it as olText and then sets it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetString(this TaskItem ti, string property, string value)
        {
            UserProperty prop = ti.UserProperties.Find(property, true);
            if (prop != null)
            {
                prop.Value = value;
                return;
            }
            prop = ti.UserProperties.Add(property, OlUserPropertyType.olText, Type.Missing, Type.Missing);
            prop.Value = value;
        }

        /// <summary>
        /// Same lookup as the task overload, applied to an appointment's user properties.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetString(this AppointmentItem ti, string property)
        {
            UserProperty prop = ti.UserProperties.Find(property, true);
            return (prop == null) ? string.Empty : prop.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetString(this AppointmentItem ti, string property, string value)
        {
            UserProperty prop = ti.UserProperties.Find(property, true);
            if (prop != null)
            {
                prop.Value = value;
                return;
            }
            prop = ti.UserProperties.Add(property, OlUserPropertyType.olText, Type.Missing, Type.Missing);
            prop.Value = value;
        }

        /// <summary>
        /// Same lookup as the task overload, applied to a mail item's user properties.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string GetString(this MailItem ti, string property)
        {
            UserProperty prop = ti.UserProperties.Find(property, true);
            return (prop == null) ? string.Empty : prop.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetString(this MailItem ti, string property, string value)
        {
            UserProperty prop = ti.UserProperties.Find(property, true);
            if (prop != null)
            {
                prop.Value = value;
                return;
            }
            prop = ti.UserProperties.Add(property, OlUserPropertyType.olText, Type.Missing, Type.Missing);
            prop.Value = value;
        }





        /// <summary>
        /// Reads a property holding JSON such as {"a":["x","y"]}; a missing or empty property gives
        /// a new empty dictionary rather than null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Dictionary<string, List<string>> GetListString(this MailItem ti, string property)
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            UserProperty prop = ti.UserProperties.Find(property, true);
            if (prop != null && !string.IsNullOrEmpty(prop.Value))
            {
                // Malformed JSON is not caught here, so the deserializer's exception reaches the
                // caller.
                result = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(prop.Value);
            }
            return result;
        }





        /// <summary>
        /// Replaces the item's Planner-owned categories with the given value while keeping the
        /// user's own categories (see MergeCategories).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCategories(this TaskItem ti, string value)
        {
            ti.Categories = MergeCategories(ti.Categories, value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetCategories(this AppointmentItem ti, string value)
        {
            ti.Categories = MergeCategories(ti.Categories, value);
        }

        /// <summary>
        /// Finds the session account whose delivery store has the folder's StoreID; returns null
        /// when no account delivers to that store.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static Account GetAccount(this MAPIFolder folder)
        {
            var store = folder.Store;
            return folder.Application.Session.Accounts.Cast<Account>().FirstOrDefault(account => account.DeliveryStore.StoreID == store.StoreID);
        }

        /// <summary>
        /// Returns a clone of tw carrying the appointment's dates, subject and categories where
        /// they differ, or null when nothing differs or tw is null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaskWrapper GetConsentTaskWrapper4Upload(this AppointmentItem appointmentItem, TaskWrapper tw)
        {
            Log.Info("GetConsentTaskWrapper4Upload of AppointmentItem." + appointmentItem.Subject);
            bool isNeedToUpdate = false;
            TaskWrapper newTw = new TaskWrapper();
            // With no cached task there is nothing to compare against, so isNeedToUpdate stays
            // false and the method returns null.
            if (tw != null)
            {
                newTw = tw.CloneTaskWrapper();
                // The due date is taken as the day before the appointment's End; an appointment
                // ending 2024-05-11 00:00 maps to due 2024-05-10, stored as 12:00 UTC.
                if ((tw.dueDateTime == null) ||
                (!tw.dueDateTime.Value.Date.Equals(appointmentItem.End.AddDays(-1).Date)))
                {
                    newTw.dueDateTime = appointmentItem.End.AddDays(-1).GetUtcDateWithOutTime();
                    isNeedToUpdate = true;
                }

                // Only calendar days are compared, so time-of-day edits to Start do not trigger an
                // upload.
                if ((tw.startDateTime == null) || (!tw.startDateTime.Value.Date.Equals(appointmentItem.Start.Date)))
                {
                    newTw.startDateTime = appointmentItem.Start.GetUtcDateWithOutTime();
                    isNeedToUpdate = true;
                }
                if (!IsEqual(tw.title, appointmentItem.Subject))
                {
                    Log.Info(appointmentItem.Subject);
                    Log.Info(tw.title);
                    newTw.title = appointmentItem.Subject;
                    isNeedToUpdate = true;
                }

                // Category names are parsed to indexes before comparing; for example "Category3,
                // Red" yields [2], and names without a numeric suffix are dropped.
                if (!IsEqual(appointmentItem.Categories, tw.appliedCategories))
                {
                    Log.Info(appointmentItem.Categories);
                    Log.Info(tw.appliedCategories);
                    if (!string.IsNullOrEmpty(appointmentItem.Categories))
                        newTw.appliedCategories = appointmentItem.Categories.Split(',').Select(s => s.Trim()).Where(s => s.StartsWith("Category") && int.TryParse(s.Substring(8), out _)).Select(s => Convert.ToInt32(s.Substring(8)) - 1).ToList();
                    else
                        newTw.appliedCategories = null;
                    isNeedToUpdate = true;
                }
            }

            Log.Info("isNeedToUpdate:" + isNeedToUpdate.ToString());
            // Callers get null instead of an unchanged copy, so a null result means "skip upload".
            if (!isNeedToUpdate)
                return null;
            return newTw;
        }

        /// <summary>
        /// Task counterpart of the appointment overload; it also maps PercentComplete and treats
        /// 4501-01-01 start or due dates as no date.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaskWrapper GetConsentTaskWrapper4Upload(this TaskItem taskItem, TaskWrapper tw)
        {
            Log.Info(taskItem.Subject);
            bool isNeedToUpdate = false;
            TaskWrapper newTw = new TaskWrapper();
            if (tw != null)
            {
                newTw = tw.CloneTaskWrapper();
                // Comparing Outlook's 4501-01-01 with a null cached date counts as equal, so an
                // unset Outlook date does not force an upload.
                if (!IsOutlookAndUtcEqual(taskItem.StartDate, tw.startDateTime))
                {
                    Log.Info(taskItem.StartDate);
                    Log.Info(tw.startDateTime);
                    // An Outlook date that was cleared becomes a null Planner date; any other date
                    // is stored as noon UTC of that day.
                    if (taskItem.StartDate.Equals(new DateTime(4501, 1, 1)))
                        newTw.startDateTime = null;
                    else
                        newTw.startDateTime = taskItem.StartDate.GetUtcDateWithOutTime();
                    isNeedToUpdate = true;
                }

                if (!IsOutlookAndUtcEqual(taskItem.DueDate, tw.dueDateTime))
                {
                    Log.Info(taskItem.DueDate);
                    Log.Info(tw.dueDateTime);
                    if (taskItem.DueDate.Equals(new DateTime(4501, 1, 1)))
                        newTw.dueDateTime = null;
                    else
                        newTw.dueDateTime = taskItem.DueDate.GetUtcDateWithOutTime();
                    isNeedToUpdate = true;
                }
                if (!IsEqual(tw.title, taskItem.Subject))
                {
                    Log.Info(taskItem.Subject);
                    Log.Info(tw.title);
                    newTw.title = taskItem.Subject;
                    isNeedToUpdate = true;
                }
                // The Outlook percentage (0 to 100) is compared against the cached three-step
                // code, so 50 against a cached 2 counts as unchanged.
                if (!IsEqual(taskItem.PercentComplete, tw.percentComplete))
                {
                    Log.Info(taskItem.PercentComplete);
                    Log.Info(tw.percentComplete);
                    // Maps to codes 1 (not started), 2 (in progress) and 3 (complete); && binds
                    // tighter than ||, so 40 percent gives 2 and 100 percent gives 3.
                    if (taskItem.PercentComplete == 0 ||
                            taskItem.Status == OlTaskStatus.olTaskNotStarted)
                        newTw.percentComplete = 1;
                    else if (taskItem.PercentComplete > 0 &&
                            taskItem.PercentComplete < 100 ||
                            taskItem.Status == OlTaskStatus.olTaskInProgress)
                        newTw.percentComplete = 2;
                    else if (taskItem.PercentComplete == 100 ||
                            taskItem.Status == OlTaskStatus.olTaskComplete)
                        newTw.percentComplete = 3;
                    isNeedToUpdate = true;
                }
                if (!IsEqual(taskItem.Categories, tw.appliedCategories))
                {
                    Log.Info(taskItem.Categories);
                    Log.Info(tw.appliedCategories);
                    if (!string.IsNullOrEmpty(taskItem.Categories))
                        newTw.appliedCategories = taskItem.Categories.Split(',').Select(s => s.Trim()).Where(s => s.StartsWith("Category") && int.TryParse(s.Substring(8), out _)).Select(s => Convert.ToInt32(s.Substring(8)) - 1).ToList();
                    else
                        newTw.appliedCategories = null;
                    isNeedToUpdate = true;
                }
            }
            if (isNeedToUpdate)
                return newTw;
            Log.Info(false);
            return null;
        }

        /// <summary>
        /// Member-by-member copy; appliedCategories is a reference, so the clone shares the same
        /// list until a field is reassigned, as the upload builders do.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TaskWrapper CloneTaskWrapper(this TaskWrapper CurrentTw)
        {

            return new TaskWrapper
            {
                appliedCategories = CurrentTw.appliedCategories,
                assignedBy = CurrentTw.assignedBy,
                assignedDateTime = CurrentTw.assignedDateTime,
                assignedTo = CurrentTw.assignedTo,
                assigneePriority = CurrentTw.assigneePriority,
                bucketId = CurrentTw.bucketId,
                completedDateTime = CurrentTw.completedDateTime,
                conversationThreadId = CurrentTw.conversationThreadId,
                createdBy = CurrentTw.createdBy,
                createdDateTime = CurrentTw.createdDateTime,
                CreatedInService = CurrentTw.CreatedInService,
                CurrentUserRights = CurrentTw.CurrentUserRights,
                dueDateTime = CurrentTw.dueDateTime,
                Etag = CurrentTw.Etag,
                hasDescription = CurrentTw.hasDescription,
                id = CurrentTw.id,
                LastReadTime = CurrentTw.LastReadTime,
                ModifiedByUserId = CurrentTw.ModifiedByUserId,
                OnTimeline = CurrentTw.OnTimeline,
                orderHint = CurrentTw.orderHint,
                Ordinal = CurrentTw.Ordinal,
                percentComplete = CurrentTw.percentComplete,
                planId = CurrentTw.planId,
                previewType = CurrentTw.previewType,
                startDateTime = CurrentTw.startDateTime,
                SubOrdinal = CurrentTw.SubOrdinal,
                TemporaryId = CurrentTw.TemporaryId,
                title = CurrentTw.title,
                Version = CurrentTw.Version
            };
        }

        /// <summary>
        /// Checks bucket, progress, start and due day, title, assignments and categories; every
        /// check runs, and any single difference makes the result true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsDiffFromNew(this TaskWrapper oldtw, TaskWrapper newtw)
        {
            bool isDiff = false;
            if (!IsEqual(oldtw.bucketId, newtw.bucketId))
                isDiff = true;
            if (!IsEqual(oldtw.percentComplete, newtw.percentComplete))
                isDiff = true;
            if (!IsUtcEqual(oldtw.startDateTime, newtw.startDateTime))
                isDiff = true;
            if (!IsUtcEqual(oldtw.dueDateTime, newtw.dueDateTime))
                isDiff = true;
            if (!IsEqual(oldtw.title, newtw.title))
                isDiff = true;
            if (!IsEqual(oldtw.assignedTo, newtw.assignedTo))
                isDiff = true;
            if (!IsEqual(oldtw.appliedCategories, newtw.appliedCategories))
                isDiff = true;
            Log.Info(isDiff);
            return isDiff;
        }
        /// <summary>
        /// Keeps the calendar day and sets 12:00 UTC, for example 2024-03-05 23:30 local becomes
        /// 2024-03-05 12:00 UTC; a later shift of up to eleven hours still lands on the same day.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static DateTime GetUtcDateWithOutTime(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, 12, 0, 0, DateTimeKind.Utc);
        }
        /// <summary>
        /// True for any date except 4501-01-01, the value the upload builders treat as no date.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsValidOutlookDate(this DateTime date)
        {
            return date != new DateTime(4501, 1, 1);
        }
        /// <summary>
        /// Null and empty count as equal; otherwise the comparison is case-sensitive, so "Plan" and
        /// "plan" differ.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEqual(this string item1, string item2)
        {
            bool ret = false;
            if (string.IsNullOrEmpty(item1) && string.IsNullOrEmpty(item2))
            {
                ret = true;
            }
            else if ((!string.IsNullOrEmpty(item1) && (item1.Equals(item2))))
            {
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Set comparison: order and duplicates are ignored, so [1,1,2] equals [2,1], and null
        /// counts as an empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEqual(List<int> item1, List<int> item2)
        {
            if (item1 == null || item2 == null)
                return (item1 == null || item1.Count == 0) && (item2 == null || item2.Count == 0);
            bool result = true;
            // Except checks both directions, because one direction alone would accept a list that
            // is a strict subset of the other.
            if (item1.Except(item2).Any())
            {
                result = false;
            }
            if (item2.Except(item1).Any())
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Compares an Outlook category string with index lists by parsing "CategoryN" names to N-1
        /// and comparing as sets; for example "Category1,Category4" equals [3,0].
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsEqual(string item1, List<int> item2)
        {
            bool result = true;
            try
            {
                if (!string.IsNullOrEmpty(item1) && item2 != null)
                {
                    // Entries like "Red" or "CategoryX" are filtered out before conversion, so
                    // only numeric suffixes reach Convert.ToInt32.
                    List<int> cat = item1.Split(',').Select(s => s.Trim()).Where(s => s.StartsWith("Category") && int.TryParse(s.Substring(8), out _)).Select(s => Convert.ToInt32(s.Substring(8)) - 1).ToList();
                    if (cat.Except(item2).Any())
                    {
                        result = false;
                    }
                    if (item2.Except(cat).Any())
                    {
                        result = false;
                    }
                }
                else if (string.IsNullOrEmpty(item1) && item2 != null && item2.Count > 0)
                {
                    result = false;
                }
                else if (!string.IsNullOrEmpty(item1) && item2 == null)
                {
                    result = false;
                }
                else if (!string.IsNullOrEmpty(item1) && item2.Count == 0)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                // An exception is logged and the result computed so far is returned rather than
                // thrown.
                Log.Error(ex);
            }
            return result;
        }

        /// <summary>
        /// Two null dates are equal; two values are equal when their calendar days match; a single
        /// null is never equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsUtcEqual(DateTime? old, DateTime? @new)
        {
            bool ret = false;
            if (!@old.HasValue && !@new.HasValue)
            {
                ret = true;
            }
            else if (@old.HasValue && @new.HasValue)
            {
                if (@new.Value.Date.Equals(@old.Value.Date))
                {
                    ret = true;
                }
            }
            return ret;
        }
        /// <summary>
        /// The cached value is cut to its day while the Outlook value is compared as is, so a match
        /// needs the Outlook date at midnight of that same day.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsOutlookAndUtcEqual(DateTime? newOutlookTime, DateTime? oldUtcTime)

        {
            bool ret = false;
            if (!newOutlookTime.HasValue && !oldUtcTime.HasValue)
            {
                ret = true;
            }
            else if (newOutlookTime.Equals(new DateTime(4501, 1, 1)) && !oldUtcTime.HasValue)
            {
                ret = true;
            }
            else if (newOutlookTime.HasValue && oldUtcTime.HasValue)
            {
                // 2024-05-10 12:00 UTC cached against Outlook 2024-05-10 00:00 gives a match,
                // because the cached .Date is midnight.
                if (oldUtcTime.Value.Date.Equals(newOutlookTime.Value))
                {
                    ret = true;
                }
            }
            return ret;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsEqual(int? old, int? @new)
        {
            bool ret = false;
            if (!old.HasValue && !@new.HasValue)
            {
                ret = true;
            }
            else if (old.HasValue && @new.HasValue)
            {
                if (old.Value == 0 && @new.Value == 1)
                {
                    ret = true;
                }
                else if (old.Value > 0 && old.Value < 100 && @new.Value == 2)
                {
                    ret = true;
                }
                else if (old.Value == 100 && @new.Value == 3)
                {
                    ret = true;
                }
                else if (old.Value.Equals(@new.Value))
                {
                    ret = true;
                }
            }
            else if (!old.HasValue && @new.Value == 1)
            {
                // A missing percentage paired with code 1 means not started on both sides, as does
                // 0 paired with a missing code.
                ret = true;
            }
            else if (!@new.HasValue && old.Value == 0)
            {
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Null and empty dictionaries count as equal; otherwise both need the same count and every
        /// key present with the same flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsEqual(Dictionary<string, bool> old, Dictionary<string, bool> @new)
        {
            bool ret = false;
            if (@old == null && @new == null)
            {
                ret = true;
            }
            else if (@old == null && @new.Count == 0)
            {
                ret = true;
            }
            else if (@new == null && @old.Count == 0)
            {
                ret = true;
            }
            else if (@old != null && @new != null)
            {
                if (@old.Count == 0 && @new.Count == 0)
                {
                    ret = true;
                }
                else if (@old.Count == @new.Count)
                {
                    ret = @old.Keys.All(item => @new.ContainsKey(item) && @new[item] == @old[item]);
                }
            }
            return ret;
        }
        /// <summary>
        /// Drops Planner-owned entries from the existing string and appends the new ones; for
        /// example "Red, Category2, Completed" with "Category5" gives "Red,Category5".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string MergeCategories(string oldCategory, string newCategoryFromPlanner)
        {
            if (string.IsNullOrEmpty(oldCategory))
            {
                return newCategoryFromPlanner;
            }
            else
            {
                // Kept entries are not trimmed, so a leading space such as " Blue" survives into
                // the joined result.
                var tempCate = oldCategory.Split(',').ToList();
                tempCate.RemoveAll(x => x.Trim(' ').StartsWith("Category") || x.Trim(' ') == "Completed");
                tempCate.RemoveAll(x => x.Trim(' ') == "PlannerAddIn.PCS_Standard_Planner");
                if (tempCate.Count > 0)
                {
                    if (string.IsNullOrEmpty(newCategoryFromPlanner))
                        return string.Join(",", tempCate.ToArray());
                    // With nothing kept, the Planner value is returned as is, even when it is null
                    // or empty.
                    return string.Join(",", tempCate.ToArray()) + "," + newCategoryFromPlanner;
                }
                else
                    return newCategoryFromPlanner;
            }
        }
        /// <summary>
        /// Converts stored checklist entries to TaskChecklist in dictionary enumeration order and
        /// compares them positionally with the new list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsChecklistChanged(this Dictionary<string, Checklist> cklist, List<TaskChecklist> newCklist)
        {
            bool isDiff = false;
            List<TaskChecklist> taskCklist = new List<TaskChecklist>();
            foreach (KeyValuePair<string, Checklist> ckl in cklist)
            {
                taskCklist.Add(new TaskChecklist
                {
                    Id = ckl.Value.Id,
                    Name = ckl.Value.Title,
                    Status = ckl.Value.Completed,
                    OrderHint = ckl.Value.OrderHint
                });
            }
            if (!CompareList(taskCklist, newCklist))
                isDiff = true;
            Log.Info(isDiff);
            return isDiff;
        }
        /// <summary>
        /// Two lists match when both are null, or they have the same length and each position's
        /// public properties have the same trimmed ToString text.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CompareList<T>(this List<T> list1, List<T> list2)
        {
            if ((list1 == null && list2 != null) || (list2 == null && list1 != null))
                return false;
            if (list1 == null && list2 == null)
                return true;
            if (list1.Count != list2.Count)
                return false;
            bool IsEqual = true;
            foreach (T item in list1)
            {
                T a = item;
                // The partner element is found through IndexOf, so the comparison relies on
                // position, not on Id.
                T b = list2.ElementAt(list1.IndexOf(item));

                Type type = typeof(T);
                if ((a == null && b != null) || (b == null && a != null))
                {
                    IsEqual = false;
                    break;
                }
                // CurrentUserRights is excluded from comparison, and a mismatch breaks only this
                // inner loop while IsEqual stays false.
                foreach (var prop in type.GetProperties())
                {
                    if (prop.Name != "CurrentUserRights")
                    {
                        string x = string.Empty;
                        string y = string.Empty;
                        // A null property value is turned into empty text, so null and "" (or "
                        // ") compare equal.
                        if (type.GetProperty(prop.Name).GetValue(a, null) != null)
                        {
                            x = type.GetProperty(prop.Name).GetValue(a, null).ToString();
                        }
                        if (type.GetProperty(prop.Name).GetValue(b, null) != null)
                        {
                            y = type.GetProperty(prop.Name).GetValue(b, null).ToString();
                        }
                        if (x.Trim() != y.Trim())
                        {
                            IsEqual = false;
                            break;
                        }
                    }
                }
            }
            return IsEqual;
        }
    }
}
