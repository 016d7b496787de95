/*
 * A task label for WPF binding. The identity, name and colour properties are plain. Status and
 * IsChecked raise PropertyChanged, and they do so only when the new value differs from the old
 * one.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace PlannerAddIn
{
    /// <summary>
    /// A planner label (category) as shown and picked on a task
    /// </summary>
    public class TaskCategory : INotifyPropertyChanged
    {
        private bool _status;
        private bool _isChecked;

        /// <summary>
        /// These plain properties raise no change event, so a bound view does not see later changes
        /// to them.
        /// </summary>
        public string Id { get; set; }
        public string Map { get; set; }
        public string Name { get; set; }
        public SolidColorBrush BgColor { get; set; }
        public string DisplayName { get; set; }
        public SolidColorBrush Color { get; set; }
        public int PresetCategoryId { get; set; }

        public bool Status
        {
            get { return _status; }
            set
            {
                // Returning on an equal value means assigning the same value twice raises no
                // event, which keeps two-way bindings from echoing back and forth.
                if (_status == value)
                    return;
                _status = value;
                NotifyPropertyChanged(nameof(Status));
            }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked == value)
                    return;
                _isChecked = value;
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(string propName)
        {
            // With no subscriber the event is null, and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
