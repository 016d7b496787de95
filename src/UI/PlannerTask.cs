/*
 * A bindable task model that pairs a task wrapper and its details with editable category and
 * checklist collections. Every member starts non-null: the constructor creates empty wrappers and
 * collections. Only replacing Categories or Checklist raises PropertyChanged. Adding or removing
 * items inside those collections is reported by ObservableCollection itself, while setting ID,
 * TaskWrapper or TaskDetailsWrapper notifies nothing, so bound views do not refresh for those
 * three.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using PlannerAddIn.Consent;

namespace PlannerAddIn.UI
{
    public class PlannerTask : INotifyPropertyChanged
    {
        private string _ID;
        public string ID
        {
            get
            {
                return _ID;
            }
            set
            {
                _ID = value;
            }
        }

        private TaskWrapper _taskWrapper;
        public TaskWrapper TaskWrapper
        {
            get { return _taskWrapper; }
            set { _taskWrapper = value; }
        }

        private TaskDetails _taskDetailsWrapper;
        public TaskDetails TaskDetailsWrapper
        {
            get { return _taskDetailsWrapper; }
            set { _taskDetailsWrapper = value; }
        }

        private ObservableCollection<TaskCategory> _categories;
        public ObservableCollection<TaskCategory> Categories
        {
            get { return _categories; }
            set
            {
                _categories = value;
                // The event carries the property name as a string, so it must match the property's
                // name exactly for a binding to refresh.
                OnPropertyChanged("Categories");
            }
        }

        private ObservableCollection<TaskChecklist> _checklist;
        public ObservableCollection<TaskChecklist> Checklist
        {
            get { return _checklist; }
            set
            {
                _checklist = value;
                OnPropertyChanged("Checklist");
            }
        }

        public PlannerTask()
        {
            _taskWrapper = new TaskWrapper();
            _taskDetailsWrapper = new TaskDetails();

            _categories = new ObservableCollection<TaskCategory>();
            _checklist = new ObservableCollection<TaskChecklist>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscribers the handler is null, and the check skips raising the event.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName = "")
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
