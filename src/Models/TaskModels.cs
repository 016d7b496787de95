/*
 * Json.NET models of planner tasks, task details, checklist entries and attachments, the results
 * returned after adding a task or an attachment, and the enums for status, priority, progress and
 * OneDrive content types. TaskWrapper mixes fields that map to service JSON with fields that are
 * only used for display. JsonIgnore on the alias properties keeps each value serialized under one
 * name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PlannerAddIn.Consent
{
    /// <summary>
    /// Model representing a planner task
    /// </summary>
    public class TaskWrapper
    {
        public string id { get; set; }
        public string title { get; set; }
        public string planId { get; set; }
        public string bucketId { get; set; }
        /// <summary>
        /// BucketId reads and writes bucketId, so setting either one changes both; JsonIgnore keeps
        /// the value out of the JSON a second time.
        /// </summary>
        [JsonIgnore]
        public string BucketId { get { return bucketId; } set { bucketId = value; } }
        public string assignedTo { get; set; }
        public string assignedBy { get; set; }
        public string createdBy { get; set; }
        public string assigneePriority { get; set; }
        /// <summary>
        /// 1 not started, 2 in progress, 3 completed
        /// </summary>
        public int? percentComplete { get; set; }
        public DateTime? startDateTime { get; set; }
        /// <summary>
        /// The nullable dates stay null when the JSON omits them or gives null.
        /// </summary>
        public DateTime? dueDateTime { get; set; }
        public DateTime? completedDateTime { get; set; }
        public DateTime? createdDateTime { get; set; }
        public DateTime? assignedDateTime { get; set; }
        /// <summary>
        /// 0 based label numbers
        /// </summary>
        public List<int> appliedCategories { get; set; }
        public string conversationThreadId { get; set; }
        public string Description { get; set; }
        public bool? hasDescription { get; set; }
        public string orderHint { get; set; }
        public string previewType { get; set; }
        public string status { get; set; }
        public int resolved { get; set; }
        public string Etag { get; set; }
        /// <summary>
        /// Typed as object, these take whatever JSON value arrives; Json.NET fills them with a
        /// primitive, a JObject or a JArray.
        /// </summary>
        public object CreatedInService { get; set; }
        public object CurrentUserRights { get; set; }
        public object OnTimeline { get; set; }
        public object Ordinal { get; set; }
        public object SubOrdinal { get; set; }
        public DateTime? LastReadTime { get; set; }
        public string ModifiedByUserId { get; set; }
        public string TemporaryId { get; set; }
        /// <summary>
        /// Required for OCC and Versioning
        /// </summary>
        public int Version { get; set; }

        public string tree { get; set; }
        public string HashtagInDescription { get; set; }
        public string ChildIds { get; set; }
        public string BucketTitle { get; set; }
        public bool IsMail { get; set; }
        public bool IsChildTask { get; set; }
        public bool isLinkedTask { get; set; }
        /// <summary>
        /// PriorityCategory.Urgent is 0, so a task whose PriorityCategory was never set reads
        /// Urgent, whereas an unset ProgressCategory reads None.
        /// </summary>
        public PriorityCategory PriorityCategory { get; set; }
        public int Priority { get; set; }
        public ProgressCategory ProgressCategory { get; set; }
        public int Progress { get; set; }
        public string ProgressCell { get; set; }
        public string assignee { get; set; }
        public DateTime? date { get; set; }
    }

    public class TasksWrapper
    {
        public List<TaskWrapper> Items { get; set; }
        public List<TaskWrapper> CompletedItems { get; set; }
    }

    /// <summary>
    /// Model representing the details of a planner task
    /// </summary>
    public class TaskDetails
    {
        public string Id { get; set; }
        /// <summary>
        /// Json.NET serializes only Id. On reading, it matches a JSON "id" to Id
        /// case-insensitively, and this alias gives code the lowercase name as well.
        /// </summary>
        [JsonIgnore]
        public string id { get { return Id; } set { Id = value; } }
        public string planId { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// The checklist entries are keyed by string; the property is null when the JSON has no
        /// checklist.
        /// </summary>
        public Dictionary<string, Checklist> Checklist { get; set; }
        public List<Attachment> Attachments { get; set; }
        public string CompletedBy { get; set; }
        public List<int> categories { get; set; }
        public string previewType { get; set; }
    }

    public class Checklist
    {
        public string Id { get; set; }
        public string TaskId { get; set; }
        public string Title { get; set; }
        public bool Completed { get; set; }
        public string OrderHint { get; set; }
    }

    public class Attachment
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }
        public string Url { get; set; }
        public string Type { get; set; }
    }

    public class AddTaskResult
    {
        public TaskWrapper CurrentItem { get; set; }
        public TaskDetails CurrentDetailsItem { get; set; }
        public ChangeList ChangeList { get; set; }
    }

    public class ChangeList
    {
        public int ItemVersion { get; set; }
    }

    public class AddAttachmentResult
    {
        public Attachment CurrentItem { get; set; }
        public TaskDetails UpdatedTaskDetails { get; set; }
        public int ResultCode { get; set; }
    }

    /// <summary>
    /// Status is counted from 0: NotStarted is 0, InProgress 1 and Completed 2.
    /// </summary>
    public enum Status
    {
        NotStarted,
        InProgress,
        Completed
    }

    public enum PriorityCategory
    {
        Urgent,
        Important,
        Medium,
        Low,
        None
    }

    public enum ProgressCategory
    {
        None,
        NotStarted,
        InProgress,
        Completed
    }

    public enum OneDriveContentType
    {
        File,
        Folder
    }
}
