/*
 * Drives a WPF dialog that turns chosen Outlook mail items or task items into Planner tasks
 * through TaskApi. A constructor stores the source items. On load, plans are fetched off the UI
 * thread. The first plan's buckets and members are then loaded on the dispatcher, and one
 * PlannerTask per source item is built with them as defaults. Selecting a task binds it to the
 * details grid, and changing the plan reloads buckets, members and categories. Creating uploads
 * each task with notes, checklist and categories, writes task ids back onto the Outlook items,
 * posts a comment and mails the collected Cc addresses.
 */
using Microsoft.Office.Interop.Outlook;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlannerAddIn;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Exception = System.Exception;
using Label = System.Windows.Controls.Label;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = MahApps.Metro.Controls.MetroProgressBar;
using Recipient = PlannerAddIn.Consent.Recipient;

namespace PlannerAddIn.UI
{
    /// <summary>
    /// Interaction logic for CreateTasks.xaml
    /// </summary>
    public partial class CreateTasks : MetroWindow
    {
        #region [ VARIABLE DECLARATIONS ]
        /// <summary>
        /// Create a log instance
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Collection of tasks
        /// </summary>
        ObservableCollection<PlannerTask> PlannerTasks = new ObservableCollection<PlannerTask>();
        /// <summary>
        /// Collection of plans
        /// </summary>
        ObservableCollection<Plan> AllPlans = new ObservableCollection<Plan>();
        /// <summary>
        /// Collection of buckets
        /// </summary>
        ObservableCollection<BucketWrapper> AllBuckets = new ObservableCollection<BucketWrapper>();
        /// <summary>
        /// Collection of members
        /// </summary>
        ObservableCollection<UserDetails> AllMembers = new ObservableCollection<UserDetails>();
        /// <summary>
        /// Collection of categories
        /// </summary>
        ObservableCollection<TaskCategory> _allCategories = new ObservableCollection<TaskCategory>();
        /// <summary>
        /// Collection of mails
        /// </summary>
        List<MailItem> AllMailItems = new List<MailItem>();
        /// <summary>
        /// Collection of tasks
        /// </summary>
        List<TaskItem> AllTaskItems = new List<TaskItem>();
        /// <summary>
        /// Set only by the mail-item constructor. For task items it stays null, and AddNewTask
        /// checks for that before adding a matching task to this account's Tasks folder.
        /// </summary>
        private readonly Account outlookAccount;
        #endregion
        #region [ PROPERTIES ]
        /// <summary>
        /// Get planner categories
        /// </summary>
        private List<int> PlannerCategories
        {
            get
            {
                // Only categories whose Status is true (checked) count, and each Id is converted
                // with Convert.ToInt32, giving the int list the service expects for applied
                // categories.
                return _allCategories
                    .Where(a => a.Status == true)
                    .Select(item => Convert.ToInt32(item.Id)).ToList();
            }
        }

        /// <summary>
        /// Current outlook account
        /// </summary>
        private Account OutlookAccount
        {
            get
            {
                return this.outlookAccount;
            }
        }

        #endregion
        #region [ CONSTRUCTOR ]
        /// <summary>
        /// Initializes a new instance of the CreateTasks class for mail items
        /// </summary>
        /// <param name="mailItems">Collection of mail items</param>
        /// <param name="app">The outlook application</param>
        public CreateTasks(List<MailItem> mailItems, Account account, Application app = null)
        {
            InitializeComponent();

            // Only the mail list is replaced here. AllTaskItems stays the empty list from its
            // initializer, so InitializeGrid and AddNewTask see mail items alone.
            AllMailItems = mailItems;
            this.outlookAccount = account;

            // Items must be empty before ItemsSource is assigned, otherwise WPF throws
            // InvalidOperationException.
            lvTaskTitle.Items.Clear();
            lvTaskTitle.ItemsSource = PlannerTasks;
            // Fills the bulk progress combo with every value of the Status enum.
            cmbAllProgress.ItemsSource = Enum.GetValues(typeof(Status));
            lbTaskTitle.Content = AppMessages.EmailsLabel;
            Title = AppMessages.CreateTasksFromEmailsTitle;
            if (app is not null && this is not null)
            {
                // Making Outlook's active window the owner keeps this dialog above Outlook and
                // tied to it. Without an Application argument the window gets no owner.
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                helper.Owner = new OutlookWin32Window(app.ActiveWindow()).Handle;
            }
        }

        /// <summary>
        /// Initializes a new instance of the CreateTasks class for task items
        /// </summary>
        /// <param name="taskItems">Collection of task items</param>
        /// <param name="app">The outlook application</param>
        public CreateTasks(List<TaskItem> taskItems, Application app = null)
        {
            InitializeComponent();

            // Mirror of the mail constructor: only the task list is filled, AllMailItems stays
            // empty and no account is stored.
            AllTaskItems = taskItems;
            lvTaskTitle.Items.Clear();
            lvTaskTitle.ItemsSource = PlannerTasks;
            cmbAllProgress.ItemsSource = Enum.GetValues(typeof(Status));
            lbTaskTitle.Content = AppMessages.TasksLabel;
            Title = AppMessages.CreateTasksFromTasksTitle;
            if (app is not null && this is not null)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                helper.Owner = new OutlookWin32Window(app.ActiveWindow()).Handle;
            }
        }

        #endregion
        #region [ EVENTS ]
        #region " WINDOW RELATED "
        /// <summary>
        /// On window loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The bar is hidden again by InitializeGrid, or by InitializePlans when no plans
                // come back or loading fails.
                ShowProgressBar(true);
                // InitializePlans is async void, so this call returns at its first await. Its own
                // failures are caught inside it, not by this try.
                InitializePlans();
                DataContext = this;

