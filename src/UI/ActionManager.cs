using log4net;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace PlannerAddIn.UI
{
    /// <summary>
    /// Runs the bulk actions of <see cref="ActionPerformer"/> task by task through TaskApi.
    /// </summary>
    internal static class ActionManager
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static bool ActionThreadCancelled { get; set; }

        public static List<Dictionary<string, object>> DeleteTasks(List<TaskWrapper> tasks, ActionUpdateDelegate callback)
        {
            return Perform(tasks, callback, "Deleted", task => TaskApi.DeleteTask(task));
        }

        public static List<Dictionary<string, object>> UpdateBucket(List<TaskWrapper> tasks, string bucketId, ActionUpdateDelegate callback)
        {
            return Perform(tasks, callback, "Moved", task => Update(task, updated => updated.bucketId = bucketId));
        }

        public static List<Dictionary<string, object>> UpdateAssignee(List<TaskWrapper> tasks, List<UserDetails> assignees, ActionUpdateDelegate callback)
        {
            return Perform(tasks, callback, "Assigned to " + assignees[0].DisplayName, task => Update(task, updated => updated.assignedTo = assignees[0].ExternalId));
        }

        public static List<Dictionary<string, object>> UpdateProgress(List<TaskWrapper> tasks, int progress, ActionUpdateDelegate callback)
        {
            return Perform(tasks, callback, "Progress updated", task => Update(task, updated => updated.percentComplete = progress));
        }

        public static List<Dictionary<string, object>> UpdateStartDueDateTime(List<TaskWrapper> tasks, DateTime? startDate, DateTime? dueDate, ActionUpdateDelegate callback)
        {
            return Perform(tasks, callback, "Dates updated", task => Update(task, updated =>
            {
                if (startDate != null)
                    updated.startDateTime = startDate;
                if (dueDate != null)
                    updated.dueDateTime = dueDate;
            }));
        }

        public static List<Dictionary<string, object>> UpdateCategories(List<TaskWrapper> tasks, List<int> categories, ActionUpdateDelegate callback)
        {
            return Perform(tasks, callback, "Categories updated", task => Update(task, updated => updated.appliedCategories = categories));
        }

        public static List<Dictionary<string, object>> ImportTasks(List<Dictionary<string, string>> rows, ActionUpdateDelegate callback)
        {
            var results = new List<Dictionary<string, object>>();
            var buckets = new Dictionary<string, Tuple<string, BucketWrapper>>(StringComparer.OrdinalIgnoreCase);
            var members = new Dictionary<string, List<UserDetails>>();
            foreach (var row in rows)
            {
                if (ActionThreadCancelled)
                    break;
                var title = GetValue(row, "title");
                try
                {
                    var bucketName = GetValue(row, "bucket name");
                    if (!buckets.ContainsKey(bucketName))
                        buckets[bucketName] = FindBucket(bucketName);
                    if (buckets[bucketName] == null)
                        throw new Exception("Bucket '" + bucketName + "' not found in any plan.");
                    var planId = buckets[bucketName].Item1;
                    var bucket = buckets[bucketName].Item2;
                    if (!members.ContainsKey(planId))
                        members[planId] = TaskApi.GetProjectUsers(planId).ToList();
                    var assignee = GetValue(row, "assigned to");
                    var member = members[planId].FirstOrDefault(m => string.Equals(m.DisplayName, assignee, StringComparison.OrdinalIgnoreCase) || string.Equals(m.Email, assignee, StringComparison.OrdinalIgnoreCase));
                    if (member == null && !string.IsNullOrEmpty(assignee))
                        throw new Exception("Member '" + assignee + "' not found in the plan.");

                    var task = new TaskWrapper { planId = planId, bucketId = bucket.id, title = title, assignedTo = member?.ExternalId };
                    task.percentComplete = GetProgress(GetValue(row, "progress"));
                    task.startDateTime = GetDate(GetValue(row, "start date"));
                    task.dueDateTime = GetDate(GetValue(row, "due date"));
                    task.completedDateTime = GetDate(GetValue(row, "completed date"));
                    var addTaskResult = TaskApi.AddTask(task);
                    if (addTaskResult == null || addTaskResult.CurrentItem == null)
                        throw new Exception("The task was not added.");
                    var description = GetValue(row, "description");
                    if (addTaskResult != null && !string.IsNullOrEmpty(description))
                    {
                        var taskDetails = new TaskDetails { Id = addTaskResult.CurrentItem.id, Notes = description };
                        TaskApi.UpdateTaskDetails(addTaskResult.CurrentDetailsItem, taskDetails, addTaskResult.CurrentItem);
                    }
                    results.Add(GetResult(title, "Imported", string.Empty));
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    results.Add(GetResult(title, "Failed", ex.Message));
                }
                callback?.Invoke(new List<Dictionary<string, object>>(results));
            }
            return results;
        }

        private static List<Dictionary<string, object>> Perform(List<TaskWrapper> tasks, ActionUpdateDelegate callback, string doneMessage, Action<TaskWrapper> action)
        {
            var results = new List<Dictionary<string, object>>();
            foreach (var task in tasks)
            {
                if (ActionThreadCancelled)
                    break;
                try
                {
                    action(task);
                    results.Add(GetResult(task.title, doneMessage, string.Empty));
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    results.Add(GetResult(task.title, "Failed", ex.Message));
                }
                callback?.Invoke(new List<Dictionary<string, object>>(results));
            }
            return results;
        }

        private static void Update(TaskWrapper task, Action<TaskWrapper> change)
        {
            var updated = task.CloneTaskWrapper();
            change(updated);
            var result = TaskApi.UpdateTask(task, updated);
            if (result == null || result.CurrentItem == null)
                throw new Exception("The task was not updated.");
        }

        private static Tuple<string, BucketWrapper> FindBucket(string bucketName)
        {
            foreach (var plan in TaskApi.GetAllPlans())
            {
                var bucketsWrapper = TaskApi.GetBuckets(plan.PlanId);
                var bucket = bucketsWrapper?.Buckets?.FirstOrDefault(b => string.Equals(b.name, bucketName, StringComparison.OrdinalIgnoreCase));
                if (bucket != null)
                    return Tuple.Create(plan.PlanId, bucket);
            }
            return null;
        }

        private static int? GetProgress(string progress)
        {
            switch (progress.Replace(" ", string.Empty).Replace("-", string.Empty).ToLower())
            {
                case "inprogress":
                    return 2;
                case "completed":
                    return 3;
                default:
                    return 1;
            }
        }

        private static DateTime? GetDate(string value)
        {
            DateTime date;
            if (DateTime.TryParse(value, out date))
                return date.GetUtcDateWithOutTime();
            return null;
        }

        private static string GetValue(Dictionary<string, string> row, string key)
        {
            string value;
            return row.TryGetValue(key, out value) && value != null ? value.Trim() : string.Empty;
        }

        private static Dictionary<string, object> GetResult(string subject, string status, string exceptionMessage)
        {
            return new Dictionary<string, object>
            {
                ["SubjectForThread"] = subject,
                ["Status"] = status,
                ["ExceptionMessage"] = exceptionMessage
            };
        }
    }
}
