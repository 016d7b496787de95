/*
 * Holds the state of the planner hub window and turns Planner task data into rows for display.
 * Three constructors set the mode: plain, linking one mail to tasks, or attaching several mails to
 * tasks. The two mail modes show or hide the matching buttons. LoadTasksGrid fetches a plan's
 * categories, tasks and task details, hands off to ResolveTaskWrapper and binds AllResolvedTasks
 * to dgTasks, optionally filtered by the bucket chosen in lvFilters. Resolve turns one TaskWrapper
 * into a ResolvedTaskWrapper and reads and fills the per-plan caches in AllPlanDetails, so users
 * and buckets fetched for one task are reused for later tasks of the same plan.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using MahApps.Metro.Controls;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using Newtonsoft.Json;
using PlannerAddIn.Consent;
using PlannerAddIn.BE;
using Attachment = PlannerAddIn.Consent.Attachment;
using ListView = System.Windows.Controls.ListView;
using Panel = System.Windows.Controls.Panel;

namespace PlannerAddIn
{
    public partial class ManagePlannerHub : MetroWindow
    {
        /// <summary>
        /// The logger is keyed by the declaring type, which is found through reflection.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per-plan cache keyed by PlanId. btnRefreshPlans_Click rebuilds it, LoadTasksGrid stores
        /// categories in it, and Resolve adds users and buckets. Indexing it with a PlanId that has
        /// no entry throws.
        /// </summary>
        private Dictionary<string, PlanDetail> AllPlanDetails = new Dictionary<string, PlanDetail>();

        private ObservableCollection<Plan> AllPlans = new ObservableCollection<Plan>();

        private ObservableCollection<UserDetails> AllMembers = new ObservableCollection<UserDetails>();

        private ObservableCollection<TaskDetails> AllTaskDetails = new ObservableCollection<TaskDetails>();

        private ObservableCollection<ResolvedTaskWrapper> AllResolvedTasks = new ObservableCollection<ResolvedTaskWrapper>();

        private ProjectDetails AllCategories = new ProjectDetails();

        /// <summary>
        /// Maps a plan id to the task ids linked to _mailToLink. It is serialized to JSON into the
        /// mail's user-defined field whenever it changes, and Resolve reads it to mark linked
        /// tasks.
        /// </summary>
        private Dictionary<string, List<string>> _mailLinkedTaskIds = new Dictionary<string, List<string>>();

        /// <summary>
        /// The mails received by the attach-as-attachment constructor. The list stays empty when
        /// that constructor gets null or no mails.
        /// </summary>
        private List<MailItem> _mailAsAttachmentToTasks = new List<MailItem>();

        public ObservableCollection<ResolvedTaskWrapper> AllRecursiveSubTasks = new ObservableCollection<ResolvedTaskWrapper>();

        public ObservableCollection<ResolvedTaskWrapper> AllSubTasks = new ObservableCollection<ResolvedTaskWrapper>();

        /// <summary>
        /// Set only by the link-to-mail constructor. Resolve checks it for null to decide whether
        /// any task can be marked as linked.
        /// </summary>
        private MailItem _mailToLink;

        ICommand btnSearchCmd = null;

        bool _canExecute;

        UcTask _ucTask;

        string _newSubTaskTreeToExpand;

        TextBlock _treeLinkedTasksSortCol = null;

        SortAdorner _treeLinkedTasksSortAdorner = null;

        private BackgroundWorker backgroundWorker1 = new BackgroundWorker();

        public ManagePlannerHub()
        {
            InitializeComponent();
            // The window is its own DataContext, so XAML bindings resolve against the window's
            // members.
            DataContext = this;

            _canExecute = true;

            // WPF refuses an ItemsSource while Items still holds entries, so Items is emptied
            // first.
            treeLinkedTasks.Items.Clear();
            treeLinkedTasks.ItemsSource = AllRecursiveSubTasks;
        }

        /// <summary>
        /// For Link to Mail
        /// </summary>
        /// <param name="mailItem"></param>
        public ManagePlannerHub(MailItem mailItem)
        {
            log.Info(mailItem.Subject);
            InitializeComponent();
            DataContext = this;

            _canExecute = true;

            WindowState = System.Windows.WindowState.Normal;

            BorderThickness = new Thickness(1, 1, 1, 1);
            BorderBrush = System.Windows.Media.Brushes.DodgerBlue;

            Title = "Link to Mail";

            // Link mode shows the link button and hides the members toggle.
            btnLinkToMail.Visibility = System.Windows.Visibility.Visible;

            toggleMembers.Visibility = System.Windows.Visibility.Collapsed;

            if (mailItem != null)
            {
                _mailToLink = mailItem;

                // Links stored earlier are read back from the mail. Reopening the window therefore
                // marks tasks that are already linked, and btnLinkToMail_Click merges new links
                // into the stored ones instead of replacing them.
                _mailLinkedTaskIds = mailItem.GetListString(ProductSetting.UserDefinedField_Id);
            }
        }

        /// <summary>
        /// For Attach as Attachment
        /// </summary>
        /// <param name="mailItems"></param>
        public ManagePlannerHub(List<MailItem> mailItems)
        {
            log.Info(mailItems);
            InitializeComponent();
            DataContext = this;

            _canExecute = true;

            WindowState = System.Windows.WindowState.Normal;

            BorderThickness = new Thickness(1, 1, 1, 1);
            BorderBrush = System.Windows.Media.Brushes.DodgerBlue;

            Title = "Attach as Attachment";

            // Attach mode shows the attach button and hides export, import and the members toggle.
            btnAttachMailToTask.Visibility = System.Windows.Visibility.Visible;

            btnExport.Visibility = System.Windows.Visibility.Collapsed;
            btnImport.Visibility = System.Windows.Visibility.Collapsed;
            toggleMembers.Visibility = System.Windows.Visibility.Collapsed;

            // A null or empty list keeps the initial empty list, so _mailAsAttachmentToTasks is
            // not set to null here.
            if (mailItems != null && mailItems.Count > 0)
            {
                _mailAsAttachmentToTasks = mailItems;
            }
        }

        /// <summary>
        /// Loads a plan into the grid while the progress bar stands in for the main grid.
        /// Categories are fetched once per plan and cached. Tasks and task details are fetched on
        /// pool threads on every call, tasks first, because details are requested by the ids of the
        /// fetched tasks.
        /// </summary>
        public async System.Threading.Tasks.Task LoadTasksGrid(Plan selectedPlan)
        {
            // The one-second delay comes before the null check, so a call with a null plan also
            // waits before it returns.
            await System.Threading.Tasks.Task.Delay(1000);

            if (selectedPlan == null)
                return;

            gridMain.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Visible;

            // Categories are cached on the plan's PlanDetail. The first call fetches and stores
            // them, and later calls reuse them until btnRefreshPlans_Click replaces that
            // PlanDetail. The PlanId must already be a key in AllPlanDetails.
            AllCategories = AllPlanDetails[selectedPlan.PlanId].Categories ?? (AllPlanDetails[selectedPlan.PlanId].Categories = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectDetails(selectedPlan.PlanId)));

            AllResolvedTasks.Clear();
            AllTaskDetails.Clear();

            // The old task collection is emptied and then replaced by a new instance that holds
            // the fetched tasks.
            AllTasks.Clear();
            AllTasks = new ObservableCollection<TaskWrapper>(await System.Threading.Tasks.Task.Run(() => TaskApi.GetAllTasks(selectedPlan.PlanId)));

            var taskIds = AllTasks.Select(t => t.id).ToList();
            // Details are requested for exactly the fetched task ids, so Resolve can pair each
            // task with its details by planId and id.
            AllTaskDetails = new ObservableCollection<TaskDetails>(await System.Threading.Tasks.Task.Run(() => TaskApi.GetTaskDetails(taskIds)));

            //Update Categories
            if (AllCategories != null
                && AllCategories.Categories != null
                && AllCategories.Categories.Count == 6)
            {
                // This block runs only when there are exactly six category names. If any name
                // still starts with its default label ("Category 1" at index 0 through "Category
                // 6" at index 5), the categories column gets the same negative margin. One match
                // is enough, and further matches change nothing.
                if (AllCategories.Categories[0] != null
                    && AllCategories.Categories[0].StartsWith("Category 1"))
                {
                    dgcCategories.SetValue(MarginProperty, new Thickness(-156, 0, -172, 0));
                }

                if (AllCategories.Categories[1] != null
                    && AllCategories.Categories[1].StartsWith("Category 2"))
                {
                    dgcCategories.SetValue(MarginProperty, new Thickness(-156, 0, -172, 0));
                }

                if (AllCategories.Categories[2] != null
                    && AllCategories.Categories[2].StartsWith("Category 3"))
                {
                    dgcCategories.SetValue(MarginProperty, new Thickness(-156, 0, -172, 0));
                }

                if (AllCategories.Categories[3] != null
                    && AllCategories.Categories[3].StartsWith("Category 4"))
                {
                    dgcCategories.SetValue(MarginProperty, new Thickness(-156, 0, -172, 0));
                }

                if (AllCategories.Categories[4] != null
                    && AllCategories.Categories[4].StartsWith("Category 5"))
                {
                    dgcCategories.SetValue(MarginProperty, new Thickness(-156, 0, -172, 0));
                }

                if (AllCategories.Categories[5] != null
                    && AllCategories.Categories[5].StartsWith("Category 6"))
                {
                    dgcCategories.SetValue(MarginProperty, new Thickness(-156, 0, -172, 0));
                }
            }

            // Called once tasks, task details and categories are in place. AllResolvedTasks,
            // cleared above, is what gets bound to dgTasks next.
            ResolveTaskWrapper(selectedPlan);

            progressBar.Visibility = Visibility.Collapsed;
            gridMain.Visibility = Visibility.Visible;

            // The ItemsSource is reassigned only when dgTasks already shows rows and tasks were
            // loaded.
            if (selectedPlan != null
                && selectedPlan.PlanId != null
                && dgTasks != null
                && dgTasks.Items != null
                && dgTasks.Items.Count > 0)
            {
                if (AllTasks != null && AllTasks.Count > 0)
                {
                    Plan thisPlan = AllPlans.FirstOrDefault(p => p.PlanId == selectedPlan.PlanId);
                    // The bucket filter compares the selected text in lvFilters with bucket names
                    // taken from the Plan in AllPlans, not from the PlanDetail cache.
                    BucketWrapper thisBucket = thisPlan?.Buckets?.FirstOrDefault(b => b.name == lvFilters.SelectedItem?.ToString());

                    // The handler is detached while the ItemsSource is swapped, so the selection
                    // change caused by the swap does not run dgTasks_SelectionChanged. It is
                    // attached again afterwards.
                    dgTasks.SelectionChanged -= dgTasks_SelectionChanged;

                    if (thisBucket != null)
                    {
                        // Resolve writes the bucket name into bucketId on each row, so bucketId is
                        // compared with thisBucket.name. The Where query is lazy and is evaluated
                        // again each time the grid enumerates it.
                        dgTasks.ItemsSource = AllResolvedTasks.Where(a => a.bucketId == thisBucket.name);
                    }
                    else
                    {
                        dgTasks.ItemsSource = AllResolvedTasks;
                    }

                    dgTasks.SelectionChanged += dgTasks_SelectionChanged;
                    dgTasks.Focus();
                }
            }

            // The subtask tree is emptied so no subtasks from the previous selection stay on
            // screen.
            AllRecursiveSubTasks.Clear();
        }

        /// <summary>
        /// Builds one display row from a task: linked flag, local-time dates, user display names,
        /// bucket name, status text, six categories, notes, checklist and attachments. Unknown
        /// users and buckets are fetched synchronously from TaskApi and added to the plan's
        /// PlanDetail, so the first task that needs them pays for the call and later tasks read the
        /// cache. The PlanId of selectedPlan must be a key in AllPlanDetails.
        /// </summary>
        private ResolvedTaskWrapper Resolve(Plan selectedPlan, TaskWrapper tw)
        {
            log.Info(tw.title);

            ResolvedTaskWrapper rtw = new ResolvedTaskWrapper();

            // Details are matched by both planId and id. With no match, tdw is null and
            // description, checklist, attachments and completedBy stay unset.
            var tdw = AllTaskDetails.Where(a => a.planId == tw.planId && a.id == tw.id)?.FirstOrDefault();

            // A task is marked linked only in link-to-mail mode, and only when the stored map has
            // an entry for this plan that contains the task id. For example, the map {P1:[t1]}
            // marks t1 in plan P1 but nothing in plan P2.
            if (_mailToLink != null)
            {
                if (_mailLinkedTaskIds?.Count > 0 && string.IsNullOrEmpty(tw.id) == false)
                {
                    List<string> taskIds = new List<string>();

                    if (_mailLinkedTaskIds.TryGetValue(selectedPlan.PlanId, out taskIds))
                    {
                        if (taskIds.Contains(tw.id))
                        {
                            rtw.isLinkedTask = true;
                        }
                        else
                        {
                            rtw.isLinkedTask = false;
                        }
                    }
                    else
                    {
                        rtw.isLinkedTask = false;
                    }
                }
                else
                {
                    rtw.isLinkedTask = false;
                }
            }
            else
            {
                rtw.isLinkedTask = false;
            }

            rtw.assignedDateTime = tw.assignedDateTime;
            rtw.completedDateTime = tw.completedDateTime;
            rtw.createdDateTime = tw.createdDateTime;
            rtw.dueDateTime = tw.dueDateTime;
            rtw.id = tw.id;
            rtw.startDateTime = tw.startDateTime;
            rtw.title = tw.title;
            // The plan id comes from selectedPlan when one is given, in place of the task's own
            // planId.
            rtw.planId = (selectedPlan != null ? selectedPlan.PlanId : tw.planId);

            // Start, due and completed times are converted to local time and overwrite the raw
            // copies assigned above. Null values stay null.
            if (tw.startDateTime != null)
                rtw.startDateTime = tw.startDateTime.Value.ToLocalTime();

            if (tw.dueDateTime != null)
                rtw.dueDateTime = tw.dueDateTime.Value.ToLocalTime();

            if (tw.completedDateTime != null)
                rtw.completedDateTime = tw.completedDateTime.Value.ToLocalTime();

            // Ids missing from the plan's user cache are collected without duplicates, so they can
            // be resolved in one GetUserDetails call below. For example, a task assigned by and to
            // the same unknown id adds that id once.
            var unknownUserIds = new List<string>();

            PlanDetail thisPlanDetail = AllPlanDetails[selectedPlan.PlanId];

            if (string.IsNullOrEmpty(tw.assignedTo) == false)
            {
                var userDetail = thisPlanDetail.Users.Where(a => a.UserId == tw.assignedTo).FirstOrDefault();

                if (userDetail != null)
                {
                    rtw.assignedTo = userDetail.DisplayName;
                }
                else
                {
                    if (unknownUserIds.Contains(tw.assignedTo) == false)
                        unknownUserIds.Add(tw.assignedTo);
                }
            }

            if (string.IsNullOrEmpty(tw.assignedBy) == false)
            {
                var userDetail = thisPlanDetail.Users.Where(a => a.UserId == tw.assignedBy).FirstOrDefault();

                if (userDetail != null)
                {
                    rtw.assignedBy = userDetail.DisplayName;
                }
                else
                {
                    if (unknownUserIds.Contains(tw.assignedBy) == false)
                        unknownUserIds.Add(tw.assignedBy);
                }
            }

            if (string.IsNullOrEmpty(tw.createdBy) == false)
            {
                var userDetail = thisPlanDetail.Users.Where(a => a.UserId == tw.createdBy).FirstOrDefault();

                if (userDetail != null)
                {
                    rtw.createdBy = userDetail.DisplayName;
                }
                else
                {
                    if (unknownUserIds.Contains(tw.createdBy) == false)
                        unknownUserIds.Add(tw.createdBy);
                }
            }

            if (string.IsNullOrEmpty(tdw?.CompletedBy) == false)
            {
                var userDetail = thisPlanDetail.Users.Where(a => a.UserId == tdw.CompletedBy).FirstOrDefault();

                if (userDetail != null)
                {
                    rtw.completedBy = userDetail.DisplayName;
                }
                else
                {
                    if (unknownUserIds.Contains(tdw?.CompletedBy) == false)
                        unknownUserIds.Add(tdw?.CompletedBy);
                }
            }

            //PlanDetail
            if (unknownUserIds.Count > 0)
            {
                // Each user found is added to the plan's cache, unless Contains already finds it
                // there, and its display name goes into the matching field. Ids the call does not
                // return leave their field unset.
                var userDetails = TaskApi.GetUserDetails(unknownUserIds);
                if (userDetails.Count() > 0)
                {
                    if (string.IsNullOrEmpty(tw.assignedTo) == false)
                    {
                        var userDetail = userDetails.Where(a => a.UserId == tw.assignedTo).FirstOrDefault();
                        if (userDetail != null)
                        {
                            if (thisPlanDetail.Users.Contains(userDetail) == false)
                                thisPlanDetail.Users.Add(userDetail);

                            rtw.assignedTo = userDetail.DisplayName;
                        }
                    }

                    if (string.IsNullOrEmpty(tw.assignedBy) == false)
                    {
                        var userDetail = userDetails.Where(a => a.UserId == tw.assignedBy).FirstOrDefault();
                        if (userDetail != null)
                        {
                            if (thisPlanDetail.Users.Contains(userDetail) == false)
                                thisPlanDetail.Users.Add(userDetail);

                            rtw.assignedBy = userDetail.DisplayName;
                        }
                    }

                    if (string.IsNullOrEmpty(tw.createdBy) == false)
                    {
                        var userDetail = userDetails.Where(a => a.UserId == tw.createdBy).FirstOrDefault();
                        if (userDetail != null)
                        {
                            if (thisPlanDetail.Users.Contains(userDetail) == false)
                                thisPlanDetail.Users.Add(userDetail);

                            rtw.createdBy = userDetail.DisplayName;
                        }
                    }

                    if (string.IsNullOrEmpty(tdw?.CompletedBy) == false)
                    {
                        var userDetail = userDetails.Where(a => a.UserId == tdw?.CompletedBy).FirstOrDefault();
                        if (userDetail != null)
                        {
                            if (thisPlanDetail.Users.Contains(userDetail) == false)
                                thisPlanDetail.Users.Add(userDetail);

                            rtw.completedBy = userDetail.DisplayName;
                        }
                    }
                }
            }

            // Buckets are looked up by id in the cache. On a miss, the plan's full bucket list is
            // fetched and replaces the cache, but only when the fetch returns at least one bucket.
            // The row's bucketId receives the bucket name, not its id.
            if (string.IsNullOrEmpty(tw.bucketId) == false)
            {
                //PlanDetail
                var bucketWrapper = thisPlanDetail.Buckets.Where(a => a.id == tw.bucketId).FirstOrDefault();

                if (bucketWrapper != null)
                {
                    rtw.bucketId = bucketWrapper.name;
                }
                else
                {
                    var bucketsWrapper = TaskApi.GetBuckets(tw.planId);

                    if (bucketsWrapper.Buckets.Count > 0)
                    {
                        thisPlanDetail.Buckets.Clear();

                        foreach (var bucketsrp in bucketsWrapper.Buckets)
                        {
                            thisPlanDetail.Buckets.Add(bucketsrp);

                            if (bucketsrp.id == tw.bucketId)
                            {
                                rtw.bucketId = bucketsrp.name;
                            }
                        }
                    }
                }
            }

            // Only the values 1, 2 and 3 are mapped to a Status name. Any other value leaves
            // percentComplete unset.
            switch (tw.percentComplete)
            {
                case 1:
                    rtw.percentComplete = Status.NotStarted.ToString();
                    break;
                case 2:
                    rtw.percentComplete = Status.InProgress.ToString();
                    break;
                case 3:
                    rtw.percentComplete = Status.Completed.ToString();
                    break;
            }

            //Categories
            if (AllCategories != null)
            {
                // Six categories are added in fixed order, using indexes 0 to 5 into the plan's
                // category names, so Categories must hold at least six names here. A category is
                // on only when its name is non-empty and appliedCategories contains its index. For
                // example, appliedCategories [2] turns on category3 if that name is set.
                TaskCategory category;

                category = new TaskCategory
                {
                    Id = "category1",
                    Map = "c1",
                    Name = AllCategories.Categories[0],
                    Status = (!string.IsNullOrEmpty(AllCategories?.Categories[0]) && (tw.appliedCategories?.Contains(0) ?? false)),
                    BgColor = new SolidColorBrush(Color.FromRgb(240, 0, 255))
                };
                // Freezing makes the brush read-only, which lets WPF share it and use it from
                // other threads without tracking changes.
                category.BgColor.Freeze();
                rtw.categories.Add(category);

                category = new TaskCategory
                {
                    Id = "category2",
                    Map = "c2",
                    Name = AllCategories.Categories[1],
                    Status = (!string.IsNullOrEmpty(AllCategories?.Categories[1]) && (tw.appliedCategories?.Contains(1) ?? false)),
                    BgColor = new SolidColorBrush(Color.FromRgb(255, 72, 0))
                };
                category.BgColor.Freeze();
                rtw.categories.Add(category);

                category = new TaskCategory
                {
                    Id = "category3",
                    Map = "c3",
                    Name = AllCategories.Categories[2],
                    Status = (!string.IsNullOrEmpty(AllCategories?.Categories[2]) && (tw.appliedCategories?.Contains(2) ?? false)),
                    BgColor = new SolidColorBrush(Color.FromRgb(255, 162, 0))
                };
                category.BgColor.Freeze();
                rtw.categories.Add(category);

                category = new TaskCategory
                {
                    Id = "category4",
                    Map = "c4",
                    Name = AllCategories.Categories[3],
                    Status = (!string.IsNullOrEmpty(AllCategories?.Categories[3]) && (tw.appliedCategories?.Contains(3) ?? false)),
                    BgColor = new SolidColorBrush(Color.FromRgb(182, 223, 3))
                };
                category.BgColor.Freeze();
                rtw.categories.Add(category);

                category = new TaskCategory
                {
                    Id = "category5",
                    Map = "c5",
                    Name = AllCategories.Categories[4],
                    Status = (!string.IsNullOrEmpty(AllCategories?.Categories[4]) && (tw.appliedCategories?.Contains(4) ?? false)),
                    BgColor = new SolidColorBrush(Color.FromRgb(1, 171, 153))
                };
                category.BgColor.Freeze();
                rtw.categories.Add(category);

                category = new TaskCategory
                {
                    Id = "category6",
                    Map = "c6",
                    Name = AllCategories.Categories[5],
                    Status = (!string.IsNullOrEmpty(AllCategories?.Categories[5]) && (tw.appliedCategories?.Contains(5) ?? false)),
                    BgColor = new SolidColorBrush(Color.FromRgb(0, 222, 255))
                };
                category.BgColor.Freeze();
                rtw.categories.Add(category);
            }

            //Description: PlannerTaskDetail
            rtw.description = tdw?.Notes;

            //Checklist:(TaskDetails)
            if (tdw != null
                && tdw.Checklist != null
                && tdw.Checklist.Count > 0)
            {
                // Only the checklist values are kept, and the keys are dropped.
                foreach (var cl in tdw?.Checklist)
                {
                    rtw.checklist.Add(cl.Value);
                }
            }

            if (tdw != null
                && tdw.Attachments != null
                && tdw.Attachments.Count > 0)
            {
                // Attachments are taken only when there is at least one. Otherwise rtw keeps the
                // attachments value it had when it was created.
                rtw.attachments = tdw.Attachments;
            }

            return rtw;
        }
    }
}