                // The checkbox starts from the shared setting that AddNewTask reads when deciding
                // whether to upload a mail as an attachment.
                this.ckAttachEmailAsAttachment.IsChecked = PlannerAddIn.BE.ProductSetting.AttachEmailAsAttachmentInTask;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Loads plans, then the first plan's buckets and members, then the task rows, in that
        /// order.
        /// </summary>
        private async void InitializePlans()
        {
            try
            {
                AllPlans.Clear();
                // The service call runs on a worker thread. The await resumes on the UI thread, so
                // the combo can be assigned directly afterwards.
                List<Plan> allPlans = await Task.Run(() => TaskApi.GetAllPlans(false));

                // With no plans the grid is never built, so the task list stays empty.
                if (allPlans is null || allPlans.Count == 0)
                {
                    ShowProgressBar(false);
                    return;
                }

                // The fetched list replaces the field instance and the combo is pointed at it. No
                // plan is selected here, so row defaults come from the first plan rather than from
                // a combo selection.
                this.AllPlans = new ObservableCollection<Plan>(allPlans);
                this.cmbAllPlans.ItemsSource = this.AllPlans;

                await Task.Run(() =>
                {
                    // Dispatcher.Invoke marshals back to the UI thread because these methods touch
                    // controls. The surrounding Task.Run only lets the await continue once that
                    // work has finished.
                    Dispatcher.Invoke(() =>
                    {
                        // Buckets and members must load before InitializeGrid, which takes the
                        // first entry of each as every row's default bucket and assignee.
                        this.InitializeBuckets(allPlans.FirstOrDefault().PlanId);
                        this.InitializeMembers(allPlans.FirstOrDefault().PlanId);
                        this.InitializeGrid();

                    });
                });
            }
            catch (Exception ex)
            {
                ShowProgressBar(false);
                Log.Error(ex);
                MessageBox.Show(ex.Message);
            }
        }

