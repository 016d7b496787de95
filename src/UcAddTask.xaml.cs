/*
 * Lets the user create a remote task from Outlook, either from scratch or from a mail or Outlook
 * task, and writes the result back to Outlook. On load the control fetches plans. Selecting a plan
 * starts three unawaited async loads for buckets, members and categories, and the progress bar
 * stays up until the member load finishes. The add button validates the form and shows a progress
 * dialog. It then hands AddNewTask to the UI thread through a worker task and Dispatcher.Invoke.
 * AddNewTask creates the task and applies details, categories, Outlook write-backs and link
 * records in sequence, reading the field collections and control state filled by the load methods.
 */
using log4net;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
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
using System.Windows.Threading;
using Exception = System.Exception;
#nullable disable
namespace PlannerAddIn;

public partial class UcAddTask : UserControl
{
  /// <summary>
  /// One logger per type; every caught exception in this control is written here before being shown
  /// or swallowed.
  /// </summary>
  private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
  /// <summary>
  /// Set only by the first constructor. When non-null, AddNewTask updates this existing Outlook
  /// task and raises PlannerTaskAdded instead of creating a new Outlook task.
  /// </summary>
  private readonly Microsoft.Office.Interop.Outlook.TaskItem _taskItem;
  /// <summary>
  /// Outlook task being converted. Its status overrides the chosen progress, and after creation it
  /// is rewritten from the new task and saved.
  /// </summary>
  private Microsoft.Office.Interop.Outlook.TaskItem _taskItemToConvert;
  /// <summary>
  /// Mail being converted. After creation it is uploaded as a .msg attachment and tagged with a
  /// JSON map from plan id to created task ids.
  /// </summary>
  private MailItem _mailItemToConvert;
  private readonly Microsoft.Office.Interop.Outlook.Account _outlookAccount;
  /// <summary>
  /// Every constructor creates these collections before InitializeComponent, so the handlers and
  /// AddNewTask never see them null even before any load finishes.
  /// </summary>
  private ObservableCollection<Plan> _allPlans;
  private IEnumerable<BucketWrapper> _allBuckets;
  private List<UserDetails> _allMembers;
  private ObservableCollection<TaskCategory> _allCategories;
  private ObservableCollection<TaskChecklist> _ckList;
  /// <summary>
  /// Plan to preselect when the plan list loads; when it is empty or not in the list, the first
  /// plan is selected instead.
  /// </summary>
  private string _targetPlanId;
  /// <summary>
  /// When set, the created task is recorded with LinkSetting.Save as a child of ParentTaskId within
  /// the TreeId group.
  /// </summary>
  private LinkSetting _linkSettingValue;

  /// <summary>
  /// Raised only in the branch where an existing TaskItem is updated because the new task is
  /// assigned to its creator.
  /// </summary>
  public event PlannerTaskAddDelegate PlannerTaskAdded;

  private Microsoft.Office.Interop.Outlook.TaskItem TaskItem
  {
    get => this._taskItem;
  }

  private Microsoft.Office.Interop.Outlook.TaskItem TaskItemToConvert
  {
    get => this._taskItemToConvert;
    set => this._taskItemToConvert = value;
  }

  private MailItem MailItemToConvert
  {
    get => this._mailItemToConvert;
    set => this._mailItemToConvert = value;
  }

  private Microsoft.Office.Interop.Outlook.Account OutlookAccount
  {
    get => this._outlookAccount;
  }

  private List<int> PlannerCategories
  {
    get
    {
      // Gives the zero-based positions of the checked categories, matching the fixed six-entry
      // order built in InitializeCategories. For example, with category2 and category5 checked it
      // returns [1, 4], which AddNewTask sends as appliedCategories.
      return this._allCategories.Where(category => category.Status).Select(item => this._allCategories.IndexOf(item)).ToList();
    }
  }

  private string TargetPlanId
  {
    get => this._targetPlanId;
    set => this._targetPlanId = value;
  }

  private LinkSetting _linkSetting
  {
    get => this._linkSettingValue;
    set => this._linkSettingValue = value;
  }

  /// <summary>
  /// Used for an existing Outlook task. No account is set here, so AddNewTask never takes the
  /// branch that creates a new Outlook task item.
  /// </summary>
  public UcAddTask(Microsoft.Office.Interop.Outlook.TaskItem taskItem)
  {
    this._allPlans = new ObservableCollection<Plan>();
    this._allBuckets = new List<BucketWrapper>();
    this._allMembers = new List<UserDetails>();
    this._allCategories = new ObservableCollection<TaskCategory>();
    this._ckList = new ObservableCollection<TaskChecklist>();
    this.InitializeComponent();
    this._taskItem = taskItem;
  }

  /// <summary>
  /// Conversion constructor that prefills the form from a mail or Outlook task. The button caption
  /// changes for any non-null item, including types that are neither of these.
  /// </summary>
  public UcAddTask(object targetItem, Microsoft.Office.Interop.Outlook.Account account)
  {
    this._allPlans = new ObservableCollection<Plan>();
    this._allBuckets = new List<BucketWrapper>();
    this._allMembers = new List<UserDetails>();
    this._allCategories = new ObservableCollection<TaskCategory>();
    this._ckList = new ObservableCollection<TaskChecklist>();
    this.InitializeComponent();
    this._outlookAccount = account;
    if (targetItem == null)
      return;
    if (targetItem is MailItem mailItemToConvert)
    {
      this.MailItemToConvert = mailItemToConvert;
      this.tbNewTaskName.Text = this.MailItemToConvert.Subject;
      this.tbDescription.Text = this.MailItemToConvert.Body;
    }
    else if (targetItem is Microsoft.Office.Interop.Outlook.TaskItem taskItemToConvert)
    {
      this.tbNewTaskName.Text = taskItemToConvert.Subject;
      // Only dates that pass the Outlook date check are copied, so the pickers stay empty
      // otherwise.
      if (OutlookItemExtension.IsValidOutlookDate(taskItemToConvert.StartDate))
        this.dtpStartDate.SelectedDate = taskItemToConvert.StartDate;
      if (OutlookItemExtension.IsValidOutlookDate(taskItemToConvert.DueDate))
        this.dtpDueDate.SelectedDate = taskItemToConvert.DueDate;
      this.tbDescription.Text = taskItemToConvert.Body;
      this.TaskItemToConvert = taskItemToConvert;
    }
    this.btnAddNewTask.Content = Properties.Resources.add_sub_and_convert;
  }

