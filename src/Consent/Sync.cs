using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Office.Interop.Outlook;

using log4net;

using Newtonsoft.Json;

using PlannerAddIn.BE;

using Application = Microsoft.Office.Interop.Outlook.Application;

namespace PlannerAddIn.Consent
{
    /// <summary>
    /// Mirrors server tasks into the Outlook task and calendar folders of the mapped account. Its
    /// own items are marked by message class, and the server id is kept in a user field.
    /// </summary>
    internal static class Sync
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly object SyncLock = new object();

        private static Dictionary<string, Plan> _planIdNameMapping;

        /// <summary>
        /// Maps a plan id to its bucket list. Entries are replaced but never removed, so a plan
        /// that drops out keeps its old buckets.
        /// </summary>
        private static Dictionary<string, List<BucketWrapper>> _bucketIdNameMapping = new Dictionary<string, List<BucketWrapper>>();

        /// <summary>
        /// Filled only by UpdateBucketIdMapping and keyed by bucket id across all plans.
        /// </summary>
        private static readonly Dictionary<string, BucketWrapper> BucketIdNameMapping = new Dictionary<string, BucketWrapper>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void LoadPlanIdMapping()
        {
            Log.Info(string.Empty);
            // Plans with a null id are left out first. ToDictionary throws if two plans share a
            // PlanId.
            _planIdNameMapping =
                TaskApi.GetAllPlans(true)
                    .Where(x => x.PlanId != null)
                    .ToDictionary(x => x.PlanId, x => x);

            foreach (string planId in _planIdNameMapping?.Keys)
            {
                BucketsWrapper nameList = TaskApi.GetBuckets(planId);
                // A plan whose bucket fetch returns nothing keeps whatever list an earlier sync
                // stored.
                if (nameList == null || nameList.Buckets == null)
                {
                    continue;
                }

                if (_bucketIdNameMapping.ContainsKey(planId))
                {
                    _bucketIdNameMapping[planId] = nameList.Buckets;
                }
                else
                {
                    _bucketIdNameMapping.Add(planId, nameList.Buckets);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static BucketWrapper UpdateBucketIdMapping(string planId, string bucketId)
        {
            Log.Info(bucketId);
            BucketWrapper matchedBucket = null;
            // Refreshes every bucket of the plan in BucketIdNameMapping, not only the one asked
            // for. Returns null when no bucket matches.
            foreach (BucketWrapper bucket in TaskApi.GetBuckets(planId).Buckets)
            {
                // Ids are compared ignoring case here, unlike the ordinal Equals used in the name
                // checks.
                if (bucketId.Equals(bucket.id, StringComparison.OrdinalIgnoreCase))
                {
                    matchedBucket = bucket;
                }

                if (BucketIdNameMapping.ContainsKey(bucket.id))
                {
                    BucketIdNameMapping[bucket.id] = bucket;
                }
                else
                {
                    BucketIdNameMapping.Add(bucket.id, bucket);
                }
            }

            return matchedBucket;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SyncPlanner(object addIn)
        {
            Log.Info(string.Empty);
            // A call that finds a sync already running waits until it finishes, then returns
            // without running another pass.
            if (!Monitor.TryEnter(SyncLock))
            {
                Monitor.Enter(SyncLock);
                try
                {
                }
                finally
                {
                    Monitor.Exit(SyncLock);
                }

                return;
            }

            try
            {
                var thisAddIn = (ThisAddIn)addIn;
                // Plan and bucket names are loaded before any item is written, because
                // SetTaskItemUsingWrapper and the change checks read them.
                LoadPlanIdMapping();
                var olAccount = thisAddIn.MappedOutlookAccount;
                if (olAccount == null)
                {
                    return;
                }

                try
                {
                    // Mapping folder in account's datafile
                    MAPIFolder taskFolder = olAccount.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderTasks);
                    Items taskItems = taskFolder.Items;
                    Dictionary<string, TaskItem> taskItemMap = null;
                    var syncedTasks = new List<string>();

                    MAPIFolder calendarFolder = olAccount.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
                    Items appointmentItems = calendarFolder.Items;
                    Dictionary<string, AppointmentItem> appointmentItemMap = null;
                    var syncedAppointments = new List<string>();

                    try
                    {
                        // Get all Planner items from server
                        TasksWrapper taskList = TaskApi.GetTasks(string.Empty);
                        // Cleanup runs only when the server returns a list. A null list leaves
                        // Outlook untouched, while an empty list deletes every mapped item.
                        if (taskList?.Items != null)
                        {
                            // Get all TaskItems from Outlook Task folder
                            taskItemMap = GetPlannerTaskItems(taskItems);
                            appointmentItemMap = GetPlannerAppointmentItems(appointmentItems);
                            bool syncToAppointmentSetting = ProductSetting.SyncToAppointment;
                            foreach (TaskWrapper tw in taskList.Items)
                            {
                                bool updated = false;
                                if (taskItemMap.TryGetValue(tw.id, out TaskItem ti))
                                {
                                    // An item is rewritten only when its stored version differs
                                    // from the server's, or when its plan or bucket name no longer
                                    // matches the loaded names.
                                    if (!ti.GetString(ProductSetting.UserDefinedField_Checksum).Equals(tw.Version.ToString()) ||
                                        IsPlanNameChanged(ti.GetString(ProductSetting.UserDefinedField_Plan), tw) ||
                                        IsBucketNameChanged(ti.GetString(ProductSetting.UserDefinedField_Bucket), tw))
                                    {
                                        SetTaskItemUsingWrapper(ti, tw);
                                        ti.Save();
                                        updated = true;
                                    }
                                }
                                else
                                {
                                    // Add on client side
                                    ti = taskItems.Add(OlItemType.olTaskItem) as TaskItem;
                                    if (ti != null)
                                    {
                                        // The class is set before saving so that
                                        // GetPlannerTaskItems finds the item on later syncs.
                                        // Without it, the task would be added again on each pass.
                                        ti.MessageClass = "IPM.TaskItem.Planner";
                                        SetTaskItemUsingWrapper(ti, tw);
                                        ti.Save();
                                        taskItemMap.Add(tw.id, ti);
                                    }

                                    updated = true;
                                }

                                // The id is recorded before the appointment step, so a task kept
                                // here is never deleted below, even when its appointment is
                                // skipped.
                                syncedTasks.Add(tw.id);
                                syncedAppointments.Add(tw.id);

                                if (updated)
                                {
                                    if (ti != null)
                                    {
                                        thisAddIn.UpdateTaskLastModifiedTime(tw.id, ti.LastModificationTime);
                                    }
                                }

                                // Appointments are created or refreshed only for tasks changed in
                                // this pass. Unchanged tasks leave their appointment as it is.
                                if (syncToAppointmentSetting)
                                {
                                    if (updated)
                                    {
                                        // The id is already in syncedAppointments, so an existing
                                        // appointment for a task that lost both dates stays in the
                                        // calendar.
                                        if (!tw.startDateTime.HasValue &&
                                            !tw.dueDateTime.HasValue)
                                        {
                                            // Planner Task with no duration information is skipped
                                            continue;
                                        }

                                        if (appointmentItemMap.TryGetValue(tw.id, out AppointmentItem appointment))
                                        {
                                            //Update existed appointment
                                            SetAppointmentItemUsingWrapper(appointment, tw);
                                            appointment.Save();
                                            thisAddIn.UpdateAppointmentLastModifiedTime(tw.id, appointment.LastModificationTime);
                                        }
                                        else
                                        {
                                            // Add new appointment
                                            appointment = appointmentItems.Add(OlItemType.olAppointmentItem) as AppointmentItem;
                                            if (appointment != null)
                                            {
                                                appointment.MessageClass = "IPM.Appointment.Planner";
                                                SetAppointmentItemUsingWrapper(appointment, tw);
                                                appointment.Save();
                                                appointmentItemMap.Add(tw.id, appointment);

                                                thisAddIn.UpdateAppointmentLastModifiedTime(tw.id, appointment.LastModificationTime);
                                            }
                                        }
                                    }
                                }
                            }

                            // Delete TaskItems if there is no planner information
                            foreach (var item in taskItemMap.Where(x => !syncedTasks.Contains(x.Key)))
                            {
                                // Deleted items stay in taskItemMap and are still released in the
                                // finally block.
                                item.Value.Delete();
                            }

                            // Delete AppointmentItems if there is no planner information
                            foreach (var item in appointmentItemMap.Where(x => !syncedAppointments.Contains(x.Key)))
                            {
                                // Appointments not in the server list are removed even when
                                // SyncToAppointment is off.
                                item.Value.Delete();
                            }
                        }
                        else
                        {
                            Log.Info("Found nothing from Planner.");
                        }
                    }
                    finally
                    {
                        // Every COM reference taken in this pass is released here, whether the
                        // pass succeeded or threw.
                        if (taskItemMap != null)
                        {
                            foreach (var wi in taskItemMap.Where(wi => wi.Value != null))
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(wi.Value);
                            }
                        }

                        if (taskItems != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(taskItems);
                        }

                        if (taskFolder != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(taskFolder);
                        }

                        if (appointmentItemMap != null)
                        {
                            foreach (var wi in appointmentItemMap.Where(wi => wi.Value != null))
                            {
                                System.Runtime.InteropServices.Marshal.ReleaseComObject(wi.Value);
                            }
                        }

                        if (appointmentItems != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(appointmentItems);
                        }

                        if (calendarFolder != null)
                        {
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(calendarFolder);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Log.Error("Error in syncing.", ex);
                    // Sync errors are shown to the user as well as logged. The lock is still
                    // released by the outer finally.
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e);
                MessageBox.Show(e.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Monitor.Exit(SyncLock);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Dictionary<string, AppointmentItem> GetPlannerAppointmentItems(_Items items)
        {
            Log.Info(string.Empty);
            var ret = new Dictionary<string, AppointmentItem>();
            // Outlook collections are 1-based, so the loop runs from 1 to Count inclusive.
            for (var id = 1; id <= items.Count; ++id)
            {
                if (items[id] is AppointmentItem ti)
                {
                    // Items of other classes are released at once. Only planner appointments stay
                    // referenced, and the caller must release them.
                    if (ti.MessageClass != "IPM.Appointment.Planner")
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(ti);
                        continue;
                    }

                    string tId = ti.GetString(ProductSetting.UserDefinedField_Id);
                    // Items without an id are skipped. For a duplicate id the first item wins, and
                    // later ones are neither updated nor deleted by the sync.
                    if (!string.IsNullOrEmpty(tId) && !ret.ContainsKey(tId))
                    {
                        ret.Add(tId, ti);
                    }
                }
            }

            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Dictionary<string, TaskItem> GetPlannerTaskItems(_Items items)
        {
            Log.Info(string.Empty);
            var ret = new Dictionary<string, TaskItem>();
            for (var id = 1; id <= items.Count; ++id)
            {
                // Same rules as GetPlannerAppointmentItems: 1-based index, other classes released
                // at once, first item per id wins.
                if (items[id] is TaskItem ti)
                {
                    if (ti.MessageClass != "IPM.TaskItem.Planner")
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(ti);
                        continue;
                    }

                    string tId = ti.GetString(ProductSetting.UserDefinedField_Id);
                    if (!string.IsNullOrEmpty(tId) && !ret.ContainsKey(tId))
                    {
                        ret.Add(tId, ti);
                    }
                }
            }

            return ret;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetAppointmentItemUsingWrapper(AppointmentItem appointment, TaskWrapper tw)
        {
            Log.Info(string.Empty);
            appointment.SetString(ProductSetting.UserDefinedField_Id, tw.id);
            appointment.SetString(ProductSetting.UserDefinedField_TaskWrapper, JsonConvert.SerializeObject(tw));

            if (tw.startDateTime.HasValue && tw.dueDateTime.HasValue)
            {
                // End is the day after the last day. For example, start D1 and due D3 give an
                // all-day event covering D1 to D3, with End at 00:00 on D3+1. A single date gives
                // a one-day event on that date.
                appointment.Start = tw.startDateTime.Value.Date;
                appointment.End = tw.dueDateTime.Value.Date.AddDays(1);
            }
            else if (tw.startDateTime.HasValue)
            {
                appointment.Start = tw.startDateTime.Value.Date;
                appointment.End = tw.startDateTime.Value.Date.AddDays(1);
            }
            else if (tw.dueDateTime.HasValue)
            {
                appointment.Start = tw.dueDateTime.Value.Date;
                appointment.End = tw.dueDateTime.Value.Date.AddDays(1);
            }

            appointment.Subject = tw.title;
            if (tw.appliedCategories?.Count > 0)
            {
                // Category indexes shift by one, so [0, 2] becomes "Category1,Category3".
                appointment.SetCategories(string.Join(",", tw.appliedCategories.Select(x => "Category" + (x + 1))));
            }
            else
            {
                appointment.SetCategories(string.Empty);
            }

            // Do Not Remind for completed tasks
            if (tw.percentComplete.HasValue && tw.percentComplete.Value == 3)
            {
                appointment.ReminderSet = false;
                // "Completed" is added after any task categories, or becomes the only category
                // when there are none.
                if (tw.appliedCategories?.Count > 0)
                {
                    appointment.Categories += ",Completed";
                }
                else
                {
                    appointment.Categories = "Completed";
                }
            }
            else
            {
                // Reset properties to defaults
                appointment.ReminderSet = true;
                // 720 minutes is 12 hours, so an all-day event starting at 00:00 reminds at noon
                // the day before.
                appointment.ReminderMinutesBeforeStart = 720; // 12 * 60
            }

            appointment.AllDayEvent = true;
            appointment.BusyStatus = OlBusyStatus.olFree;
            appointment.Subject = tw.title;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetTaskItemUsingWrapper(this TaskItem ti, TaskWrapper tw)
        {
            Log.Info(string.Empty);
            bool setDueDateTime = true;
            // Version is stored as the checksum that SyncPlanner compares to decide whether to
            // rewrite the item.
            ti.SetString(ProductSetting.UserDefinedField_Checksum, tw.Version.ToString());
            ti.SetString(ProductSetting.UserDefinedField_Id, tw.id);
            ti.SetString(ProductSetting.UserDefinedField_TaskWrapper, JsonConvert.SerializeObject(tw));

            if (!string.IsNullOrEmpty(tw.planId))
            {
                // The plan and bucket fields are left unchanged when the id is not in the loaded
                // mappings.
                if (_planIdNameMapping != null && _planIdNameMapping.ContainsKey(tw.planId))
                {
                    ti.SetString(ProductSetting.UserDefinedField_Plan,
                        _planIdNameMapping[tw.planId].DisplayName);
                }
            }

            if (!string.IsNullOrEmpty(tw.bucketId))
            {
                if (_bucketIdNameMapping != null && _bucketIdNameMapping.ContainsKey(tw.planId))
                {
                    List<BucketWrapper> bucketList = _bucketIdNameMapping[tw.planId];
                    if (bucketList != null)
                    {
                        BucketWrapper name = bucketList.Where(a => a.id.Equals(tw.bucketId)).FirstOrDefault();

                        if (name != null)
                        {
                            ti.SetString(ProductSetting.UserDefinedField_Bucket, name.name);
                        }
                    }
                }
            }

            // This comparison runs before DueDate is overwritten below. An unchanged due date
            // leaves the existing reminder alone.
            if (tw.dueDateTime?.Date == ti.DueDate)
            {
                setDueDateTime = false;
            }

            // 1 Jan 4501 is the date Outlook treats as "none", so a missing start clears the
            // field. The due date falls back to the start date.
            ti.StartDate = (tw.startDateTime?.Date) ?? new DateTime(4501, 1, 1);
            ti.DueDate = tw.dueDateTime?.Date ?? tw.startDateTime?.Date ?? new DateTime(4501, 1, 1);

            //set ReminderTime and ReminderSet
            if ((ProductSetting.SyncToTaskReminder) && setDueDateTime &&
                DateTime.TryParseExact(ProductSetting.ReminderTime.Replace("midnight", "am").Replace("noon", "pm"), "h:mm tt", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out DateTime result))
            {
                // ReminderTime is parsed as "h:mm tt" after replacing "midnight" with "am" and
                // "noon" with "pm", so "12:00 midnight" reads as 00:00. An unparsable time, or a
                // mode other than start or end, sets no reminder.
                if (ProductSetting.RemindWithStartOrDueDate.Equals("start",
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (tw.startDateTime != null)
                    {
                        // For example, RemindNDaysBefore 2 with "9:30 am" sets the reminder to
                        // 09:30, two days before the start day.
                        ti.ReminderTime = tw.startDateTime.Value.Date.AddDays(
                            -ProductSetting.RemindNDaysBefore).Add(result.TimeOfDay);
                        ti.ReminderSet = true;
                    }
                }
                else if (ProductSetting.RemindWithStartOrDueDate.Equals("end",
                    StringComparison.OrdinalIgnoreCase))
                {
                    if (tw.dueDateTime != null)
                    {
                        ti.ReminderTime = tw.dueDateTime.Value.Date.AddDays(
                            -ProductSetting.RemindNDaysBefore).Add(result.TimeOfDay);
                        ti.ReminderSet = true;
                    }
                }
            }

            // The completion time is converted to local time before taking its date, so
            // DateCompleted is the local calendar day rather than the UTC one.
            ti.DateCompleted = tw.completedDateTime?.ToLocalTime().Date ?? new DateTime(4501, 1, 1);
            ti.Subject = tw.title;
            if (tw.percentComplete.HasValue)
            {
                // Server states 1, 2 and 3 map to 0, 50 and 100 percent. Any other value leaves
                // PercentComplete as it was.
                switch (tw.percentComplete.Value)
                {
                    case 1:
                        ti.PercentComplete = 0;
                        break;
                    case 2:
                        ti.PercentComplete = 50;
                        break;
                    case 3:
                        ti.PercentComplete = 100;
                        break;
                }
            }

            if (tw.appliedCategories?.Count > 0)
            {
                ti.SetCategories(string.Join(",",
                    tw.appliedCategories.Select(x => "Category" + (x + 1))));
            }
            else
            {
                ti.SetCategories(string.Empty);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsPlanNameChanged(string planName, TaskWrapper tw)
        {
            bool isUpdated = false;
            if (!string.IsNullOrEmpty(tw.planId))
            {
                // An unknown plan id never counts as a change.
                if (_planIdNameMapping != null && _planIdNameMapping.ContainsKey(tw.planId) &&
                    !planName.Equals(_planIdNameMapping[tw.planId].DisplayName))
                {
                    isUpdated = true;
                }
            }

            return isUpdated;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsBucketNameChanged(string bucketName, TaskWrapper tw)
        {
            bool isUpdated = false;
            // A bucket not found in the plan's list never counts as a change.
            if (_bucketIdNameMapping != null && _bucketIdNameMapping.ContainsKey(tw.planId))
            {
                List<BucketWrapper> bucketList = _bucketIdNameMapping[tw.planId];
                if (bucketList != null)
                {
                    BucketWrapper name = bucketList.Where(a => a.id.Equals(tw.bucketId)).FirstOrDefault();

                    if (name != null && !bucketName.Equals(name.name))
                    {
                        isUpdated = true;
                    }
                }
            }

            return isUpdated;
        }
    }
}
