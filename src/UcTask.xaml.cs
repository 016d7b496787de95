/*
 * Hosts the task pane for an Outlook task or appointment that may be linked to a Planner task,
 * where the link is a JSON task record stored in a user-defined field of the item. Initialize
 * reads that record. A record without an id opens an add-task control. Any other record fills the
 * fields right away from the stored values and, when web settings are available, refreshes them
 * with live plans, buckets, members, categories and task details. On close, the parent window's
 * Closing handler compares the form with the loaded record and offers to save before the window
 * goes away.
 */
namespace PlannerAddIn
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using BE;
    using Consent;
    using log4net;
    using MahApps.Metro.Controls;
    using Newtonsoft.Json;
    using Outlook = Microsoft.Office.Interop.Outlook;
    using System.Threading.Tasks;
    using Action = System.Action;

    public partial class UcTask : UserControl
    {
        /// <summary>
        /// The logger is named after the declaring type, so every entry from this control is
        /// grouped under UcTask.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public UcTask()
        {
            InitializeComponent();
            // The control is its own data context, so the XAML bindings resolve against this
            // control's properties.
            DataContext = this;
        }

        internal StringChanged TitleChanged { get; set; }
        internal DateChanged StartDateChanged { get; set; }
        internal DateChanged DueDateChanged { get; set; }
        internal IntChanged StatusChanged { get; set; }
        internal StringChanged CategoriesChanged { get; set; }
        internal StringChanged TaskIdChanged { get; set; }
        internal TaskWrapperChanged TWChanged { get; set; }
        internal LinkedTaskDeleted LinkedTWDeleted { get; set; }
        /// <summary>
        /// CurrentTask is set only when Initialize receives a TaskItem. CurrentTw holds the record
        /// from the user-defined field. CurrentTdw stays null until InitializeTaskDetails gets a
        /// reply from the server.
        /// </summary>
        private Outlook.TaskItem CurrentTask { get; set; }
        private TaskWrapper CurrentTw { get; set; }
        private TaskDetails CurrentTdw { get; set; }

        public string Title
        {
            private get
            {
                return tbTitle.Text;
            }
            set
            {
                tbTitle.Text = value;
            }
        }
        public DateTime? StartDate
        {
            private get
            {
                return dtpStartDate.SelectedDate;
            }
            set
            {
                dtpStartDate.SelectedDate = value;
            }
        }
        public DateTime? DueDate
        {
            private get
            {
                return dtpDueDate.SelectedDate;
            }
            set
            {
                dtpDueDate.SelectedDate = value;
            }
        }
        /// <summary>
        /// Maps the status dropdown to a percentage. Index 0 gives 0, 1 gives 50, 2 gives 100, and
        /// any other index, such as -1 for no selection, gives null.
        /// </summary>
        public int? PercentComplete
        {
            private get
            {
                switch (ddbtnStatus.SelectedIndex)
                {
                    case 0:
                        return 0;

                    case 1:
                        return 50;

                    case 2:
                        return 100;

                    default:
                        return null;
                }
            }
            set
            {
                // Any value from 1 to 99 selects the middle entry, so setting 25 and reading it
                // back gives 50. Null, negative values and values above 100 leave the selection as
                // it is.
                if (value == 0)
                {
                    ddbtnStatus.SelectedIndex = 0;
                }
                else if (value > 0 && value < 100)
                {
                    ddbtnStatus.SelectedIndex = 1;
                }
                else if (value == 100)
                {
                    ddbtnStatus.SelectedIndex = 2;
                }
            }
        }
        public string Categories
        {
            private get
            {
                // Joins the display names of checked categories with the semicolon constant, in
                // list order. When nothing is checked it returns null rather than an empty string.
                var categories = _allCategories.Where(x => x.IsChecked).Select(x => x.DisplayName).ToList();
                return categories.Count > 0 ? string.Join(Constants.Semicolon, categories) : null;
            }
            set { }
        }
        /// <summary>
        /// Returns the list positions of checked categories, not their PresetCategoryId. With the
        /// first and third entries checked this gives [0, 2], so the order in which InitializePlan
        /// adds categories decides which index each one saves as.
        /// </summary>
        private List<int> PlannerCategories => _allCategories.Where(x => x.IsChecked).Select(x => _allCategories.IndexOf(x)).ToList();

        private List<Plan> _allPlans = new List<Plan>();
        private readonly ObservableCollection<TaskChecklist> _ckList = new ObservableCollection<TaskChecklist>();
        /// <summary>
        /// Static, so one flag is shared by every instance of this control in the process.
        /// </summary>
        public static bool _isCkListChanged = false;

        private System.ComponentModel.ICollectionView _rowsSorted;
        /// <summary>
        /// The view is created on first use and then cached, so the descending LastModifiedTime
        /// sort is added only once. It is the default view of _allPosts, so every consumer of that
        /// default view sees the same sort.
        /// </summary>
        private System.ComponentModel.ICollectionView RowsSorted
        {
            get
            {
                if (_rowsSorted != null) return _rowsSorted;
                _rowsSorted = CollectionViewSource.GetDefaultView(_allPosts);
                _rowsSorted.SortDescriptions.Add(new SortDescription("LastModifiedTime", ListSortDirection.Descending));
                return _rowsSorted;
            }
        }

        private ObservableCollection<UserDetails> _allMembers = new ObservableCollection<UserDetails>();
        private ObservableCollection<BucketWrapper> _allBuckets = new ObservableCollection<BucketWrapper>();
        private readonly ObservableCollection<TaskAttachment> _allAttachments = new ObservableCollection<TaskAttachment>();
        private readonly ObservableCollection<TaskPost> _allPosts = new ObservableCollection<TaskPost>();
        private readonly ObservableCollection<TaskCategory> _allCategories = new ObservableCollection<TaskCategory>();
        private readonly ObservableCollection<Consent.Attachment> _allOneDriveFiles = new ObservableCollection<Consent.Attachment>();
        private readonly ObservableCollection<Consent.Attachment> _allOneDriveHeaders = new ObservableCollection<Consent.Attachment>();
        public ObservableCollection<SubTaskDetails> _allSubTaskDetails = new ObservableCollection<SubTaskDetails>();

        public bool IsTaskInitialized;
        private TreeLinkSetting _treeLinkSetting;
        private bool IsCloseConfirmed;

        #region Initialize
        /// <summary>
        /// Accepts a task, an appointment or any other item. The record is read only from the first
        /// two. A mail item with no record shows nothing, while any other item without one shows
        /// the no-configuration message. Errors, including bad JSON, are shown in a message box and
        /// logged.
        /// </summary>
        public void Initialize(object targetItem)
        {
            try
            {
                string userStoryId = string.Empty;
                if (targetItem is Outlook.TaskItem)
                {
                    // Only the task branch sets CurrentTask. An appointment leaves the previous
                    // value, which is what UcAddTask and the re-initialize after an add will
                    // receive.
                    CurrentTask = targetItem as Outlook.TaskItem;
                    userStoryId = CurrentTask.GetString(ProductSetting.UserDefinedField_TaskWrapper);
                }
                else if (targetItem is Outlook.AppointmentItem)
                {
                    userStoryId = (targetItem as Outlook.AppointmentItem).GetString(ProductSetting.UserDefinedField_TaskWrapper);
                }

                if (!string.IsNullOrEmpty(userStoryId))
                {
                    var tw = Newtonsoft.Json.JsonConvert.DeserializeObject<TaskWrapper>(userStoryId);
                    InitializeUsingTw(tw);
                }
                else if (!(targetItem is Outlook.MailItem))
                {
                    lbMessage.Content = ProductSetting.NoPlannerConfigMessage;
                    lbMessage.Visibility = Visibility.Visible;
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show(Constants.AnErrorOccurred + ex.Message, Constants.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Log.Error(ex);
            }
        }

        /// <summary>
        /// An id of null means the record has not yet been created in Planner. In that case the add
        /// control is shown and the regular fields are hidden.
        /// </summary>
        public void InitializeUsingTw(TaskWrapper tw)
        {
            if (tw == null) throw new ArgumentNullException(nameof(tw));

            CurrentTw = tw;
            try
            {
                if (CurrentTw.id == null)
                {
                    //This task not exists in planner task
                    var ctl = new UcAddTask(CurrentTask);
                    // When the add control reports success, Initialize runs again on CurrentTask.
                    // That re-reads the user-defined field, now expected to carry an id, and so
                    // reaches InitializeOldTask.
                    ctl.PlannerTaskAdded += UcTask_PlannerTaskAdded;
                    ccAddNewTask.Content = ctl;
                    ccAddNewTask.Visibility = Visibility.Visible;
                    SetControlVisibility(false);
                }
                else
                {
                    InitializeOldTask();

                    // The Closing hook is attached only when the direct parent is a MetroWindow.
                    // Under any other host, closing gives no save prompt.
                    var window = Parent as MetroWindow;
                    if (window != null)
                    {
                        window.Closing += ParentWindow_Closing;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Constants.AnErrorOccurred + ex.Message, Constants.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Prompts only when the close has not already been cancelled, keyboard focus is inside
        /// this control, and the form differs from the loaded data. Answering No lets the window
        /// close without saving.
        /// </summary>
        private async void ParentWindow_Closing(object sender, CancelEventArgs e)
        {
            if (e.Cancel || IsKeyboardFocusWithin == false || ConfirmSaveCondition() == false) return;

            ((Window)sender).Activate();
            var result = MessageBox.Show(Constants.DoYouWantToSaveYourChanges, Constants.Confirm, MessageBoxButton.YesNo);
            if (result == MessageBoxResult.No) return;

            // Cancel must be set before the first await, because the window reads it as soon as
            // this handler returns. The save then runs through the dispatcher. The window is
            // closed again only when CurrentTw is non-null afterwards, and that second Close
            // raises Closing and passes through this handler again.
            e.Cancel = true;
            var tw = await Dispatcher.InvokeAsync(() => { btnSave_Click(sender, new RoutedEventArgs()); return CurrentTw; });
            if (tw != null)
                ((Window)sender).Close();
        }

        /// <summary>
        /// Reports unsaved changes when the core fields built by GetUiValue differ from CurrentTw.
        /// Checklist and notes are compared only once CurrentTdw has loaded, so before the details
        /// reply only core fields count.
        /// </summary>
        private bool ConfirmSaveCondition()
        {
            var currentTw = GetUiValue();
            return OutlookItemExtension.IsDiffFromNew(CurrentTw, currentTw) ||
                (CurrentTdw != null && OutlookItemExtension.IsChecklistChanged(CurrentTdw.Checklist, _ckList.ToList())) ||
                (CurrentTdw != null && !OutlookItemExtension.IsEqual(tbDescription.Text, CurrentTdw.Notes));
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Each list's ItemsSource is cleared before Items.Clear, because WPF throws when Items is
        /// changed while an ItemsSource is set. The lists are then bound to this control's
        /// collections, so later Clear and Add calls on those collections show up without
        /// rebinding.
        /// </summary>
        private void InitializeOldTask()
        {
            SetControlVisibility(true);
            ccAddNewTask.Visibility = Visibility.Collapsed;

            lvCategories.ItemsSource = null;
            lvCategories.Items.Clear();
            lvCategories.ItemsSource = _allCategories;
            // The categories panel and the categories list share one collection, so checking a
            // category in one is reflected in the other.
            wpTaskCategories.ItemsSource = _allCategories;

            lvAttachments.ItemsSource = null;
            lvAttachments.Items.Clear();
            lvAttachments.ItemsSource = _allAttachments;

            lvPosts.ItemsSource = null;
            lvPosts.Items.Clear();
            lvPosts.ItemsSource = RowsSorted;

            lvOneDriveContent.ItemsSource = null;
            lvOneDriveContent.Items.Clear();
            lvOneDriveContent.ItemsSource = _allOneDriveFiles;
            lvOneDriveHeader.ItemsSource = null;
            lvOneDriveHeader.Items.Clear();
            lvOneDriveHeader.ItemsSource = _allOneDriveHeaders;

            treeLinkedTasks.ItemsSource = null;
            treeLinkedTasks.Items.Clear();
            treeLinkedTasks.ItemsSource = _allSubTaskDetails;

            // The stored values are shown first, so the form is filled even when offline.
            // SetOnlineUi then replaces them with live data only if web settings can be set up.
            SetOfflineUi(CurrentTw);

            bool isSettingOk = TaskApi.SetWebSettingIfNull(true);
            if (isSettingOk)
            {
                SetOnlineUi(CurrentTw);
            }
            else
            {
                lbMessage.Content = ProductSetting.OfflineMessage;
                lbMessage.Visibility = Visibility.Visible;
            }
        }

        private void UcTask_PlannerTaskAdded()
        {
            Initialize(CurrentTask);
        }

        #endregion

        /// <summary>
        /// Builds single-item placeholder lists for plan and bucket that show the raw ids, since
        /// names are unknown until the online load. It also copies status, dates, title and people
        /// straight from the stored record.
        /// </summary>
        private void SetOfflineUi(TaskWrapper tw)
        {
            if (tw == null) return;

            var pl = new Plan { PlanId = tw.planId };
            ddbtnPlans.ItemsSource = new List<Plan> { pl };
            ddbtnPlans.DisplayMemberPath = Constants.PlanId;
            ddbtnPlans.SelectedItem = pl;

            var bk = new BucketWrapper { id = tw.bucketId };
            ddbtnBuckets.ItemsSource = new List<BucketWrapper> { bk };
            ddbtnBuckets.DisplayMemberPath = Constants.Id;
            ddbtnBuckets.SelectedItem = bk;

            ddbtnStatus.ItemsSource = Enum.GetValues(typeof(Status));
            // The stored status is read as a code: 1, 2 and 3 select dropdown indexes 0, 1 and 2.
            // Any other value leaves the status unselected.
            if (tw.percentComplete == 1)
            {
                ddbtnStatus.SelectedIndex = 0;
            }
            else if (tw.percentComplete == 2)
            {
                ddbtnStatus.SelectedIndex = 1;
            }
            else if (tw.percentComplete == 3)
            {
                ddbtnStatus.SelectedIndex = 2;
            }

            // Only the date part is kept, so a stored time of day is dropped from both pickers.
            if (tw.startDateTime != null)
                dtpStartDate.SelectedDate = tw.startDateTime.Value.Date;
            if (tw.dueDateTime != null)
                dtpDueDate.SelectedDate = tw.dueDateTime.Value.Date;

            tbTitle.Text = tw.title;

            lbCreatedbyValue.Text = tw.createdBy;

            if (!string.IsNullOrEmpty(tw.assignedTo))
            {
                tbSelectedAssignee.Tag = tw.assignedTo;
                tbSelectedAssignee.Text = tw.assignedTo;
            }
            else
            {
                tbSelectedAssignee.Text = Constants.SelectAssignee;
                tbSelectedAssignee.Tag = null;
            }

            // The person label prefers the assigner over the creator. Both are shown as raw ids
            // here until InitializeAssignedOrCreatedBy resolves them to display names.
            if (!string.IsNullOrEmpty(tw.assignedBy))
            {
                lbCreatedby.Text = Constants.BoldAssignedBy;
                lbCreatedbyValue.Text = tw.assignedBy;
            }
            else if (!string.IsNullOrEmpty(tw.createdBy))
            {
                lbCreatedby.Text = Constants.BoldCreatedBy;
                lbCreatedbyValue.Text = tw.createdBy;
            }
        }

        /// <summary>
        /// Shows the progress bar; InitializeTaskDetails hides it again once its reply arrives. The
        /// calls run in this order, so the plan loop fills _allMembers before
        /// InitializeAssignedOrCreatedBy takes its snapshot of members.
        /// </summary>
        private void SetOnlineUi(TaskWrapper tw)
        {
            if (tw == null) return;

            ShowProgressBar(true);
            InitializePlan();
            InitializeAssignedOrCreatedBy(tw.assignedBy, tw.createdBy, tw.assignedTo);
            InitializeTaskDetails(tw);
            LoadTaskRelatedData(tw);
        }

        /// <summary>
        /// GetAllPlans is enumerated synchronously and each result is wrapped in an
        /// already-completed task, so every await finishes at once and the whole loop runs before
        /// this method returns to its caller. An exception for one plan stops the loop but keeps
        /// the plans already added.
        /// </summary>
        private async void InitializePlan()
        {
            try
            {
                string currentPlanId = CurrentTw.planId;
                string currentBucketId = CurrentTw.bucketId;

                _allPlans.Clear();
                ddbtnPlans.ItemsSource = null;
                foreach (Task<Plan> plan in TaskApi.GetAllPlans(false).Select(pl => Task.FromResult(pl)))
                {
                    try
                    {
                        Plan p = await plan;
                        if (p != null)
                        {
                            _allPlans.Add(p);
                            ddbtnPlans.Items.Add(p);
                            ddbtnPlans.DisplayMemberPath = Constants.Title;
                            // For the stored plan, roster members are fetched once and cached on
                            // the Plan. When members exist, the member list is rebuilt with an
                            // Unassigned entry first, and the category list is rebuilt. When there
                            // are none, buckets are loaded instead.
                            if (p.PlanId == currentPlanId)
                            {
                                ddbtnPlans.SelectedItem = p;
                                p.RosterMembers = p.RosterMembers ?? TaskApi.GetProjectUsers(p.PlanId)?.ToList();
                                if (p.RosterMembers != null)
                                {
                                    _allMembers.Clear();
                                    p.RosterMembers.ForEach(_allMembers.Add);
                                    _allMembers.Insert(0, new UserDetails { DisplayText = Constants.Unassigned });

                                    _allCategories.Clear();
                                    // Category order matters: list position is what
                                    // PlannerCategories saves and what InitializeTaskDetails
                                    // matches against appliedCategories, while PresetCategoryId is
                                    // a separate value. For example, the tenth entry has
                                    // PresetCategoryId 0 but list index 9.
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category1, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 1 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category2, Color = (SolidColorBrush)this.Resources["BorderBrown"], PresetCategoryId = 2 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category3, Color = (SolidColorBrush)this.Resources["BorderYellow"], PresetCategoryId = 3 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category4, Color = (SolidColorBrush)this.Resources["BorderGreen"], PresetCategoryId = 4 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category5, Color = (SolidColorBrush)this.Resources["BorderTeal"], PresetCategoryId = 5 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category6, Color = (SolidColorBrush)this.Resources["BorderBlue"], PresetCategoryId = 6 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category7, Color = (SolidColorBrush)this.Resources["BorderPink"], PresetCategoryId = 7 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category8, Color = (SolidColorBrush)this.Resources["BorderLightOrange"], PresetCategoryId = 8 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category9, Color = (SolidColorBrush)this.Resources["BorderLightGreen"], PresetCategoryId = 9 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category10, Color = (SolidColorBrush)this.Resources["BorderLightTeal"], PresetCategoryId = 0 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category11, Color = (SolidColorBrush)this.Resources["BorderLightBlue"], PresetCategoryId = 10 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category12, Color = (SolidColorBrush)this.Resources["BorderLightPink"], PresetCategoryId = 11 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category13, Color = (SolidColorBrush)this.Resources["BorderMaroon"], PresetCategoryId = 12 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category14, Color = (SolidColorBrush)this.Resources["BorderPurple"], PresetCategoryId = 13 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category15, Color = (SolidColorBrush)this.Resources["BorderSteel"], PresetCategoryId = 14 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category16, Color = (SolidColorBrush)this.Resources["BorderGraphite"], PresetCategoryId = 15 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category17, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 16 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category18, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 17 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category19, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 18 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category20, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 19 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category21, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 20 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category22, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 21 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category23, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 22 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category24, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 23 });
                                    _allCategories.Add(new TaskCategory { DisplayName = Constants.Category25, Color = (SolidColorBrush)this.Resources["BorderOrange"], PresetCategoryId = 24 });
                                }
                                else
                                    InitializeBuckets(p.PlanId, currentBucketId);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        break;
                    }
                }

                // When the stored plan was not among the results, the first plan is selected. Its
                // cached roster members are used if present; otherwise buckets are loaded for it.
                if (ddbtnPlans.Items.Count > 0 && ddbtnPlans.SelectedItem == null)
                {
                    ddbtnPlans.SelectedIndex = 0;
                    var p = ddbtnPlans.SelectedItem;
                    if (((Plan)p).RosterMembers != null)
                    {
                        _allMembers.Clear();
                        ((Plan) p).RosterMembers.ForEach(_allMembers.Add);
                        _allMembers.Insert(0, new UserDetails {DisplayText = Constants.Unassigned});
                    }
                    else
                        InitializeBuckets(((Plan) p).PlanId, currentBucketId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Constants.AnErrorOccurredWhileGettingPlanner + ex.Message);
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Runs synchronously for the same reason as InitializePlan, since every awaited task is
        /// already complete. The stored bucket is selected by id, and if none matches, the first
        /// bucket is selected.
        /// </summary>
        private async void InitializeBuckets(string currentPlanId, string currentBucketId)
        {
            try
            {
                _allBuckets.Clear();
                ddbtnBuckets.ItemsSource = null;
                ddbtnBuckets.Items.Clear();
                foreach (Task<BucketWrapper> task in TaskApi.GetBuckets(currentPlanId).Buckets.Select(bk => Task.FromResult(bk)))
                {
                    try
                    {
                        BucketWrapper b = await task;
                        if (b != null)
                        {
                            _allBuckets.Add(b);
                            ddbtnBuckets.Items.Add(b);
                            ddbtnBuckets.DisplayMemberPath = Constants.Name;
                            if (b.id == currentBucketId)
                            {
                                ddbtnBuckets.SelectedItem = b;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                        break;
                    }
                }

                if (ddbtnBuckets.Items.Count > 0 && ddbtnBuckets.SelectedItem == null)
                {
                    ddbtnBuckets.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Constants.AnErrorOccurredWhileGettingBucket + ex.Message);
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Builds a lookup of known members by ObjectID. Members without an id are skipped, and
        /// duplicate ids keep the first entry. People missing from the lookup are fetched from the
        /// server on a worker thread, and the code continues on the UI thread to update the labels.
        /// </summary>
        private async void InitializeAssignedOrCreatedBy(string assignedBy, string createdBy, string assignedTo)
        {
            try
            {
                var all = _allMembers.Where(u => !string.IsNullOrEmpty(u.ObjectID)).GroupBy(u => u.ObjectID).ToDictionary(g => g.Key, g => g.First());

                // Assignee resolution goes from the local lookup, to a server lookup, to the
                // select-assignee placeholder. The Tag always holds the id or null, while the Text
                // shows the display name.
                if (!string.IsNullOrEmpty(assignedTo) &&
                    all.ContainsKey(assignedTo))
                {
                    tbSelectedAssignee.Text = all[assignedTo].DisplayName;
                    tbSelectedAssignee.Tag = assignedTo;
                }
                else if (!string.IsNullOrEmpty(assignedTo))
                {
                    try
                    {
                        var result = (await Task.Run(() => TaskApi.GetUserDetails(new List<string> { assignedTo })))?.FirstOrDefault();

                        if (result != null)
                        {
                            tbSelectedAssignee.Text = result.DisplayName;
                            tbSelectedAssignee.Tag = assignedTo;
                            // A user fetched from the server is appended to _allMembers. The
                            // lookup built above is not rebuilt, so the checks below do not see
                            // this user.
                            _allMembers.Add(result);
                        }
                        else
                        {
                            tbSelectedAssignee.Text = Constants.SelectAssignee;
                            tbSelectedAssignee.Tag = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex);
                    }
                }
                else
                {
                    tbSelectedAssignee.Text = Constants.SelectAssignee;
                    tbSelectedAssignee.Tag = null;
                }

                // Order of checks: assigner from local members, creator from local members, then
                // the assigner from the server, then the creator from the server. When an assigner
                // id exists but the server returns nothing, the creator is not tried and the
                // labels keep the values SetOfflineUi set.
                if (!string.IsNullOrEmpty(assignedBy) &&
                    all.ContainsKey(assignedBy))
                {
                    lbCreatedby.Text = Constants.BoldAssignedBy;
                    lbCreatedbyValue.Text = all[assignedBy].DisplayName;
                }
                else if (!string.IsNullOrEmpty(createdBy) &&
                    all.ContainsKey(createdBy))
                {
                    lbCreatedby.Text = Constants.BoldCreatedBy;
                    lbCreatedbyValue.Text = all[createdBy].DisplayName;
                }
                else if (!string.IsNullOrEmpty(assignedBy))
                {
                    var resultAssigner = (await Task.Run(() => TaskApi.GetUserDetails(new List<string> { assignedBy })))?.FirstOrDefault();

                    if (resultAssigner != null)
                    {
                        lbCreatedby.Text = Constants.BoldAssignedBy;
                        lbCreatedbyValue.Text = resultAssigner.DisplayName;
                        _allMembers.Add(resultAssigner);
                    }
                }
                else if (!string.IsNullOrEmpty(createdBy))
                {
                    var resultCreator = (await Task.Run(() => TaskApi.GetUserDetails(new List<string> { createdBy })))?.FirstOrDefault();

                    if (resultCreator != null)
                    {
                        lbCreatedby.Text = Constants.BoldCreatedBy;
                        lbCreatedbyValue.Text = resultCreator.DisplayName;
                        _allMembers.Add(resultCreator);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Fetches the details on a worker thread and hides the progress bar whether or not details
        /// came back. A null reply leaves categories unchecked and the preview options unchanged.
        /// </summary>
        private async void InitializeTaskDetails(TaskWrapper tw)
        {
            try
            {
                CurrentTdw = (await Task.Run(() => TaskApi.GetTaskDetails(new List<string> { tw.id })))?.FirstOrDefault();
                ShowProgressBar(false);
                if (CurrentTdw == null) return;

                // Queued on the dispatcher so it runs after the current work on the UI thread. A
                // category is checked when its list index appears in appliedCategories, and a null
                // list unchecks every category.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var item in _allCategories)
                    {
                        item.IsChecked = CurrentTw.appliedCategories?.Contains(_allCategories.IndexOf(item)) ?? false;
                    }

                    lvCategories.Visibility = Visibility.Visible;

                    // A previewType that does not parse as a GUID selects always-show. The
                    // checklist GUID selects show-only-when-checked. Any other GUID leaves both
                    // radio buttons as they were.
                    if (!IsGuid(CurrentTdw.previewType))
                    {
                        rdAlwaysShow.IsChecked = true;
                        rdShowOnlyWhenChecked.IsChecked = false;
                    }
                    else if (CurrentTdw.previewType == Constants.ChecklistGuid)
                    {
                        rdShowOnlyWhenChecked.IsChecked = true;
                        rdAlwaysShow.IsChecked = false;
                    }
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(Constants.AnErrorOccurredWhileGettingTaskDetails + ex.Message);
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Guid.TryParse returns false for null or empty input, so a missing previewType counts as
        /// not a GUID.
        /// </summary>
        private bool IsGuid(string value)
        {
            return Guid.TryParse(value, out _);
        }
    }
}