        private void InitializeBuckets(string planId)
        {
            try
            {
                // Clearing the current instance empties the bound combo at once, so a plan with no
                // buckets leaves it blank rather than showing the previous plan's buckets.
                AllBuckets.Clear();
                BucketsWrapper bw = TaskApi.GetBuckets(planId);
                // A null wrapper, a null list and an empty list all end here without a message.
                // Only exceptions show a message box.
                if (bw == null || bw.Buckets == null || bw.Buckets.Count == 0)
                {
                    return;
                }
                AllBuckets = new ObservableCollection<BucketWrapper>(bw.Buckets);
                this.cmbAllBuckets.ItemsSource = AllBuckets;
                this.cmbAllBuckets.SelectedItem = AllBuckets[0];
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message);
            }
        }

        private void InitializeMembers(string planId)
        {
            try
            {
                // Clearing first empties the combo bound to the old instance, as in
                // InitializeBuckets.
                AllMembers.Clear();
                IEnumerable<UserDetails> allUsers = TaskApi.GetProjectUsers(planId);
                // Any failure in this method, including a null user list, is only logged;
                // InitializeBuckets also shows a message box.
                if (allUsers.Count() == 0)
                {
                    return;
                }
                string userId = "";
                AllMembers = new ObservableCollection<UserDetails>(allUsers.ToList());
                this.cmbAllMembers.ItemsSource = AllMembers;
                // The first member is a fallback selection. The steps below try to replace it with
                // the signed-in user.
                this.cmbAllMembers.SelectedItem = AllMembers[0];
                CurrentUserDetails cud = TaskApi.GetCurrentUserDetails();
                if (cud == null)
                {
                    return;
                }
                // The current user's Id is looked up again to obtain its ExternalId, which is the
                // key members are matched on.
                IEnumerable<UserDetails> currentUser = TaskApi.GetUserDetails(new List<string> { cud.Id });
                if (currentUser == null || currentUser.Count() == 0)
                {
                    return;
                }
                userId = currentUser.FirstOrDefault().ExternalId;
                // If the signed-in user is not a member of this plan, the first member stays
                // selected.
                if (!AllMembers.Any(a => a.ExternalId.Equals(userId)))
                {
                    return;
                }
                UserDetails ud = AllMembers.FirstOrDefault(a => a.ExternalId.Equals(userId));
                if (ud != null)
                {
                    this.cmbAllMembers.SelectedItem = ud;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Builds the plan's six labelled categories. When oldCategories has entries, each new
        /// category takes the checked state of the old one at the same position, so switching plans
        /// keeps which slots were ticked.
        /// </summary>
        private ObservableCollection<TaskCategory> GetCategories(string planId, ObservableCollection<TaskCategory> oldCategories = null)
        {
            ObservableCollection<TaskCategory> newCategories = new ObservableCollection<TaskCategory>();
            try
            {
                ProjectDetails Details = TaskApi.GetProjectDetails(planId);
                // Null details yield an empty list, and callers decide whether to keep their
                // existing categories.
                if (Details != null)
                {
                    // Slot order is fixed: index 0 to 5 of Details.Categories become category 1 to
                    // 6, each with its own constant Id, Map and brush. Only the display name comes
                    // from the plan.
                    newCategories.Clear();
                    // Details.Categories needs at least six names, and a non-empty oldCategories
                    // needs six entries. A shorter list throws on indexing, which the catch logs
                    // and shows, and the slots added before that point are still returned.
                    newCategories.Add(new TaskCategory()
                    {
                        Id = TaskCategories.NPCategory1ID,
                        Map = TaskCategories.NPCategory1,
                        Name = Details.Categories[0],
                        Status = (oldCategories != null && oldCategories.Count > 0) ? oldCategories[0].Status : false,
                        BgColor = new SolidColorBrush(Color.FromRgb(240, 0, 255))
                    });
                    newCategories.Add(new TaskCategory()
                    {
                        Id = TaskCategories.NPCategory2ID,
                        Map = TaskCategories.NPCategory2,
                        Name = Details.Categories[1],
                        Status = (oldCategories != null && oldCategories.Count > 0) ? oldCategories[1].Status : false,
                        BgColor = new SolidColorBrush(Color.FromRgb(255, 72, 0))
                    });
                    newCategories.Add(new TaskCategory()
                    {
                        Id = TaskCategories.NPCategory3ID,
                        Map = TaskCategories.NPCategory3,
                        Name = Details.Categories[2],
                        Status = (oldCategories != null && oldCategories.Count > 0) ? oldCategories[2].Status : false,
                        BgColor = new SolidColorBrush(Color.FromRgb(255, 162, 0))
                    });
                    newCategories.Add(new TaskCategory()
                    {
                        Id = TaskCategories.NPCategory4ID,
                        Map = TaskCategories.NPCategory4,
                        Name = Details.Categories[3],
                        Status = (oldCategories != null && oldCategories.Count > 0) ? oldCategories[3].Status : false,
                        BgColor = new SolidColorBrush(Color.FromRgb(182, 223, 3))
                    });
                    newCategories.Add(new TaskCategory()
                    {
                        Id = TaskCategories.NPCategory5ID,
                        Map = TaskCategories.NPCategory5,
                        Name = Details.Categories[4],
                        Status = (oldCategories != null && oldCategories.Count > 0) ? oldCategories[4].Status : false,
                        BgColor = new SolidColorBrush(Color.FromRgb(1, 171, 153))
                    });
                    newCategories.Add(new TaskCategory()
                    {
                        Id = TaskCategories.NPCategory6ID,
                        Map = TaskCategories.NPCategory6,
                        Name = Details.Categories[5],
                        Status = (oldCategories != null && oldCategories.Count > 0) ? oldCategories[5].Status : false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0, 222, 255))
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message,"Error",MessageBoxButton.OK,MessageBoxImage.Error);
            }
            // Callers receive the list even after a caught exception, possibly empty or partly
            // filled.
            return newCategories;
        }

        /// <summary>
        /// Initializes grid
        /// </summary>
        public void InitializeGrid()
        {
            // Rebuilds every row from the source items, so edits made to earlier rows are
            // discarded.
            PlannerTasks.Clear();
            foreach (MailItem mi in AllMailItems)
            {
                PlannerTask newWrapper = new PlannerTask();
                newWrapper.ID = mi.EntryID;
                newWrapper.TaskWrapper.title = mi.Subject;
                // Defaults come from the first loaded member, plan and bucket, not from the
                // current combo selections.
                newWrapper.TaskWrapper.assignedTo = AllMembers?.FirstOrDefault()?.ExternalId;
                newWrapper.TaskWrapper.planId = AllPlans?.FirstOrDefault()?.PlanId;
                newWrapper.TaskWrapper.bucketId = AllBuckets?.FirstOrDefault()?.id;
                newWrapper.TaskDetailsWrapper.Notes = mi.Body;
                // Categories are fetched per row, so each row makes its own GetProjectDetails call
                // for the same plan.
                ObservableCollection<TaskCategory> tcs = GetCategories(newWrapper.TaskWrapper.planId);
                // An empty result keeps whatever categories a new PlannerTask starts with.
                if (tcs.Count > 0)
                {
                    newWrapper.Categories = tcs;
                }
                PlannerTasks.Add(newWrapper);
            }
            foreach (TaskItem ti in AllTaskItems)
            {
                PlannerTask newWrapper = new PlannerTask();
                newWrapper.ID = ti.EntryID;
                newWrapper.TaskWrapper.title = ti.Subject;
                newWrapper.TaskWrapper.assignedTo = AllMembers?.FirstOrDefault()?.ExternalId;
                newWrapper.TaskWrapper.planId = AllPlans?.FirstOrDefault()?.PlanId;
                newWrapper.TaskWrapper.bucketId = AllBuckets?.FirstOrDefault()?.id;

                // Maps Outlook progress to the wrapper's 1, 2 or 3; 3 is what PostMailForUpdates
                // treats as completed. Branches are tried in order and each ORs percent with
                // status, so the first hit wins. For example, 40% with status not started gives 1,
                // and 100% with status in progress gives 2.
                if (ti.PercentComplete == 0 || ti.Status == OlTaskStatus.olTaskNotStarted)
                {
                    newWrapper.TaskWrapper.percentComplete = 1;
                }
                else if ((ti.PercentComplete > 0 && ti.PercentComplete < 100) || ti.Status == OlTaskStatus.olTaskInProgress)
                {
                    newWrapper.TaskWrapper.percentComplete = 2;
                }
                else if (ti.PercentComplete == 100 || ti.Status == OlTaskStatus.olTaskComplete)
                {
                    newWrapper.TaskWrapper.percentComplete = 3;
                }
                // Dates equal to the compared value are not copied, leaving the wrapper's start
                // and due dates unset.
                if (ti.StartDate != new DateTime(4501, 01, 01))
                {
                    newWrapper.TaskWrapper.startDateTime = ti.StartDate;
                }
                if (ti.DueDate != new DateTime(4501, 01, 01))
                {
                    newWrapper.TaskWrapper.dueDateTime = ti.DueDate;
                }

                newWrapper.TaskDetailsWrapper.Notes = ti.Body;
                ObservableCollection<TaskCategory> tcs = GetCategories(newWrapper.TaskWrapper.planId);
                if (tcs.Count > 0)
                {
                    newWrapper.Categories = tcs;
                }
                PlannerTasks.Add(newWrapper);
            }
            // Selecting the first row fires lvTaskTitle_SelectionChanged, which puts that row into
            // the details grid.
            if (PlannerTasks.Count > 0)
            {
                lvTaskTitle.ItemsSource = PlannerTasks;
                lvTaskTitle.SelectedItem = PlannerTasks[0];
            }
            // Hiding the bar here ends the loading state begun in MetroWindow_Loaded.
            ShowProgressBar(false);
        }
        private void cmbAllPlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Plan plan = cmbAllPlans.SelectedItem as Plan;
            // A missing selection, such as while the plans source is being replaced, is ignored.
            if (plan is null || string.IsNullOrEmpty(plan.PlanId))
            {
                return;
            }
            InitializeBuckets(plan.PlanId);
            InitializeMembers(plan.PlanId);
            // Only the task currently shown in the grid gets categories for the new plan. Other
            // rows keep theirs, and checked states carry over by slot position.
            var nw = gridMain.DataContext as PlannerTask;
            if (nw != null)
            {
                nw.Categories = GetCategories(plan.PlanId, nw.Categories);
            }
        }

        private void lvTaskTitle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PlannerTask nw = lvTaskTitle.SelectedItem as PlannerTask;
            // A null selection returns early, leaving the previous row in the details grid.
            if (nw is null)
            {
                return;
            }
            gridMain.DataContext = nw;
        }

        private void btnAssign_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Keeps start no later than due. When due is empty, or start moves past it, due follows
        /// start: start day 10 with due day 5 gives due day 10. That assignment raises
        /// dtpDueDate_SelectedDateChanged, which finds the dates equal and stops.
        /// </summary>
        private void dtpStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dtpDueDate.SelectedDate is null || (dtpStartDate.SelectedDate is not null && dtpStartDate.SelectedDate.Value > dtpDueDate.SelectedDate.Value))
            {
                dtpDueDate.SelectedDate = dtpStartDate.SelectedDate;
            }
        }

        /// <summary>
        /// The mirror rule applies only when both dates are set: a due date before start pulls
        /// start back to it, so start day 10 with due day 3 gives start day 3.
        /// </summary>
        private void dtpDueDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((dtpStartDate.SelectedDate is not null && dtpDueDate.SelectedDate is not null) && dtpDueDate.SelectedDate.Value < dtpStartDate.SelectedDate.Value)
            {
                dtpStartDate.SelectedDate = dtpDueDate.SelectedDate;
            }
        }

        /// <summary>
        /// Shows or hides progress bar
        /// </summary>
        /// <param name="status">show or hide</param>
        private void ShowProgressBar(bool status)
        {
            // Visibility is changed only when it differs from what is currently shown.
            if (status && !progressBar.IsVisible)
            {
                this.progressBar.Visibility = Visibility.Visible;
            }
            else if (!status && progressBar.IsVisible)
            {
                this.progressBar.Visibility = Visibility.Collapsed;
            }
        }
        #endregion
        #region " BUTTON EVENTS "
        /// <summary>
        /// Create tasks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void btnCreateTasks_Click(object sender, RoutedEventArgs e)
        {
            MetroWindow metroWindow = this;
            if (metroWindow is null)
            {
                return;
            }

            // The dialog cannot be cancelled while uploading. It only becomes cancellable if an
            // error is caught below.
            var controller = await metroWindow.ShowProgressAsync(PlannerAddInResources.CreateTasksButtonContent, AppMessages.CreateTasks, false, null);
            try
            {
                controller.SetIndeterminate();
                // The awaited delay yields the UI thread before AddNewTask occupies it.
                await Task.Delay(1000);
                await Task.Run(() =>
                {
                    // AddNewTask runs on the UI thread at Send priority because it works with
                    // Outlook items and the progress controller. The worker task only waits on it,
                    // so the UI is busy for the whole upload.
                    Dispatcher.Invoke(() =>
                    {
                        AddNewTask(controller);
                    }, System.Windows.Threading.DispatcherPriority.Send);
                });

                // Reached whenever AddNewTask returns; per-row failures are reported inside it and
                // do not prevent the close.
                controller.SetTitle("");
                controller.SetMessage(AppMessages.UploadingCompleted);

                await Task.Delay(500);
                await controller.CloseAsync();
                // The window closes after every row has been processed, whether or not each one
                // uploaded.
                this.Close();
            }
            catch (Exception ex)
            {
                controller.SetCancelable(true); //allow the user to close the dialog
                // The Canceled handler closes the dialog, while the window itself stays open for
                // another attempt.
                controller.Canceled += this.Controller_Canceled;
                controller.SetTitle("Error");
                controller.SetMessage(ex.Message);

                Log.Error(ex);
            }
        }

        /// <summary>
        /// Uploads rows in list order. Each row has its own try, so one failure is shown on the
        /// dialog and the loop moves on.
        /// </summary>
        private void AddNewTask(ProgressDialogController controller)
        {
            foreach (PlannerTask pw in PlannerTasks)
            {
                try
                {
                    // A row ID is its source item's EntryID, and one of the two lists is always
                    // empty, so at most one lookup finds an item. That item decides which
                    // write-back branch runs.
                    TaskItem ti = AllTaskItems?.Where(a => a.EntryID.Equals(pw.ID))?.FirstOrDefault();
                    MailItem mi = AllMailItems?.Where(a => a.EntryID.Equals(pw.ID))?.FirstOrDefault();
                    // A null result counts as a failed upload and skips every follow-up step for
                    // this row.
                    AddTaskResult newWrapper = TaskApi.AddTask(pw.TaskWrapper);
                    if (newWrapper != null)
                    {
                        controller.SetMessage(string.Format(AppMessages.UploadedTask, pw.TaskWrapper.title));
                        // The comment and Cc mails use the item as first returned, before notes or
                        // categories are added.
                        PostMailForUpdates(newWrapper.CurrentItem, pw.TaskWrapper.assignedTo);
                        // Details are updated only when there are notes or checklist entries to
                        // send.
                        if (!string.IsNullOrEmpty(pw.TaskDetailsWrapper?.Notes) || pw.Checklist?.Count > 0)
                        {
                            TaskDetails td = new TaskDetails();
                            td.Id = newWrapper.CurrentItem.id;
                            if (!string.IsNullOrEmpty(pw.TaskDetailsWrapper?.Notes))
                            {
                                td.Notes = pw.TaskDetailsWrapper?.Notes;
                            }
                            if (pw.Checklist != null && pw.Checklist.Count > 0)
                            {
                                td.Checklist = GetChecklistUiValue(newWrapper.CurrentItem.id, pw.Checklist.ToList());
                            }
                            
                            // Each update that returns an item replaces CurrentItem, so the
                            // category update and the Outlook write-back start from the latest
                            // item the service returned.
                            AddTaskResult addResult = TaskApi.UpdateTaskDetails(newWrapper.CurrentDetailsItem, td, newWrapper.CurrentItem);
                            if (addResult != null && addResult.CurrentItem != null)
                            {
                                newWrapper.CurrentItem = addResult.CurrentItem;
                            }
                            controller.SetMessage(string.Format(AppMessages.UpdatedTaskDetail, pw.TaskWrapper.title));
                        }
                        // Only checked categories are applied, as ints. An empty set sends no
                        // category update.
                        var lstCatItem = pw.Categories?.Where(a => a.Status == true)?.Select(item => Convert.ToInt32(item.Id)).ToList();
                        if (lstCatItem?.Count > 0)
                        {
                            TaskWrapper tw = new TaskWrapper();
                            // The update starts from a clone of the created task with only
                            // appliedCategories changed.
                            tw = newWrapper.CurrentItem.CloneTaskWrapper();
                            tw.appliedCategories = lstCatItem;
                            AddTaskResult updateResult = TaskApi.UpdateTask(newWrapper.CurrentItem, tw);
                            if (updateResult != null && updateResult.CurrentItem != null)
                            {
                                newWrapper.CurrentItem = updateResult.CurrentItem;
                            }
                        }
                        if (ti != null)
                        {
                            // For a source task item, the Outlook task is retyped, refilled from
                            // the created Planner task, and saved.
                            ti.MessageClass = MessageClassString.TaskMessageClass;
                            Sync.SetTaskItemUsingWrapper(ti, newWrapper.CurrentItem);
                            ti.Save();
                        }
                        if (mi != null)
                        {
                            // The upload needs a plan with a group id and the attach setting
                            // turned on. Otherwise the mail is only linked through its
                            // user-defined field.
                            Plan p = AllPlans.Where(a => a.PlanId.Equals(newWrapper.CurrentItem.planId)).FirstOrDefault();
                            if(p != null && !string.IsNullOrEmpty(p.GroupId) && PlannerAddIn.BE.ProductSetting.AttachEmailAsAttachmentInTask)
                            {
                                // This call is async void and is not awaited, so the loop goes on
                                // while the upload runs. Its failures show their own message box.
                                AttachMailAsAttachmentInTask(mi, newWrapper.CurrentItem.id, p.GroupId);
                            }

                            mi.MessageClass = Properties.Resources.mail_messageclass;
                            // The user-defined field holds JSON mapping each plan id to the task
                            // ids created from this mail. For example, {P1:[T1]} plus task T2 in
                            // P1 gives {P1:[T1,T2]}, and a task in P2 adds key P2 with [T2]. A key
                            // with a null list is left as it is.
                            Dictionary<string, List<string>> newUdf = mi.GetListString(PlannerAddIn.BE.ProductSetting.UserDefinedField_Id);
                            if (newUdf.Count == 0 || !newUdf.ContainsKey(newWrapper.CurrentItem.planId))
                            {
                                newUdf.Add(newWrapper.CurrentItem.planId, new List<string> { newWrapper.CurrentItem.id });
                            }
                            else if (newUdf[newWrapper.CurrentItem.planId] != null)
                            {
                                newUdf[newWrapper.CurrentItem.planId].Add(newWrapper.CurrentItem.id);
                            }
                            mi.SetString(PlannerAddIn.BE.ProductSetting.UserDefinedField_Id, JsonConvert.SerializeObject(newUdf));
                            mi.Save();
                            // A copy in the account's Tasks folder is made only for mail items,
                            // when an assignee was chosen, the service reports the assignee as the
                            // creator, and an account is known.
                            if (!string.IsNullOrEmpty(pw.TaskWrapper.assignedTo) && newWrapper.CurrentItem.assignedTo.Equals(newWrapper.CurrentItem.createdBy) && ti == null && this.OutlookAccount != null)
                            {
                                TaskItem newTi = this.OutlookAccount.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderTasks).Items.Add(OlItemType.olTaskItem) as TaskItem;
                                if (newTi != null)
                                {
                                    newTi.MessageClass = MessageClassString.TaskMessageClass;
                                    Sync.SetTaskItemUsingWrapper(newTi, newWrapper.CurrentItem);
                                    newTi.Save();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Rows the service rejected are reported by title, and their source
                        // Outlook item is left untouched.
                        controller.SetMessage(string.Format(AppMessages.FailedToUploadTask, pw.TaskWrapper.title));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // The message names the row and the exception. The Outlook item may already be
                    // partly updated, depending on which step threw.
                    controller.SetMessage(string.Format(AppMessages.FailedToUploadTaskException, pw.TaskWrapper.title, ex.Message));
                }
            }
        }

        /// <summary>
        /// Converts checklist rows into the dictionary keyed by item id that UpdateTaskDetails
        /// receives.
        /// </summary>
        private Dictionary<string, Checklist> GetChecklistUiValue(string taskId, List<TaskChecklist> ckList)
        {
            Dictionary<string, Checklist> newCheckLists = new Dictionary<string, Checklist>();
            // Rows without an order hint get a fixed prefix plus one character. Its code starts at
            // 122 and drops by one per row, so later rows get lower hints. Rows with their own
            // hint still use up a code.
            int i = 122;
            foreach (var item in ckList)
            {
                // Rows without an id get a new GUID, which is also written back onto the row.
                // Duplicate ids make Add throw, and the caller's per-row catch reports that.
                item.Id = (string.IsNullOrEmpty(item.Id)) ? Guid.NewGuid().ToString() : item.Id;
                Checklist ck = new Checklist()
                {
                    Title = item.Name,
                    Completed = item.Status,
                    Id = item.Id,
                    TaskId = taskId,
                    OrderHint = (!string.IsNullOrEmpty(item.OrderHint)) ? item.OrderHint : $"8586315149{(char)i}"
                };
                newCheckLists.Add(item.Id, ck);
                i--;
            }
            return newCheckLists;
        }

        private void Controller_Canceled(object sender, EventArgs e)
        {
            ProgressDialogController controller = sender as ProgressDialogController;
            if (controller is not null)
            {
                // CloseAsync is not awaited; the handler only starts the close.
                controller.CloseAsync();
            }
        }

        private async void AttachMailAsAttachmentInTask(MailItem MailItemToConvert, string taskId, string groupId)
        {
            Log.Info($"{taskId} => {groupId}");
            // Without both ids, nothing is saved or uploaded.
            if(!string.IsNullOrEmpty(taskId) && !string.IsNullOrEmpty(groupId))
            {
                try
                {
                    // The temporary .msg file is written beside the add-in assembly, using a
                    // folder prefix derived from its location.
                    string folderPath = System.Reflection.Assembly.GetExecutingAssembly().Location.TrimEnd($@"{System.Reflection.Assembly.GetExecutingAssembly().GetName().Name}.dll".ToArray());
                    
                    string fileName = MailItemToConvert.Subject;
                    string invalid = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
                    foreach (char c in invalid)
                    {
                        fileName = fileName.Replace(c.ToString(), "");
                    }
                    // After invalid characters are stripped, anything outside letters, digits,
                    // underscore and hyphen is dropped too, spaces included. A subject such as "Q3
                    // report: final" becomes "Q3reportfinal".
                    fileName = Regex.Replace(fileName, @"[^0-9a-zA-Z_-]+", "");
                    // A timestamp down to milliseconds keeps names from repeated subjects apart.
                    // The same name is later used to find the uploaded attachment.
                    fileName = string.Join("_", fileName.Split(' ').Take(10).ToArray()) + "_" + System.DateTime.Now.ToString("MM-dd-yyyy-hh-mm-ss-fff");
                    MailItemToConvert.SaveAs(folderPath + fileName + ".msg", OlSaveAsType.olMSG);
                    if (System.IO.File.Exists(folderPath + fileName + ".msg"))
                    {
                        // Only the upload runs on a worker thread; the SaveAs above runs on the
                        // calling thread.
                        var newWrapper = await Task.Run(() => TaskApi.UploadTaskAttachment(folderPath + fileName + ".msg", taskId, groupId));
                        // Success means the returned task details list an attachment whose name
                        // equals this file name exactly.
                        if(newWrapper is null || newWrapper.UpdatedTaskDetails is null || newWrapper.UpdatedTaskDetails.Attachments is null || newWrapper.UpdatedTaskDetails.Attachments.Count == 0 || !newWrapper.UpdatedTaskDetails.Attachments.Any(a => a.Name.Equals(fileName + ".msg")))
                        {
                            Log.Error($"Failed to upload mail as attachment file against the task [{taskId}]");
                            MessageBox.Show($"Failed to upload mail as attachment file against the task [{taskId}]", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        // The temporary file is deleted whether or not the attachment was found,
                        // but not when an exception skips this line.
                        System.IO.File.Delete(folderPath + fileName + ".msg");
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void PostMailForUpdates(TaskWrapper tw, string assignedToId)
        {
            try
            {
                if (tw is null)
                {
                    return;
                }
                //send mail to assignedto
                if (!string.IsNullOrEmpty(assignedToId))
                {
                    // The assignee is matched against the members loaded for the current plan. An
                    // id not among them posts no assignment comment.
                    UserDetails ud = AllMembers.Where(a => a.ExternalId.Equals(assignedToId)).FirstOrDefault();
                    if (ud != null)
                    {
                        PostMail("Task has been created and assigned to " + ud.DisplayName, tw);
                    }
                }
                // A task created already completed (percentComplete 3) gets a second comment.
                if (tw.percentComplete == 3)
                {
                    PostMail("Task has been completed", tw);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        private void PostMail(string subject, TaskWrapper tw)
        {
            // Nothing is posted or mailed unless a subject is given and the web settings provide
            // both a URL prefix and a display name.
            if (!string.IsNullOrEmpty(subject) && TaskApi.WebSetting is not null && !string.IsNullOrEmpty(TaskApi.WebSetting.UrlPrefix) && !string.IsNullOrEmpty(TaskApi.WebSetting.DisplayName))
            {
                // Title and subject are HTML-encoded, while the task id goes into the link as it
                // is.
                string bodyContent = string.Format("<br>Open Task using this link <a href='{0}/Home/Task/{1}' target='_blank'>{2}</a><br> Reset password at your portal then try again. <br> Subject: {3}", new object[]
                {
                    TaskApi.WebSetting.UrlPrefix,
                    tw.id,
                    System.Net.WebUtility.HtmlEncode(tw.title),
                    System.Net.WebUtility.HtmlEncode(subject)
                });
                Comment c = new Comment()
                {
                    autoGenerated = false,
                    taskId = tw.id,
                    newPost = new Post
                    {
                        From = new Recipient()
                        {
                            EmailAddress = new EmailAddress()
                            {
                                Name = TaskApi.WebSetting.DisplayName
                            }
                        },
                        LastModifiedDateTime = DateTime.Now,
                        Body = new MailBody()
                        {
                            Content = bodyContent,
                            ContentType = "html"
                        }
                    }
                };
                // The same HTML body goes to the task as a comment and then, through SendMailToCc,
                // to each Cc address, with the task title as the mail subject.
                TaskApi.PostComment(c);
                this.SendMailToCc(tw.title, bodyContent);
            }
        }

        #region [ Cc REGION ]
        /// <summary>
        /// Re-fetches plans and selects the first one, which raises cmbAllPlans_SelectionChanged to
        /// reload buckets, members and the shown task's categories.
        /// </summary>
        private async void hyperlinkRefreshPlan_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                ShowProgressBar(true);
                // Clearing the bound instance empties the combo while the fetch runs.
                AllPlans.Clear();
                List<Plan> allPlans = await Task.Run(() => TaskApi.GetAllPlans(true));
                if (allPlans is null || allPlans.Count == 0)
                {
                    ShowProgressBar(false);
                    return;
                }
                this.AllPlans = new ObservableCollection<Plan>(allPlans);
                this.cmbAllPlans.ItemsSource = null;
                this.cmbAllPlans.ItemsSource = this.AllPlans;
                this.cmbAllPlans.SelectedItem = this.AllPlans[0];
                ShowProgressBar(false);
            }
            catch (Exception ex)
            {
                ShowProgressBar(false);
                Log.Error(ex);
                MessageBox.Show(ex.Message);
            }
        }

        private void ckAttachEmailAsAttachment_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // Writes the checkbox state to the shared setting. Convert.ToBoolean of a null
            // IsChecked is false in both tests, so an indeterminate box leaves the setting
            // unchanged.
            if (Convert.ToBoolean(cb.IsChecked))
            {
                PlannerAddIn.BE.ProductSetting.AttachEmailAsAttachmentInTask = true;
            }
            else if (Convert.ToBoolean(!cb.IsChecked))
            {
                PlannerAddIn.BE.ProductSetting.AttachEmailAsAttachmentInTask = false;
            }
        }

        private void tbAddCc_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.tbAddCc.Text))
            {
                // Filtering runs over a copy of the members, so the default view of the shared
                // collection is not filtered.
                ICollectionView view = CollectionViewSource.GetDefaultView(AllMembers.ToList());
                view.Filter = CcFilter;
                List<UserDetails> allFilteredMembers = view.Cast<UserDetails>().ToList();
                // The popup opens even when nothing matches, showing an empty list.
                popUpCcSuggestions.IsOpen = true;
                lvFilteredCc.Items.Clear();
                if (allFilteredMembers.Count > 0)
                {
                    foreach (var f in allFilteredMembers)
                    {
                        lvFilteredCc.Items.Add(f);
                    }
                }
            }
            else
            {
                this.popUpCcSuggestions.IsOpen = false;
            }
            // Any edit hides the invalid-address popup until Enter is pressed again.
            this.popUpCcErrorMessage.IsOpen = false;
        }

        private void tbAddCc_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (!string.IsNullOrEmpty(this.tbAddCc.Text))
                {
                    this.popUpCcErrorMessage.IsOpen = false;
                    // The pattern is not anchored, so the text passes when any part of it has an
                    // address shape. The trimmed text is then stored as typed.
                    if (Regex.IsMatch(this.tbAddCc.Text.Trim(), @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*"))
                    {
                        // An address already in the list is not added twice, and the box is
                        // cleared either way.
                        if (!this.lvSelectedCc.Items.Contains(this.tbAddCc.Text.Trim()))
                        {
                            this.lvSelectedCc.Items.Add(this.tbAddCc.Text.Trim());
                        }
                        this.tbAddCc.Clear();
                    }
                    else
                    {
                        this.popUpCcErrorMessage.IsOpen = true;
                    }
                }
                else
                {
                    this.popUpCcErrorMessage.IsOpen = true;
                }
            }
            if (e.Key == Key.Down)
            {
                // Down moves focus into the suggestion list and selects its first entry. The
                // OriginalSource test leaves arrow keys pressed inside the list to the list
                // itself.
                if (lvFilteredCc.Items.Count > 0 && !(e.OriginalSource is ListBoxItem))
                {
                    this.popUpCcErrorMessage.IsOpen = false;
                    // set focus to first item in Items collection of ListBox
                    this.lvFilteredCc.Focus();
                    this.lvFilteredCc.SelectedIndex = 0;
                    var item = this.lvFilteredCc.ItemContainerGenerator.ContainerFromIndex(this.lvFilteredCc.SelectedIndex) as ListBoxItem;
                    item.Focus();
                    // Marking the event handled stops the text box from also acting on the key.
                    e.Handled = true;
                }
            }
        }

        private bool CcFilter(object item)
        {
            var filter = (UserDetails)item;
            // Matching is a case-sensitive substring test on display name or email. Typing ann
            // matches an email containing ann but not a display name Ann Lee.
            return (filter.DisplayName.Contains(this.tbAddCc.Text) || filter.Email.Contains(this.tbAddCc.Text));
        }

        private void lvFilteredCc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var lb = lvFilteredCc.SelectedItem as UserDetails;
            if (lb != null)
            {
                // Setting the text fires tbAddCc_TextChanged, which reopens the suggestions, so
                // the popup is closed afterwards. Focus returns to the box so a following Enter
                // adds the address.
                this.tbAddCc.Text = lb.Email;
                updateSource();
                this.popUpCcSuggestions.IsOpen = false;
                this.tbAddCc.Focus();
                e.Handled = true;
            }
        }

        private void lvFilteredCc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var lb = lvFilteredCc.SelectedItem as UserDetails;
                if (lb != null)
                {
                    // Same steps as the mouse path, triggered by Enter on a highlighted
                    // suggestion.
                    this.tbAddCc.Text = lb.Email;
                    updateSource();
                    this.popUpCcSuggestions.IsOpen = false;
                    this.tbAddCc.Focus();
                }
            }
        }

        private void updateSource()
        {
            // Pushes any binding on the window's Text or ItemsSource property to its source. Each
            // is null-checked because an unbound property has no binding expression.
            if (this.GetBindingExpression(TextBox.TextProperty) != null)
            {
                this.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            }
            if (this.GetBindingExpression(ItemsControl.ItemsSourceProperty) != null)
            {
                this.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
            }
        }

        private void iconRemoveSelectedCc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            MahApps.Metro.Controls.PackIconMaterial iconRemoveSelectedCc = sender as MahApps.Metro.Controls.PackIconMaterial;
            if (iconRemoveSelectedCc is null || iconRemoveSelectedCc.DataContext is null)
            {
                return;
            }
            // Each selected Cc row's data context is its address string, so removing by that value
            // deletes the row.
            this.lvSelectedCc.Items.Remove(iconRemoveSelectedCc.DataContext);
        }

        private void SendMailToCc(string subject, string body)
        {
            if (this.lvSelectedCc is null && this.lvSelectedCc.Items.Count == 0)
            {
                return;
            }
            // Sends one separate high-importance mail per address, so recipients do not see each
            // other.
            foreach (var Cc in this.lvSelectedCc.Items)
            {
                MailItem mi = ThisAddIn.AddIn.Application.CreateItem(OlItemType.olMailItem) as MailItem;
                mi.Subject = subject;
                mi.BodyFormat = OlBodyFormat.olFormatHTML;
                // The body is wrapped in a styled body element to set the font.
                mi.HTMLBody = @"<body style='font-size:11pt;font-family:""Calibri"",sans-serif'>" + body + @"</body>";
                if (ThisAddIn.AddIn.MappedOutlookAccount != null)
                {
                    // Without a mapped account, Outlook's default sending account is used.
                    mi.SendUsingAccount = ThisAddIn.AddIn.MappedOutlookAccount;
                }
                // The list holds the address strings added in tbAddCc_PreviewKeyDown, so ToString
                // gives the address.
                mi.To = Cc.ToString();
                mi.Importance = OlImportance.olImportanceHigh;
                mi.Send();
            }
        }
        #endregion
        #region [ CkList ]
        private void listCkList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!e.Handled)
            {
                // Marks the wheel event handled and raises a copy on the parent, so scrolling over
                // the checklist moves the outer view instead of stopping at the list.
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                eventArg.RoutedEvent = MouseWheelEvent;
                eventArg.Source = sender;
                var parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }

        private void btnCklistPromote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = sender as Button;
                TaskChecklist tc = btn?.DataContext as TaskChecklist;
                if (tc is null || string.IsNullOrEmpty(tc.Name))
                {
                    return;
                }
                // Plan and bucket come from the combos, not from the row's own task.
                Plan p = this.cmbAllPlans.SelectedItem as Plan;
                BucketWrapper b = this.cmbAllBuckets.SelectedItem as BucketWrapper;
                if (p is not null)
                {
                    if (b is not null)
                    {
                        // Creates the Planner task immediately, independent of the create button.
                        // The row is removed from the shown task only when the service returns a
                        // result.
                        AddTaskResult task = TaskApi.AddTask(new TaskWrapper
                        {
                            planId = p.PlanId,
                            bucketId = b.id,
                            title = tc.Name
                        });
                        if (task is null)
                        {
                            MessageBox.Show("Failed to promote task", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            var newWrapper = gridMain.DataContext as PlannerTask;
                            if (newWrapper != null && newWrapper.Checklist.Count > 0)
                            {
                                newWrapper.Checklist.Remove(tc);
                            }

                        }

                    }
                    else
                    {
                        MessageBox.Show("Please select bucket", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    MessageBox.Show("Please select plan", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCklistDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btn = sender as Button;
                if (btn is null || btn.DataContext is null)
                {
                    return;
                }
                TaskChecklist tc = btn.DataContext as TaskChecklist;
                if (tc is null || string.IsNullOrEmpty(tc.Name))
                {
                    return;
                }
                // Removal changes only the local checklist; nothing is sent to the service.
                var newWrapper = gridMain.DataContext as PlannerTask;
                if (newWrapper != null && newWrapper.Checklist.Count > 0)
                {
                    newWrapper.Checklist.Remove(tc);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        private void btnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Button btnDeleteTask = sender as Button;
                if (btnDeleteTask is null && string.IsNullOrEmpty(btnDeleteTask.Tag.ToString()))
                {
                    return;
                }
                // The button's Tag carries the row ID, which is the source item's EntryID.
                PlannerTask deletedTask = PlannerTasks.Where(a => a.ID.Equals(btnDeleteTask.Tag.ToString())).FirstOrDefault();
                if (deletedTask is not null)
                {
                    PlannerTasks.Remove(deletedTask);
                    // Selecting the first remaining row keeps the details grid on a row still in
                    // the list. When none remain, nothing is selected and the grid keeps its
                    // previous data context.
                    if (PlannerTasks.Count > 0)
                    {
                        lvTaskTitle.SelectedItem = PlannerTasks[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #endregion


    }
}
