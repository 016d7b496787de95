/*
 * View models that WPF binds on a task: conversation posts, link attachments whose Name and
 * Address raise change events, and sub-task rows that nest through ChildTasks to form a tree. Each
 * holds values only, and other code fills them for display.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace PlannerAddIn
{
    /// <summary>
    /// A conversation post shown on a task
    /// </summary>
    public class TaskPost
    {
        public string Name { get; set; }
        public DateTime LastModifiedTime { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// An attachment (link) shown on a task
    /// </summary>
    public class TaskAttachment : INotifyPropertyChanged
    {
        private string _name;
        private string _address;

        /// <summary>
        /// Only Name and Address notify; a change to Id or to any of the metadata properties below
        /// does not reach the view.
        /// </summary>
        public string Id { get; set; }

        public string Name
        {
            get { return _name; }
            set
            {
                // Setting the same value again raises nothing, which avoids needless refreshes.
                if (_name == value)
                    return;
                _name = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        public string Address
        {
            get { return _address; }
            set
            {
                if (_address == value)
                    return;
                _address = value;
                NotifyPropertyChanged(nameof(Address));
            }
        }

        /// <summary>
        /// The name is kept as it stands; it is a plain string with no special mapping in this
        /// class.
        /// </summary>
        public string Odata_odataType { get; set; }
        public string Alias { get; set; }
        public string UserPrincipalName { get; set; }
        public string InternetMessageId { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long FileSize { get; set; }
        public string OdataId { get; set; }
        public string WebLink { get; set; }
        public string StorageMedia { get; set; }
        public string ActionBy { get; set; }
        public DateTime ActionDateTime { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propName)
        {
            // Without subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }

    /// <summary>
    /// A linked (sub) task shown in the task tree
    /// </summary>
    public class SubTaskDetails
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Bucket { get; set; }
        public string Progress { get; set; }
        public string AssignedTo { get; set; }
        public string CreatedBy { get; set; }
        public string AssignedBy { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        /// <summary>
        /// Unlike the two dates above, this is text, so it is shown as stored and is not formatted
        /// by the binding.
        /// </summary>
        public string CompletedDate { get; set; }
        public SolidColorBrush ForeColor { get; set; }
        public Thickness TitleMargin { get; set; }
        /// <summary>
        /// This flag is stored on its own and not derived from ChildTasks, so whoever fills a row
        /// has to keep the two in step.
        /// </summary>
        public bool HasChildItems { get; set; }
        /// <summary>
        /// The collection is initialized, so a new row never has null children and nested rows can
        /// be added directly; the collection notifies on each add and remove.
        /// </summary>
        public ObservableCollection<SubTaskDetails> ChildTasks { get; set; } = new ObservableCollection<SubTaskDetails>();
    }
}