  /// <summary>
  /// Opens the form with a plan to preselect. A null or empty id leaves TargetPlanId unset, so the
  /// first plan is chosen.
  /// </summary>
  public UcAddTask(string selectedPlanId, Microsoft.Office.Interop.Outlook.Account account)
  {
    this._allPlans = new ObservableCollection<Plan>();
    this._allBuckets = new List<BucketWrapper>();
    this._allMembers = new List<UserDetails>();
    this._allCategories = new ObservableCollection<TaskCategory>();
    this._ckList = new ObservableCollection<TaskChecklist>();
    this.InitializeComponent();
    this._outlookAccount = account;
    if (string.IsNullOrEmpty(selectedPlanId))
      return;
    this.TargetPlanId = selectedPlanId;
  }

  /// <summary>
  /// Prefills title and description from the caller. A target item that is not a MailItem is
  /// ignored, so nothing is converted.
  /// </summary>
  public UcAddTask(string title, string description, Microsoft.Office.Interop.Outlook.Account account, object targetItem)
  {
    this._allPlans = new ObservableCollection<Plan>();
    this._allBuckets = new List<BucketWrapper>();
    this._allMembers = new List<UserDetails>();
    this._allCategories = new ObservableCollection<TaskCategory>();
    this._ckList = new ObservableCollection<TaskChecklist>();
    this.InitializeComponent();
    this.tbNewTaskName.Text = title;
    this.tbDescription.Text = description;
    this._outlookAccount = account;
    if (targetItem == null || !(targetItem is MailItem))
      return;
    this.MailItemToConvert = targetItem as MailItem;
  }

  /// <summary>
  /// Creates a linked task. The plan dropdown is disabled so the user cannot move the task away
  /// from the preselected plan, provided that plan exists in the loaded list.
  /// </summary>
  public UcAddTask(LinkSetting linkSetting, string selectedPlanId, Microsoft.Office.Interop.Outlook.Account account = null)
  {
    this._allPlans = new ObservableCollection<Plan>();
    this._allBuckets = new List<BucketWrapper>();
    this._allMembers = new List<UserDetails>();
    this._allCategories = new ObservableCollection<TaskCategory>();
    this._ckList = new ObservableCollection<TaskChecklist>();
    this.InitializeComponent();
    this._linkSetting = linkSetting;
    this.TargetPlanId = selectedPlanId;
    this._outlookAccount = account;
    this.ddbtnAllPlans.IsEnabled = false;
  }

  /// <summary>
  /// Runs as async void from UserControl_Loaded, fetching plans off the UI thread with the
  /// non-refresh flag. Setting SelectedItem fires ddbtnAllPlans_SelectionChanged, which leaves
  /// hiding the progress bar to InitializeMembers. The bar is hidden here only when no plans arrive
  /// or the fetch fails.
  /// </summary>
  private async void InitializePlans()
  {
    try
    {
      this._allPlans = await System.Threading.Tasks.Task.Run(() => new ObservableCollection<Plan>(TaskApi.GetAllPlans(false)));
      if (this._allPlans != null && this._allPlans.Count > 0)
      {
        this.ddbtnAllPlans.ItemsSource = null;
        this.ddbtnAllPlans.ItemsSource = this._allPlans;
        // Prefers the requested plan and otherwise takes the first one, so a non-empty list always
        // ends with a selection.
        if (!string.IsNullOrEmpty(this.TargetPlanId) && this._allPlans.Any(a => a.PlanId == this.TargetPlanId))
          this.ddbtnAllPlans.SelectedItem = this._allPlans.Where(a => a.PlanId == this.TargetPlanId).FirstOrDefault();
        else
          this.ddbtnAllPlans.SelectedItem = this._allPlans[0];
      }
      else
        this.ShowProgressBar(false);
    }
    catch (Exception ex)
    {
      this.ShowProgressBar(false);
      UcAddTask.Log.Error(ex);
    }
  }

  private async void InitializeBuckets(Plan selectedPlan)
  {
    try
    {
      // A null plan passes a null id to the service. If the wrapper comes back null, the next line
      // throws and the catch only logs it.
      BucketsWrapper bucketsWrapper = await System.Threading.Tasks.Task.Run(() => TaskApi.GetBuckets(selectedPlan?.PlanId));
      this._allBuckets = bucketsWrapper.Buckets;
      // Reuses the sequence if it is already an array, otherwise copies it, so it is enumerated
      // once for both the check and the binding.
      BucketWrapper[] bucketWrapperArray = this._allBuckets as BucketWrapper[] ?? this._allBuckets?.ToArray();
      // With no buckets the source is cleared, so no bucket is selected and CheckForPrerequisites
      // blocks adding.
      if (this._allBuckets != null && bucketWrapperArray.Any())
      {
        this.ddbtnAllBuckets.ItemsSource = bucketWrapperArray;
        this.ddbtnAllBuckets.SelectedIndex = 0;
      }
      else
        this.ddbtnAllBuckets.ItemsSource = null;
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
    }
  }

