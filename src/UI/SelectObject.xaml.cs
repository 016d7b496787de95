/*
 * A WPF dialog that lets the user pick one bucket, one member or one progress status, tick task
 * categories, or enter a start and/or due date; the constructor overload chosen decides which of
 * these modes the window runs in. Each constructor fills the fields and list controls used by its
 * mode, and btnOk_Click inspects those same fields to decide which result to produce. The outcome
 * is exposed through SelectedObject, Categories, StartDate and DueDate, which the caller reads
 * after the dialog returns true.
 */
using MahApps.Metro.Controls;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PlannerAddIn.UI
{
    public partial class SelectObject : MetroWindow, IComponentConnector
    {
        /// <summary>
        /// Holds the chosen bucket or member object, or, in status mode, the picked SelectionObject
        /// row itself.
        /// </summary>
        private object selectedObject;
        private DateTime? startDate;
        private DateTime? dueDate;
        /// <summary>
        /// Indexes of the ticked categories within the list given to the category constructor;
        /// stays null in every other mode.
        /// </summary>
        private List<int> categories;
        private ObservableCollection<BucketWrapper> _allBuckets;
        private ObservableCollection<UserDetails> _allMembers;
        private ObservableCollection<TaskCategory> _allCategories;

        public object SelectedObject
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return selectedObject;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                selectedObject = value;
            }
        }

        public DateTime? StartDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return startDate;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                startDate = value;
            }
        }

        public DateTime? DueDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return dueDate;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                dueDate = value;
            }
        }

        public List<int> Categories
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return categories;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                categories = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelectObject(List<BucketWrapper> buckets)
        {
            // Every backing collection is created empty first, so the Count checks in btnOk_Click
            // never meet null whichever overload ran.
            _allBuckets = new ObservableCollection<BucketWrapper>();
            _allMembers = new ObservableCollection<UserDetails>();
            _allCategories = new ObservableCollection<TaskCategory>();
            InitializeComponent();
            // The list is kept so that the Id of a picked row can be mapped back to its full
            // bucket object when OK is pressed.
            _allBuckets = new ObservableCollection<BucketWrapper>(buckets);
            foreach (var item in buckets)
                lvObjects.Items.Add(new SelectionObject
                {
                    Id = item.id,
                    Name = item.name
                });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelectObject(List<UserDetails> members)
        {
            _allBuckets = new ObservableCollection<BucketWrapper>();
            _allMembers = new ObservableCollection<UserDetails>();
            _allCategories = new ObservableCollection<TaskCategory>();
            InitializeComponent();
            _allMembers = new ObservableCollection<UserDetails>(members);
            foreach (var item in members)
                lvObjects.Items.Add(new SelectionObject
                {
                    Id = item.ExternalId,
                    Name = item.DisplayName
                });
        }

        /// <summary>
        /// Passing false leaves lvObjects empty, which makes OK fall through to the date branch;
        /// true fills it with the three statuses.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelectObject(bool showProgress)
        {
            _allBuckets = new ObservableCollection<BucketWrapper>();
            _allMembers = new ObservableCollection<UserDetails>();
            _allCategories = new ObservableCollection<TaskCategory>();
            InitializeComponent();
            if (!showProgress)
                return;
            // Ids "1" to "3" are display keys only; btnOk_Click recognises a status by matching
            // the row's Name against the Status enum names.
            lvObjects.Items.Add(new SelectionObject
            {
                Id = "1",
                Name = Status.NotStarted.ToString()
            });
            lvObjects.Items.Add(new SelectionObject
            {
                Id = "2",
                Name = Status.InProgress.ToString()
            });
            lvObjects.Items.Add(new SelectionObject
            {
                Id = "3",
                Name = Status.Completed.ToString()
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelectObject(List<TaskCategory> categories)
        {
            _allBuckets = new ObservableCollection<BucketWrapper>();
            _allMembers = new ObservableCollection<UserDetails>();
            _allCategories = new ObservableCollection<TaskCategory>();
            InitializeComponent();
            _allCategories = new ObservableCollection<TaskCategory>(categories);
            // The collection itself is bound, so btnOk_Click reads each category's Status flag
            // from the same objects the list shows.
            lvCategories.ItemsSource = _allCategories;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Branches are tried in a fixed order: a single selected row, then categories, then a
            // prompt to select a row, then dates.
            if (lvObjects.SelectedItem != null && lvObjects.SelectedItems.Count == 1)
            {
                SelectionObject selectedItem = lvObjects.SelectedItem as SelectionObject;
                // Buckets are searched before members and statuses; only one of these lists is
                // non-empty per constructor, so the order only matters if Ids overlapped.
                if (_allBuckets.Count > 0 && _allBuckets.Any(a => a.id == selectedItem.Id))
                    SelectedObject = _allBuckets.Where(a => a.id == selectedItem.Id).FirstOrDefault();
                else if (_allMembers.Count > 0 && _allMembers.Any(a => a.ExternalId == selectedItem.Id))
                    SelectedObject = _allMembers.Where(a => a.ExternalId == selectedItem.Id).FirstOrDefault();
                else if (Enum.GetValues(typeof(Status)).Cast<Status>().ToList().Any(a => a.ToString() == selectedItem.Name))
                    SelectedObject = selectedItem;
                DialogResult = true;
            }
            else if (_allCategories != null && _allCategories.Count > 0)
            {
                // Each ticked item is turned into its position in the list; for example, with A
                // unticked and B and C ticked, Categories becomes [1, 2].
                Categories = _allCategories.Where(a => a.Status == true).Select(b => _allCategories.IndexOf(b)).ToList();
                DialogResult = true;
            }
            else if (lvObjects.HasItems)
            {
                // Reached when rows exist but none or several are selected, so the dialog stays
                // open.
                MessageBox.Show("Select an item from the list", "Planner", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else
            {
                // At least one of the two dates is required; a date left empty keeps its property
                // null.
                if (!dtpStartDate.SelectedDate.HasValue && !dtpDueDate.SelectedDate.HasValue)
                {
                    MessageBox.Show("Select the start date or due date", "Planner", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                // Both dates go through GetUtcDateWithOutTime before they are stored.
                if (dtpStartDate.SelectedDate.HasValue)
                    StartDate = dtpStartDate.SelectedDate.Value.GetUtcDateWithOutTime();
                if (dtpDueDate.SelectedDate.HasValue)
                    DueDate = dtpDueDate.SelectedDate.Value.GetUtcDateWithOutTime();
                // Setting DialogResult closes a window that was opened with ShowDialog and hands
                // true back to the caller.
                DialogResult = true;
            }
        }
    }

    /// <summary>
    /// Lightweight row shown in lvObjects, pairing the Id used for lookup with the Name displayed
    /// to the user.
    /// </summary>
    public class SelectionObject
    {
        private string _name;
        private string _id;

        public string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _name;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _name = value;
            }
        }

        public string Id
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _id;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _id = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SelectionObject()
        {
        }
    }
}
