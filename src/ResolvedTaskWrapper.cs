/*
 * Holds one task row for the resolved task grid and links rows into a tree through childTasks and
 * parentTask. Most properties are plain data, but isLinkedTask and IsSelected raise
 * PropertyChanged only when their value really changes, so bound views refresh. The start and due
 * date setters ignore a new value that falls on the same calendar day as the stored one.
 * Categories and BucketId expose categories and bucketId under other names and are left out of
 * Newtonsoft.Json output.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PlannerAddIn
{
    public class ResolvedTaskWrapper : INotifyPropertyChanged
    {
        /// <summary>
        /// Resolved task object used in resolved task grid
        /// </summary>

        private bool isPropChanged = true;

        #region Property

        public string id { get; set; }

        private bool _isLinkedTask; 
        /// <summary>
        /// The equality guard stops a binding that writes back an unchanged value from raising a
        /// needless PropertyChanged event.
        /// </summary>
        public bool isLinkedTask { get { return _isLinkedTask; } set { if (_isLinkedTask == value) return; _isLinkedTask = value;  NotifyPropertyChanged(nameof(isLinkedTask)); } }

        public string treeId { get; set; }

        public string title { get; set; }

        public string planId { get; set; }

        public string bucketId { get; set; }

        public string percentComplete { get; set; }

        /// <summary>
        /// Starts as default(DateTime), which is DateTime.MinValue, not null, so the getter returns
        /// MinValue until something is assigned.
        /// </summary>
        private DateTime? _startDateTime = new DateTime();
        public DateTime? startDateTime
        {
            get { return _startDateTime; }
            set
            {
                // Only the date part is compared. If 09:00 is stored and 17:30 on the same day is
                // assigned, the setter returns and 09:00 is kept. A null value skips this check.
                if (value.HasValue && _startDateTime.HasValue
                            && (_startDateTime.Value.Date == value.Value.Date))
                    return;
                // Both branches end by storing value, so any different date, or null, replaces the
                // stored one and clears it in the null case.
                if ((_startDateTime == null || _startDateTime.Value == DateTime.MinValue))
                {
                    _startDateTime = value;
                }
                else
                {
                    if (_startDateTime == null) _startDateTime = new DateTime();

                    _startDateTime = value;
                }
            }
        }

        private DateTime? _dueDateTime = new DateTime();
        public DateTime? dueDateTime
        {
            get { return _dueDateTime; }
            set
            {
                // Follows the same rules as startDateTime: a value on the same day as the stored
                // one is ignored, and any other value, including null, is stored.
                if (value.HasValue && _dueDateTime.HasValue
                            && (_dueDateTime.Value.Date == value.Value.Date))
                    return;
                if ((_dueDateTime == null || _dueDateTime.Value == DateTime.MinValue))
                {
                    _dueDateTime = value;
                }
                else
                {
                    if (_dueDateTime == null) _dueDateTime = new DateTime();

                    _dueDateTime = value;
                }
            }
        }

        public string assignedBy { get; set; }
        public string assignedTo { get; set; }
        public string createdBy { get; set; }
        public DateTime? createdDateTime { get; set; }
        public DateTime? assignedDateTime { get; set; }
        public DateTime? completedDateTime { get; set; }
        public string completedBy { get; set; }
        public string description { get; set; }

        /// <summary>
        /// Starts as an empty list so callers can add items without a null check. The tasks and
        /// Buckets lists below have no initializer and stay null until assigned.
        /// </summary>
        public System.Collections.Generic.List<PlannerAddIn.Consent.Checklist> checklist { get; set; }= new System.Collections.Generic.List<PlannerAddIn.Consent.Checklist>();

        public System.Collections.Generic.List<PlannerAddIn.Consent.Attachment> attachments { get; set; } = new System.Collections.Generic.List<PlannerAddIn.Consent.Attachment>();


        public System.Collections.ObjectModel.ObservableCollection<TaskCategory> categories { get; set; } = new System.Collections.ObjectModel.ObservableCollection<TaskCategory>();
        /// <summary>
        /// Being an ObservableCollection lets the grid see children being added or removed. Nothing
        /// here sets each child's parentTask, so callers must keep the two links consistent.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ResolvedTaskWrapper> childTasks { get; set; } = new System.Collections.ObjectModel.ObservableCollection<ResolvedTaskWrapper>();
        /// <summary>
        /// JsonIgnore keeps these aliases out of the JSON, so categories and bucketId are not
        /// written twice.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public System.Collections.ObjectModel.ObservableCollection<TaskCategory> Categories { get { return categories; } set { categories = value; } }
        [Newtonsoft.Json.JsonIgnore]
        public string BucketId { get { return bucketId; } set { bucketId = value; } }
        private bool _isSelected;
        public bool IsSelected { get { return _isSelected; } set { if (_isSelected == value) return; _isSelected = value; NotifyPropertyChanged(nameof(IsSelected)); } }
        public string tree { get; set; }
        public ResolvedTaskWrapper parentTask { get; set; }
        public bool isParentDeleted { get; set; }
        public System.Collections.Generic.List<PlannerAddIn.Consent.TaskWrapper> tasks { get; set; }
        public PlannerAddIn.Consent.PriorityCategory PriorityCategory { get; set; }
        public int Priority { get; set; }
        public string bucketPath { get; set; }
        public System.Collections.Generic.List<Group> Buckets { get; set; }
        public bool IsMail { get; set; }
        public int type { get; set; }
        public string ChildIds { get; set; }
        public PlannerAddIn.Consent.ProgressCategory ProgressCategory { get; set; }
        public int Progress { get; set; }
        public string ProgressCell { get; set; }
        public string assignee { get; set; }
        public int IsArchived { get; set; }
        public string status { get; set; }
        public DateTime? date { get; set; }
        public int iteration { get; set; }
        private FontWeight _fontWght = FontWeights.Normal;
        /// <summary>
        /// This setter raises no PropertyChanged event, so a bound view does not see a new weight
        /// unless it is refreshed in some other way.
        /// </summary>
        public FontWeight fontWght { get { return _fontWght; } set { _fontWght = value; } }

        #endregion Property

        #region PropertyChangeNotification

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills propName with the calling member's name when none is passed. The
        /// setters above pass nameof explicitly.
        /// </summary>
        void NotifyPropertyChanged([CallerMemberName] string propName = "")
        {
            // When no handler is subscribed, the event is null and the call does nothing.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        #endregion PropertyChangeNotification
    }
}