  /// <summary>
  /// Resets the assignee, loads the plan's members and rebuilds the assignee context menu from
  /// them. It then preselects the signed-in user when that user is a member. The finally block
  /// hides the progress bar started by the plan selection, whether or not buckets and categories
  /// have finished.
  /// </summary>
  private async void InitializeMembers(Plan selectedPlan)
  {
    try
    {
      if (selectedPlan == null)
        return;
      this.lbAssign.Content = null;
      this.lbAssign.Tag = null;
      this.iconAssign.Kind = PackIconMaterialKind.AccountPlus;
      IEnumerable<UserDetails> projectUsers = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectUsers(selectedPlan.PlanId));
      this._allMembers = projectUsers.ToList();
      // The assignee menu is a resource found by the resource-string key; each item carries the
      // display name as header and ExternalId as tag for MiAssignee_Click.
      if (this.FindResource(Properties.Resources.btnAssign_Tag) is ContextMenu resource)
      {
        resource.Items.Clear();
        foreach (UserDetails allMember in this._allMembers)
        {
          PackIconMaterial packIconMaterial = new PackIconMaterial();
          packIconMaterial.Kind = PackIconMaterialKind.AccountCheck;
          packIconMaterial.Height = 15.0;
          packIconMaterial.Width = 15.0;
          packIconMaterial.HorizontalAlignment = HorizontalAlignment.Center;
          packIconMaterial.VerticalAlignment = VerticalAlignment.Center;
          MenuItem newItem = new MenuItem()
          {
            Header = allMember.DisplayName,
            Tag = allMember.ExternalId,
            Icon = packIconMaterial
          };
          newItem.Click += new RoutedEventHandler(this.MiAssignee_Click);
          resource.Items.Add(newItem);
        }
      }
      if (this._allMembers.Count == 0)
        return;
      // Two lookups are needed: the current user's Id first, then that user's details to get the
      // ExternalId that plan members are keyed by.
      CurrentUserDetails signedInUser = await System.Threading.Tasks.Task.Run(() => TaskApi.GetCurrentUserDetails());
      if (signedInUser == null)
        return;
      IEnumerable<UserDetails> signedInUserDetails = await System.Threading.Tasks.Task.Run(() => TaskApi.GetUserDetails(new List<string>() { signedInUser.Id }));
      if (signedInUserDetails == null || signedInUserDetails.Count() == 0)
        return;
      string userId = signedInUserDetails.FirstOrDefault().ExternalId;
      // If the signed-in user is not a member of this plan, the task stays unassigned.
      if (!this._allMembers.Any(a => a.ExternalId.Equals(userId)))
        return;
      UserDetails signedInMember = this._allMembers.FirstOrDefault(a => a.ExternalId.Equals(userId));
      if (signedInMember != null)
      {
        this.lbAssign.Content = signedInMember.DisplayName;
        this.lbAssign.Tag = signedInMember.ExternalId;
      }
      this.iconAssign.Kind = PackIconMaterialKind.AccountCheck;
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
    }
    finally
    {
      this.ShowProgressBar(false);
    }
  }

  /// <summary>
  /// Builds exactly six categories from projectDetails.Categories[0..5], each unchecked with a
  /// fixed colour. A list with fewer than six names throws, and the error is logged and shown. The
  /// list order defines the indexes PlannerCategories reports.
  /// </summary>
  private async void InitializeCategories(Plan selectedPlan)
  {
    try
    {
      ProjectDetails projectDetails = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectDetails(selectedPlan.PlanId));
      if (projectDetails != null)
      {
        // The same collection instance is reused across plan changes, so it is cleared rather than
        // replaced and both bound views see the new entries.
        this._allCategories.Clear();
        this._allCategories.Add(new TaskCategory()
        {
          Id = "category1",
          Map = "category1",
          Name = projectDetails.Categories[0],
          Status = false,
          BgColor = new SolidColorBrush(Color.FromRgb(240, 0, byte.MaxValue))
        });
        this._allCategories.Add(new TaskCategory()
        {
          Id = "category2",
          Map = "category2",
          Name = projectDetails.Categories[1],
          Status = false,
          BgColor = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 72, 0))
        });
        this._allCategories.Add(new TaskCategory()
        {
          Id = "category3",
          Map = "category3",
          Name = projectDetails.Categories[2],
          Status = false,
          BgColor = new SolidColorBrush(Color.FromRgb(byte.MaxValue, 162, 0))
        });
        this._allCategories.Add(new TaskCategory()
        {
          Id = "category4",
          Map = "category4",
          Name = projectDetails.Categories[3],
          Status = false,
          BgColor = new SolidColorBrush(Color.FromRgb(182, 223, 3))
        });
        this._allCategories.Add(new TaskCategory()
        {
          Id = "category5",
          Map = "category5",
          Name = projectDetails.Categories[4],
          Status = false,
          BgColor = new SolidColorBrush(Color.FromRgb(1, 171, 153))
        });
        this._allCategories.Add(new TaskCategory()
        {
          Id = "category6",
          Map = "category6",
          Name = projectDetails.Categories[5],
          Status = false,
          BgColor = new SolidColorBrush(Color.FromRgb(0, 222, byte.MaxValue))
        });
        this.lvCategories.ItemsSource = null;
        this.lvCategories.ItemsSource = this._allCategories;
        // Both views share the same items, so checking a category in one reflects in the other
        // through the shared TaskCategory objects.
        this.wpTaskCategories.ItemsSource = this._allCategories;
      }
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  /// <summary>
  /// Stores the chosen member's ExternalId in lbAssign.Tag, which AddNewTask reads as assignedTo.
  /// Items with an empty header are ignored.
  /// </summary>
  private void MiAssignee_Click(object sender, RoutedEventArgs e)
  {
    if (!(sender is MenuItem menuItem) || string.IsNullOrEmpty(menuItem.Header.ToString()))
      return;
    this.lbAssign.Content = menuItem.Header.ToString();
    this.lbAssign.Tag = menuItem.Tag.ToString();
    this.iconAssign.Kind = PackIconMaterialKind.AccountCheck;
  }

  /// <summary>
  /// The remove icon's DataContext is the CC entry it sits on, so removing it drops that address
  /// from the selected list.
  /// </summary>
  private void iconRemoveSelectedCc_MouseDown(object sender, MouseButtonEventArgs e)
  {
    if (!(sender is PackIconMaterial packIconMaterial) || packIconMaterial.DataContext == null)
      return;
    this.lvSelectedCc.Items.Remove(packIconMaterial.DataContext);
  }

  /// <summary>
  /// Opens the assignee menu anchored to the clicked button; the menu is filled by
  /// InitializeMembers.
  /// </summary>
  private void btnAssign_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (!(this.FindResource(Properties.Resources.btnAssign_Tag) is ContextMenu resource))
        return;
      resource.PlacementTarget = sender as Button;
      resource.IsOpen = true;
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  /// <summary>
  /// The three loads are async void and not awaited, so they run concurrently and may finish in any
  /// order; only InitializeMembers hides the progress bar.
  /// </summary>
  private void ddbtnAllPlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
  {
    if (this.ddbtnAllPlans.SelectedItem == null || !(this.ddbtnAllPlans.SelectedItem is Plan selectedPlan))
      return;
    this.ShowProgressBar(true);
    this.InitializeBuckets(selectedPlan);
    this.InitializeMembers(selectedPlan);
    this.InitializeCategories(selectedPlan);
  }

  /// <summary>
  /// Does nothing unless validation passes and the control is hosted directly in a MetroWindow. The
  /// progress dialog stays up while AddNewTask runs. On success, the dialog and the whole window
  /// close. On failure, the dialog stays open as cancelable with the error text, so the form can be
  /// retried.
  /// </summary>
  private async void btnAddNewTask_Click(object sender, RoutedEventArgs e)
  {
    if (this.CheckForPrerequisites() && this.Parent is MetroWindow parent)
    {
      ProgressDialogController controller = await parent.ShowProgressAsync(Properties.Resources.taskingUp, Properties.Resources.task_progress_message);
      try
      {
        controller.SetIndeterminate();
        await System.Threading.Tasks.Task.Delay(1000);
        // The worker thread blocks in Dispatcher.Invoke while AddNewTask runs on the UI thread.
        // Exceptions it throws come back through Invoke and the awaited task into the catch below.
        await System.Threading.Tasks.Task.Run(new System.Action(this.InvokeAddNewTask));
        controller.SetTitle("");
        controller.SetMessage(Properties.Resources.complete_message);
        await System.Threading.Tasks.Task.Delay(500);
        await controller.CloseAsync();
        parent.Close();
      }
      catch (Exception ex)
      {
        controller.SetCancelable(true);
        controller.Canceled += new EventHandler(this.Controller_Canceled);
        controller.SetTitle(Properties.Resources.task_add_error_box_title);
        controller.SetMessage(ex.Message);
        UcAddTask.Log.Error(ex);
      }
    }
  }

  /// <summary>
  /// Closes only the progress dialog without awaiting it; the hosting window stays open.
  /// </summary>
  private void Controller_Canceled(object sender, EventArgs e)
  {
    if (!(sender is ProgressDialogController dialogController))
      return;
    dialogController.CloseAsync();
  }

  /// <summary>
  /// Creates the task, then layers further updates on it, keeping addTaskResult pointing at the
  /// newest server copy. Any failure is logged and rethrown wrapped in the task_Update message so
  /// btnAddNewTask_Click can show it.
  /// </summary>
  private void AddNewTask()
  {
    try
    {
      TaskWrapper taskWrapper = new TaskWrapper();
      taskWrapper.title = this.tbNewTaskName.Text;
      // An empty or missing tag leaves the task unassigned.
      if (this.lbAssign.Tag != null && this.lbAssign.Tag.ToString() != string.Empty)
        taskWrapper.assignedTo = this.lbAssign.Tag.ToString();
      // These casts rely on CheckForPrerequisites having ensured a plan and a bucket are selected.
      Plan selectedItem = (Plan) this.ddbtnAllPlans.SelectedItem;
      taskWrapper.planId = selectedItem.PlanId;
      BucketWrapper selectedBucket = (BucketWrapper) this.ddbtnAllBuckets.SelectedItem;
      taskWrapper.bucketId = selectedBucket.id;
      // Maps the Status name to the service's progress codes 1, 2 and 3, which are codes rather
      // than percentages. For example, InProgress gives 2, and any unrecognised name gives 1.
      switch (this.cmbAllProgress.SelectedItem.ToString())
      {
        case "NotStarted":
          taskWrapper.percentComplete = 1;
          break;
        case "InProgress":
          taskWrapper.percentComplete = 2;
          break;
        case "Completed":
          taskWrapper.percentComplete = 3;
          break;
        default:
          taskWrapper.percentComplete = 1;
          break;
      }
      if (this.dtpStartDate.SelectedDate.HasValue)
        taskWrapper.startDateTime = this.dtpStartDate.SelectedDate.Value.GetUtcDateWithOutTime();
      if (this.dtpDueDate.SelectedDate.HasValue)
        taskWrapper.dueDateTime = this.dtpDueDate.SelectedDate.Value.GetUtcDateWithOutTime();
      if (this.TaskItemToConvert != null)
      {
        // For converted Outlook tasks the Outlook status replaces the combo choice. In progress
        // gives 2. Complete gives 3 only when PercentComplete is 100. Anything else gives 1, so
        // Complete at 80 percent maps to 1.
        if (this.TaskItemToConvert.PercentComplete >= 0 && this.TaskItemToConvert.Status == OlTaskStatus.olTaskInProgress)
          taskWrapper.percentComplete = 2;
        else if (this.TaskItemToConvert.PercentComplete == 100 && this.TaskItemToConvert.Status == OlTaskStatus.olTaskComplete)
          taskWrapper.percentComplete = 3;
        else
          taskWrapper.percentComplete = 1;
      }
      AddTaskResult addTaskResult = TaskApi.AddTask(taskWrapper);
      if (addTaskResult != null)
      {
        // Notifications are posted before the detail and category updates; failures there are only
        // logged and do not stop creation.
        this.PostMailForUpdates(addTaskResult.CurrentItem);
        // A second call is made only when there are notes or the UI checklist differs from the
        // server's checklist for the new task.
        if (!string.IsNullOrEmpty(this.tbDescription.Text) || OutlookItemExtension.IsChecklistChanged(addTaskResult.CurrentDetailsItem.Checklist, this._ckList.ToList()))
        {
          TaskDetails taskDetails = new TaskDetails();
          taskDetails.Id = addTaskResult.CurrentItem.id;
          if (!string.IsNullOrEmpty(this.tbDescription.Text))
            taskDetails.Notes = this.tbDescription.Text;
          if (this._ckList != null && this._ckList.Count > 0)
            taskDetails.Checklist = this.GetChecklistUiValue(addTaskResult.CurrentItem.id);
          // When the update returns newer copies they replace the tracked ones, so later steps
          // base their changes on the latest version.
          AddTaskResult detailsResult = TaskApi.UpdateTaskDetails(addTaskResult.CurrentDetailsItem, taskDetails, addTaskResult.CurrentItem);
          if (detailsResult != null)
          {
            if (detailsResult.CurrentItem != null)
              addTaskResult.CurrentItem = detailsResult.CurrentItem;
            if (detailsResult.CurrentDetailsItem != null)
              addTaskResult.CurrentDetailsItem = detailsResult.CurrentDetailsItem;
          }
        }
        // Categories are sent as a separate update on a clone of the current task, carrying the
        // checked indexes.
        if (this.PlannerCategories.Count > 0)
        {
          TaskWrapper clonedTask = addTaskResult.CurrentItem.CloneTaskWrapper();
          clonedTask.appliedCategories = this.PlannerCategories;
          AddTaskResult categoryResult = TaskApi.UpdateTask(addTaskResult.CurrentItem, clonedTask);
          if (categoryResult != null && categoryResult.CurrentItem != null)
            addTaskResult.CurrentItem = categoryResult.CurrentItem;
        }
        // Outlook is mirrored only when the task is assigned and the assignee equals the creator.
        // With no existing TaskItem, a new item with the custom message class is created and saved
        // in the account's Tasks folder. With an existing TaskItem, it is filled from the result
        // without a Save call here, and PlannerTaskAdded is raised.
        if (taskWrapper.assignedTo != null && addTaskResult.CurrentItem.assignedTo.Equals(addTaskResult.CurrentItem.createdBy))
        {
          if (this.TaskItem == null && this.OutlookAccount != null)
          {
            if (this.OutlookAccount.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderTasks).Items.Add(OlItemType.olTaskItem) is Microsoft.Office.Interop.Outlook.TaskItem taskItem)
            {
              taskItem.MessageClass = Properties.Resources.task_messageClass;
              Sync.SetTaskItemUsingWrapper(taskItem, addTaskResult.CurrentItem);
              taskItem.Save();
            }
          }
          else if (this.TaskItem != null)
          {
            Sync.SetTaskItemUsingWrapper(this.TaskItem, addTaskResult.CurrentItem);
            this.PlannerTaskAdded?.Invoke();
          }
        }
        // A converted Outlook task is rewritten and saved whatever the assignment.
        if (this.TaskItemToConvert != null)
        {
          this.TaskItemToConvert.MessageClass = Properties.Resources.task_messageClass;
          Sync.SetTaskItemUsingWrapper(this.TaskItemToConvert, addTaskResult.CurrentItem);
          this.TaskItemToConvert.Save();
        }
        // The attachment upload is async void and not awaited, so its remote part may finish after
        // this method returns. The mail's user-defined field then gets a plan-to-task map. For
        // example, an existing map of p1 to t1 plus task t2 in p1 becomes p1 to t1 and t2, while
        // t2 in plan p2 adds a p2 entry. An existing null list is left unchanged.
        if (this.MailItemToConvert != null)
        {
          this.AttachMailAsAttachmentInTask(addTaskResult.CurrentItem.id, selectedItem.GroupId);
          this.MailItemToConvert.MessageClass = Properties.Resources.mail_messageclass;
          Dictionary<string, List<string>> dictionary = this.MailItemToConvert.GetListString(ProductSetting.UserDefinedField_Id);
          if (dictionary.Count == 0 || !dictionary.ContainsKey(addTaskResult.CurrentItem.planId))
            dictionary.Add(addTaskResult.CurrentItem.planId, new List<string>()
            {
              addTaskResult.CurrentItem.id
            });
          else if (dictionary[addTaskResult.CurrentItem.planId] != null)
            dictionary[addTaskResult.CurrentItem.planId].Add(addTaskResult.CurrentItem.id);
          this.MailItemToConvert.SetString(ProductSetting.UserDefinedField_Id, JsonConvert.SerializeObject(dictionary));
          this.MailItemToConvert.Save();
        }
        // A link without a tree first gets a new TreeId, and that id is saved for the parent. The
        // new task is then saved with its parent and tree.
        if (this._linkSetting != null)
        {
          if (string.IsNullOrEmpty(this._linkSetting.TreeId))
          {
            this._linkSetting.TreeId = Guid.NewGuid().ToString();
            LinkSetting.Save(selectedItem.PlanId, this._linkSetting.ParentTaskId, this._linkSetting.TreeId);
          }
          LinkSetting.Save(selectedItem.PlanId, addTaskResult.CurrentItem.id, this._linkSetting.ParentTaskId, this._linkSetting.TreeId);
        }
      }
      else
        throw new Exception(Properties.Resources.task_update_to_planner);
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      throw new Exception(string.Format(Properties.Resources.task_Update, ex.Message));
    }
  }

  /// <summary>
  /// Saves the mail as a .msg next to the add-in assembly and uploads it to the task. It then
  /// confirms the returned details list an attachment with that exact name and shows an error
  /// otherwise. The temporary file is deleted after the upload returns; if an exception occurs
  /// first, it is left on disk.
  /// </summary>
  private async void AttachMailAsAttachmentInTask(string taskId, string groupId)
  {
    try
    {
      UcAddTask.Log.Info(taskId + ":" + groupId);
      if (!string.IsNullOrEmpty(taskId) && !string.IsNullOrEmpty(groupId))
      {
        Assembly executingAssembly = Assembly.GetExecutingAssembly();
        string assemblyFileName = executingAssembly.GetName().Name + ".dll";
        // TrimEnd removes trailing characters that appear anywhere in the DLL file name, and the
        // remainder is used as the folder prefix for the .msg file.
        string folderPath = executingAssembly.Location.TrimEnd(assemblyFileName.ToArray());
        string fileName = this.MailItemToConvert.Subject;
        string invalidChars = new string(Path.GetInvalidFileNameChars()) + new string(Path.GetInvalidPathChars());
        for (int index = 0; index < invalidChars.Length; ++index)
        {
          char ch = invalidChars[index];
          fileName = fileName.Replace(ch.ToString(), "");
        }
        // Illegal file and path characters are stripped, then all whitespace. For example, a
        // subject of Re: Budget Q3 becomes ReBudgetQ3, and a yyyyMMddHHmmss timestamp is appended
        // to make the name unique.
        fileName = Regex.Replace(fileName, "\\s+", "");
        string firstWords = string.Join(" ", fileName.Split(' ').Take(10).ToArray());
        fileName = firstWords + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        this.MailItemToConvert.SaveAs(folderPath + fileName + ".msg", OlSaveAsType.olMSG);
        if (File.Exists(folderPath + fileName + ".msg"))
        {
          AddAttachmentResult addAttachmentResult = await System.Threading.Tasks.Task.Run(() => TaskApi.UploadTaskAttachment(folderPath + fileName + ".msg", taskId, groupId));
          // Success requires a non-empty attachment list containing exactly fileName plus .msg;
          // any missing piece along the way counts as failure.
          if (addAttachmentResult == null || addAttachmentResult.UpdatedTaskDetails == null || addAttachmentResult.UpdatedTaskDetails.Attachments == null || addAttachmentResult.UpdatedTaskDetails.Attachments.Count == 0 || !addAttachmentResult.UpdatedTaskDetails.Attachments.Any(a => a.Name.Equals(fileName + ".msg")))
          {
            UcAddTask.Log.Error(string.Format(Properties.Resources.attach_mail_to_task_error_message, taskId));
            MessageBox.Show(string.Format(Properties.Resources.attach_mail_to_task_error_message, taskId), Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
          }
          File.Delete(folderPath + fileName + ".msg");
        }
      }
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  private void PostMailForUpdates(TaskWrapper tw)
  {
    try
    {
      if (tw == null)
        return;
      // An assignee notice goes out only when the created task has an assignee and the form's tag
      // is non-empty. A separate status notice is sent when the progress code is 3, meaning
      // completed.
      if (!string.IsNullOrEmpty(tw.assignedTo) && !string.IsNullOrEmpty(this.lbAssign.Tag.ToString()))
        this.PostMail(Properties.Resources.mail_subject_assignee_change + this.lbAssign.Content.ToString(), tw);
      if (tw.percentComplete != 3)
        return;
      this.PostMail(Properties.Resources.mail_subject_status_change, tw);
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
    }
  }

  private void PostMail(string subject, TaskWrapper tw)
  {
    // Nothing is posted unless the web settings provide both a URL prefix and a display name. The
    // body is the notify_post_body template filled with prefix, task id, title and subject.
    if (string.IsNullOrEmpty(subject) || TaskApi.WebSetting == null || string.IsNullOrEmpty(TaskApi.WebSetting.UrlPrefix) || string.IsNullOrEmpty(TaskApi.WebSetting.DisplayName))
      return;
    string content = string.Format(Properties.Resources.notify_post_body, TaskApi.WebSetting.UrlPrefix, tw.id, tw.title, subject);
    TaskApi.PostComment(new PlannerAddIn.Consent.Comment()
    {
      autoGenerated = false,
      taskId = tw.id,
      newPost = new PlannerAddIn.Consent.Post()
      {
        From = new PlannerAddIn.Consent.Recipient()
        {
          EmailAddress = new EmailAddress()
          {
            Name = TaskApi.WebSetting.DisplayName
          }
        },
        LastModifiedDateTime = DateTime.Now,
        Body = new MailBody()
        {
          Content = content,
          ContentType = "html"
        }
      }
    });
    // Each comment posted to the task is also mailed to the CC list, using the task title as the
    // mail subject.
    this.SendMailToCc(tw.title, content);
  }

  private void SendMailToCc(string subject, string body)
  {
    if (this.lvSelectedCc == null && this.lvSelectedCc.Items.Count == 0)
      return;
    // Sends one separate high-importance HTML mail per selected CC address. The mapped Outlook
    // account is used as sender when one is set.
    foreach (object obj in this.lvSelectedCc.Items)
    {
      MailItem mailItem = (MailItem) ThisAddIn.AddIn.Application.CreateItem(OlItemType.olMailItem);
      mailItem.Subject = subject;
      mailItem.BodyFormat = OlBodyFormat.olFormatHTML;
      mailItem.HTMLBody = $"<body style=\"font-family:calibri (Body); font-size:11pt\">{body}<hr style=\"width: 100%;height: 1px;background-color: lightgray;padding: 0.001pt;\"></body>";
      if (ThisAddIn.AddIn.MappedOutlookAccount != null)
        mailItem.SendUsingAccount = ThisAddIn.AddIn.MappedOutlookAccount;
      mailItem.To = obj.ToString();
      mailItem.Importance = OlImportance.olImportanceHigh;
      mailItem.Send();
    }
  }

  /// <summary>
  /// Checks name, plan and bucket in that order and reports only the first missing one.
  /// </summary>
  private bool CheckForPrerequisites()
  {
    bool isValid = true;
    if (string.IsNullOrEmpty(this.tbNewTaskName.Text))
    {
      isValid = false;
      MessageBox.Show(Properties.Resources.task_Add_warning_content, Properties.Resources.task_warning_box_title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }
    else if (this.ddbtnAllPlans.SelectedItem == null)
    {
      isValid = false;
      MessageBox.Show(Properties.Resources.task_add_plan_warning_content, Properties.Resources.task_warning_box_title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }
    else if (this.ddbtnAllBuckets.SelectedItem == null)
    {
      isValid = false;
      MessageBox.Show(Properties.Resources.task_add_bucket_warning_context, Properties.Resources.task_warning_box_title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
    }
    return isValid;
  }

  private void UserControl_Loaded(object sender, RoutedEventArgs e)
  {
    try
    {
      this.ShowProgressBar(true);
      // Plan loading is async void and returns at once; progress and checklist bindings are set up
      // while it runs.
      this.InitializePlans();
      this.cmbAllProgress.ItemsSource = Enum.GetValues(typeof (Status));
      this.cmbAllProgress.SelectedItem = this.cmbAllProgress.Items[0];
      this.listCkList.ItemsSource = this._ckList;
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  private void dtpStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
  {
    // The due date follows the start date when no due date exists or the start moves past it. For
    // example, with due on the 5th, picking a start on the 8th sets due to the 8th. That update
    // triggers the due handler, which then finds no conflict, so the two handlers do not loop.
    if (this.dtpDueDate.SelectedDate.HasValue && !(this.dtpStartDate.SelectedDate > this.dtpDueDate.SelectedDate))
      return;
    this.dtpDueDate.SelectedDate = this.dtpStartDate.SelectedDate;
  }

  private void dtpDueDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
  {
    // Mirror rule: a due date earlier than the start pulls the start back to it. Nothing happens
    // when no start date is set.
    if (!this.dtpStartDate.SelectedDate.HasValue)
      return;
    if (!(this.dtpDueDate.SelectedDate < this.dtpStartDate.SelectedDate))
      return;
    this.dtpStartDate.SelectedDate = this.dtpDueDate.SelectedDate;
  }

  /// <summary>
  /// Same flow as InitializePlans but requests a refreshed plan list, and errors are shown to the
  /// user as well as logged.
  /// </summary>
  private async void hyperlinkRefreshPlan_RequestNavigate(
    object sender,
    RequestNavigateEventArgs e)
  {
    try
    {
      this.ShowProgressBar(true);
      this._allPlans = await System.Threading.Tasks.Task.Run(() => new ObservableCollection<Plan>(TaskApi.GetAllPlans(true)));
      if (this._allPlans != null && this._allPlans.Count > 0)
      {
        this.ddbtnAllPlans.ItemsSource = null;
        this.ddbtnAllPlans.ItemsSource = this._allPlans;
        if (!string.IsNullOrEmpty(this.TargetPlanId) && this._allPlans.Any(a => a.PlanId == this.TargetPlanId))
          this.ddbtnAllPlans.SelectedItem = this._allPlans.Where(a => a.PlanId == this.TargetPlanId).FirstOrDefault();
        else
          this.ddbtnAllPlans.SelectedItem = this._allPlans[0];
      }
      else
        this.ShowProgressBar(false);
    }
    catch (Exception ex)
    {
      this.ShowProgressBar(false);
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  private void ShowProgressBar(bool status)
  {
    // Compares against IsVisible and changes Visibility only when the requested state differs from
    // what is shown.
    if (status && !this.progressBar.IsVisible)
      this.progressBar.Visibility = Visibility.Visible;
    else
    {
      if (status || !this.progressBar.IsVisible)
        return;
      this.progressBar.Visibility = Visibility.Collapsed;
    }
  }

  private void tbAddCc_TextChanged(object sender, TextChangedEventArgs e)
  {
    // Filters the members' default collection view by the typed text and copies the matches into
    // the suggestion list. The popup opens even with zero matches. Clearing the text closes it,
    // and any edit hides the address error.
    if (!string.IsNullOrEmpty(this.tbAddCc.Text))
    {
      ICollectionView membersView = CollectionViewSource.GetDefaultView(this._allMembers);
      membersView.Filter = new Predicate<object>(this.CcFilter);
      List<UserDetails> list = membersView.Cast<UserDetails>().ToList();
      this.popUpCcSuggestions.IsOpen = true;
      this.lvFilteredCc.Items.Clear();
      if (list.Count > 0)
      {
        foreach (UserDetails userDetails in list)
          this.lvFilteredCc.Items.Add(userDetails);
      }
    }
    else
      this.popUpCcSuggestions.IsOpen = false;
    this.popUpCcErrorMessage.IsOpen = false;
  }

  private bool CcFilter(object item)
  {
    UserDetails userDetails = (UserDetails) item;
    // A case-sensitive substring match on either display name or email; for example, typing ann
    // matches Anne only through a lowercase email.
    return userDetails.DisplayName.Contains(this.tbAddCc.Text) || userDetails.Email.Contains(this.tbAddCc.Text);
  }

  /// <summary>
  /// Picking a suggestion puts its email in the box and returns focus there, so a following Enter
  /// adds it to the CC list; the event is marked handled.
  /// </summary>
  private void lvFilteredCc_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
  {
    if (!(this.lvFilteredCc.SelectedItem is UserDetails selectedItem))
      return;
    this.tbAddCc.Text = selectedItem.Email;
    this.updateSource();
    this.popUpCcSuggestions.IsOpen = false;
    this.tbAddCc.Focus();
    e.Handled = true;
  }

  private void lvFilteredCc_KeyDown(object sender, KeyEventArgs e)
  {
    // Keyboard equivalent of the mouse pick, triggered by Enter on a highlighted suggestion.
    if (e.Key != Key.Return || !(this.lvFilteredCc.SelectedItem is UserDetails selectedItem))
      return;
    this.tbAddCc.Text = selectedItem.Email;
    this.updateSource();
    this.popUpCcSuggestions.IsOpen = false;
    this.tbAddCc.Focus();
  }

  private void tbAddCc_PreviewKeyDown(object sender, KeyEventArgs e)
  {
    if (e.Key == Key.Return)
    {
      if (!string.IsNullOrEmpty(this.tbAddCc.Text))
      {
        this.popUpCcErrorMessage.IsOpen = false;
        if (Regex.IsMatch(this.tbAddCc.Text.Trim(), "^[a-zA-Z][\\w\\.-]*[a-zA-Z0-9]@[a-zA-Z0-9][\\w\\.-]*[a-zA-Z0-9]\\.[a-zA-Z][a-zA-Z\\.]*[a-zA-Z]$"))
        {
          if (!this.lvSelectedCc.Items.Contains(this.tbAddCc.Text.Trim()))
            this.lvSelectedCc.Items.Add(this.tbAddCc.Text.Trim());
          this.tbAddCc.Clear();
        }
        else
          this.popUpCcErrorMessage.IsOpen = true;
      }
      else
        this.popUpCcErrorMessage.IsOpen = true;
    }
    // Down arrow moves focus from the box to the first suggestion. The check on ListBoxItem skips
    // presses that already come from inside the list.
    if (e.Key != Key.Down || this.lvFilteredCc.Items.Count <= 0 || e.OriginalSource is ListBoxItem)
      return;
    this.popUpCcErrorMessage.IsOpen = false;
    this.lvFilteredCc.Focus();
    this.lvFilteredCc.SelectedIndex = 0;
    (this.lvFilteredCc.ItemContainerGenerator.ContainerFromIndex(this.lvFilteredCc.SelectedIndex) as ListBoxItem).Focus();
    e.Handled = true;
  }

  private void updateSource()
  {
    // Pushes any binding set on this control for these properties back to its source; each step is
    // skipped when no such binding exists.
    if (this.GetBindingExpression(TextBox.TextProperty) != null)
      this.GetBindingExpression(TextBox.TextProperty).UpdateSource();
    if (this.GetBindingExpression(ItemsControl.ItemsSourceProperty) == null)
      return;
    this.GetBindingExpression(ItemsControl.ItemsSourceProperty).UpdateSource();
  }

  /// <summary>
  /// Turns a checklist entry into its own task in the currently selected plan and bucket, removing
  /// the entry only when creation returns a result.
  /// </summary>
  private void btnCklistPromote_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      if (!(sender is Button button) || !(button.DataContext is TaskChecklist dataContext) || string.IsNullOrEmpty(dataContext.Name))
        return;
      if (!(this.ddbtnAllPlans.SelectedItem is Plan selectedPlan))
        return;
      if (!(this.ddbtnAllBuckets.SelectedItem is BucketWrapper selectedBucket))
        return;
      if (TaskApi.AddTask(new TaskWrapper()
      {
        planId = selectedPlan.PlanId,
        bucketId = selectedBucket.id,
        title = dataContext.Name
      }) != null)
        this._ckList.Remove(dataContext);
      else
      {
        MessageBox.Show(Properties.Resources.cklist_to_plan_error_message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
      }
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  private void btnCklistDelete_Click(object sender, RoutedEventArgs e)
  {
    try
    {
      // Only named checklist entries can be removed.
      if (!(sender is Button button) || button.DataContext == null)
        return;
      if (!(button.DataContext is TaskChecklist taskChecklist) || string.IsNullOrEmpty(taskChecklist.Name))
        return;
      this._ckList.Remove(taskChecklist);
    }
    catch (Exception ex)
    {
      UcAddTask.Log.Error(ex);
      MessageBox.Show(ex.Message, Properties.Resources.task_add_error_box_title, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
  }

  /// <summary>
  /// Converts the UI checklist into service items keyed by id. Entries without an id get a new
  /// GUID, which is written back into the UI item. Entries without an order hint get the resource
  /// prefix plus a letter counting down from z. For example, three new items get prefix plus z,
  /// then y, then x.
  /// </summary>
  private Dictionary<string, Checklist> GetChecklistUiValue(string taskId)
  {
    Dictionary<string, Checklist> checklistUiValue = new Dictionary<string, Checklist>();
    int orderHintChar = 122;
    foreach (TaskChecklist ck in this._ckList)
    {
      ck.Id = string.IsNullOrEmpty(ck.Id) ? Guid.NewGuid().ToString() : ck.Id;
      string defaultOrderHint = Properties.Resources.cklist_order_hint + ((char) orderHintChar).ToString();
      Checklist checklist = new Checklist()
      {
        Title = ck.Name,
        Completed = ck.Status,
        Id = ck.Id,
        TaskId = taskId,
        OrderHint = !string.IsNullOrEmpty(ck.OrderHint) ? ck.OrderHint : defaultOrderHint
      };
      // Add throws on a repeated id, so two UI entries sharing an id would fail the whole details
      // update.
      checklistUiValue.Add(ck.Id, checklist);
      --orderHintChar;
    }
    return checklistUiValue;
  }

  private void listCkList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
  {
    if (e.Handled)
      return;
    // Marks the inner list's wheel event handled and re-raises it as a MouseWheel on the list's
    // parent, so scrolling reaches the outer container instead of stopping at the checklist.
    e.Handled = true;
    MouseWheelEventArgs mouseWheelEventArgs = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
    mouseWheelEventArgs.RoutedEvent = UIElement.MouseWheelEvent;
    mouseWheelEventArgs.Source = sender;
    (((Control) sender).Parent as UIElement).RaiseEvent(mouseWheelEventArgs);
  }

  private void InvokeAddNewTask()
  {
    // Runs AddNewTask on the UI thread at Send priority and blocks the calling worker thread until
    // it completes, so control access stays on the dispatcher thread.
    this.Dispatcher.Invoke(new System.Action(this.RunAddNewTask), DispatcherPriority.Send);
  }

  private void RunAddNewTask()
  {
    this.AddNewTask();
  }
}
