/*
 * Implements the task actions of the planner hub window: building the task grids, reading which
 * rows the user picked, and launching bulk edits and deletes. The selection helpers map rows in
 * AllResolvedTasks or AllSubTasks back to TaskWrapper entries in AllTasks by id. The toolbar
 * handlers pass that list, plus a choice from a SelectObject dialog, to an ActionPerformer window,
 * and Action_Closed or AutoDeleteEmptyTree runs when that window closes. LoadSubTasks fills
 * AllSubTasks with "##" bucket trees and checks toggleSubTask, which puts the selection helpers in
 * sub-task mode. LoadTasksWithoutSubtasks fills AllResolvedTasks with mail-based groups, and mail
 * items can also be saved as .msg files and uploaded as task attachments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PlannerAddIn.Consent;
using PlannerAddIn.UI;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using MahApps.Metro.Controls;
using PlannerAddIn.BE;
using System.Windows.Controls.Primitives;
using System.Runtime.CompilerServices;
using Application = System.Windows.Application;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using OlSaveAsType = Microsoft.Office.Interop.Outlook.OlSaveAsType;
using UserControl = System.Windows.Controls.UserControl;
using SelectionMode = System.Windows.Controls.SelectionMode;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace PlannerAddIn
{
    public partial class ManagePlannerHub : MetroWindow
    {
        /// <summary>
        /// Saves each mail as a temporary .msg file and uploads it to every task in tasksId within
        /// groupId, so N tasks and M mails give N×M uploads. One try wraps both loops, so the first
        /// exception is logged and ends all remaining work. The method returns at once on a null or
        /// empty task list or an empty group id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AttachMailAsAttachmentInTask(List<string> tasksId, List<MailItem> mailItems, string groupId)
        {
            try
            {
                log.Info(tasksId + " " + groupId);

                if (tasksId == null || tasksId.Count == 0 || string.IsNullOrEmpty(groupId))
                    return;

                var currentExecutable = System.Reflection.Assembly.GetExecutingAssembly();
                var name = currentExecutable.GetName().Name + ".exe";
                // TrimEnd treats the exe name as a set of characters and strips any trailing run
                // made of them, not the name as a whole. The result is used as a prefix, and file
                // names are appended to it with no separator added.
                string saveLocation = currentExecutable.Location.TrimEnd(name.ToArray());

                foreach (var taskId in tasksId)
                {
                    foreach (var mailItem in mailItems)
                    {
                        string fileName = mailItem.Subject;
                        // Built for each mail. It is the union of invalid file-name and path
                        // characters, and each one is removed below. Example: the subject "Re:
                        // Budget?" becomes "Re Budget".
                        string invalidRegStr = new string(Path.GetInvalidFileNameChars())
                                             + new string(Path.GetInvalidPathChars());

                        foreach (char c in invalidRegStr)
                        {
                            fileName = fileName.Replace(c.ToString(), "");
                        }
                        fileName = Regex.Replace(fileName, @"Raising Positive Ripple Effects in Emergency   October 2020        CC by US Department of Education and Management Services is licensed under a Creative Commons Attribution 4.0 International License", "");
                        // Keeps the first ten space-separated words and appends an underscore and
                        // the local time to the second. Two saves with the same subject within one
                        // second therefore get the same name.
                        var newFileName = string.Join(" ", fileName.Split(' ').Take(10).ToArray()) + "_"+ DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss");
                        mailItem.SaveAs(saveLocation + newFileName + ".msg", OlSaveAsType.olMSG);

                        // Only a file that actually exists on disk is uploaded; otherwise this
                        // mail is passed over without a log entry.
                        if (File.Exists(saveLocation + newFileName + ".msg"))
                        {
                            var attachmentResult = TaskApi.UploadTaskAttachment(saveLocation + newFileName + ".msg", taskId, groupId);
                            
                            // The upload counts as a success only if the returned task details
                            // list an attachment whose FileName equals the saved name plus ".msg".
                            // A null anywhere in that chain, or no match, is only logged and not
                            // retried.
                            if (attachmentResult == null || attachmentResult.UpdatedTaskDetails == null || attachmentResult.UpdatedTaskDetails.Attachments == null || attachmentResult.UpdatedTaskDetails.Attachments.Count == 0 || !attachmentResult.UpdatedTaskDetails.Attachments.Any(s => s.FileName == newFileName + ".msg"))
                            {
                                log.Error($"Failed to attach mail '{taskId}' to task");
                            }

                            // The temporary file is deleted whether or not the check above passed.
                            // It stays on disk if the upload throws, because the catch is outside
                            // the loops.
                            File.Delete(saveLocation + newFileName + ".msg");
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Returns the tasks whose row check box (IsSelected) is set, reading AllSubTasks when
        /// toggleSubTask is checked and AllResolvedTasks otherwise. Each row is matched to AllTasks
        /// by id, and rows whose id has no TaskWrapper there are dropped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        List<TaskWrapper> GetCheckedSelectedTasks()
        {
            log.Info("");
            var selectedTasks = new List<TaskWrapper>();

            // IsChecked is a bool?, so a null state counts as unchecked.
            if (toggleSubTask.IsChecked == true)
            {
                foreach (var resolvedTask in AllSubTasks.Where(s => s.IsSelected == true).ToList())
                {
                    // If AllTasks holds several entries with this id, the first one is used.
                    var task = AllTasks.Where(t => t.id == resolvedTask.id).FirstOrDefault();
                    if (task != null)
                    {
                        selectedTasks.Add(task);
                    }
                }
            }
            else
            {
                foreach (var resolvedTask in AllResolvedTasks.Where(s => s.IsSelected == true).ToList())
                {
                    var task = AllTasks.Where(t => t.id == resolvedTask.id).FirstOrDefault();
                    if (task != null)
                    {
                        selectedTasks.Add(task);
                    }
                }
            }

            return selectedTasks;
        }

        /// <summary>
        /// Uses the same mapping as GetCheckedSelectedTasks in sub-task mode. Otherwise it reads
        /// the grid's highlighted rows (dgTasks.SelectedItems) instead of the check boxes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        List<TaskWrapper> GetSelectedTasks()
        {
            log.Info("");
            var selectedTasks = new List<TaskWrapper>();

            if (toggleSubTask.IsChecked == true)
            {
                foreach (var resolvedTask in AllSubTasks.Where(s => s.IsSelected == true).ToList())
                {
                    var task = AllTasks.Where(t => t.id == resolvedTask.id).FirstOrDefault();
                    if (task != null)
                    {
                        selectedTasks.Add(task);
                    }
                }
            }
            else if ((dgTasks.SelectedItems != null & dgTasks.SelectedItems.Count > 0))
            {
                foreach (var selectedItem in dgTasks.SelectedItems)
                {
                    ResolvedTaskWrapper resolvedTask = selectedItem as ResolvedTaskWrapper;
                    // Items that are not a ResolvedTaskWrapper, or that have an empty id, yield
                    // null and are skipped.
                    var task = resolvedTask != null && !string.IsNullOrEmpty(resolvedTask.id) ? AllTasks.Where(t => t.id == resolvedTask.id).FirstOrDefault() : null;
                    if (task != null)
                    {
                        selectedTasks.Add(task);
                    }
                }
            }

            return selectedTasks;
        }

        /// <summary>
        /// Deletes the checked tasks after a Yes/No confirmation, using the ActionPerformer
        /// constructor that takes the list and a boolean. Its Closed event hands the same list to
        /// AutoDeleteEmptyTree, so tree cleanup starts only after that window is gone.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            log.Info("");
            var selectedTasks = GetCheckedSelectedTasks();

            if (selectedTasks.Count > 0)
            {
                if (MessageBox.Show("Are you sure, you need to delete selected tasks?", "PM Outlook Tools", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    var actionWindow = new ActionPerformer(selectedTasks, true);
                    actionWindow.Show();
                    // The lambda captures selectedTasks, so the cleanup works on the tasks chosen
                    // here even if the grid selection changes in the meantime.
                    actionWindow.Closed += (s, args) => AutoDeleteEmptyTree(s, args, selectedTasks);
                }
            }
            else
            {
                MessageBox.Show("Please select atleast one task.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Runs after the delete window closes. It first removes link and tree-link settings for
        /// selected ids the plan no longer returns. It then checks each affected tree and, if a
        /// root or orphaned row has no surviving descendant, opens one more delete for it. The
        /// first such case returns, so at most one extra delete starts per call, and each path
        /// queues btnRefresh_Click while the window is loaded, directly or when that extra window
        /// closes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void AutoDeleteEmptyTree(object sender, EventArgs e, List<TaskWrapper> selectedTasks)
        {
            // Read on the UI thread before the background work, since WPF controls may only be
            // accessed from their own thread.
            var selectedPlan = sbtnPlans.SelectedItem as Plan;
            try
            {
                // The deleted tasks leave the plan's link settings and sub-task trees
                await Task.Run(() =>
                {
                    if (selectedPlan == null)
                        return;
                    // These are the ids still present after the delete, so Except yields only
                    // selected ids that were really removed. Example: selected {A, B} with B
                    // remaining means only A's settings are deleted.
                    var remaining = TaskApi.GetAllTasks(selectedPlan.PlanId).Select(t => t.id);
                    foreach (var id in selectedTasks.Select(t => t.id).Except(remaining))
                    {
                        var link = LinkSetting.Get(selectedPlan.PlanId, id);
                        if (link != null)
                            TreeLinkSetting.DeleteTreeLinkSetting(selectedPlan.PlanId, link.TreeId, link.ParentTaskId, id);
                    }
                });
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            // Root rows and sub-task rows are combined, so a task's treeId can be found whichever
            // grid it came from.
            var resolvedTasks = new List<ResolvedTaskWrapper>();
            resolvedTasks.AddRange(AllResolvedTasks);
            resolvedTasks.AddRange(AllSubTasks);
            if (resolvedTasks != null && resolvedTasks.Count > 0)
            {
                // Collapses the selection to one entry per tree. Its id is the first selected task
                // in that tree, and tree and HashtagInDescription both hold the treeId. Example: A
                // and B in "##X" plus C in "##Y" give two entries with ids A and C. Tasks with no
                // matching row group under a null key.
                selectedTasks = selectedTasks.GroupBy(m => resolvedTasks.FirstOrDefault(r => r.id == m.id)?.treeId).Select(m => new TaskWrapper { id = m.First().id, HashtagInDescription = m.Key, tree = m.Key }).ToList();
                foreach (var taskGroup in selectedTasks)
                {
                    // All rows of this tree; the checks below run only if the entry's id appears
                    // among them.
                    var tasks = resolvedTasks.Where(a => taskGroup.tree == a.treeId).ToList();
                    if (tasks.Count > 0)
                    {
                        if (tasks.Any(a => a.id == taskGroup.id))
                        {
                            foreach (var task in tasks)
                            {
                                // A row with no parentTask is a root, and a root with no children
                                // is an empty tree.
                                if (task.parentTask == null)
                                {
                                    if (task.childTasks == null || task.childTasks.Count <= 0)
                                    {
                                        //empty tree no child no parent
                                        log.Info("empty tree no child no parent");
                                        if (IsLoaded)
                                        {
                                            Dispatcher.BeginInvoke(
                                                   new Action(() => btnRefresh_Click(this, null)));
                                        }

                                        // Returns from the whole method, so the remaining groups
                                        // are not examined once this refresh is queued.
                                        return;
                                    }
                                    else
                                    {
                                        // The root is skipped while any descendant id is still in
                                        // AllTasks, or when the root itself is no longer in
                                        // AllTasks.
                                        if (IsActiveChildTaskExists(AllTasks.ToList(), task.childTasks.ToList()) || !AllTasks.Any(t => t.id == task.id))
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            //empty tree with empty child
                                            log.Info("empty tree with empty child");
                                            // Otherwise every descendant of the root is gone, so
                                            // the root is deleted too through another
                                            // ActionPerformer. The refresh waits until that window
                                            // closes.
                                            var actionWindow = new ActionPerformer(new List<TaskWrapper> { AllTasks.FirstOrDefault(t => t.id == task.id) }, true);
                                            actionWindow.Show();
                                            actionWindow.Closed += delegate
                                            {
                                                if (IsLoaded)
                                                {
                                                    Dispatcher.BeginInvoke(
                                                           new Action(() => btnRefresh_Click(this, null)));
                                                }
                                            };
                                            return;
                                        }
                                    }
                                }
                                else if (task.parentTask.isParentDeleted == true && IsActiveChildTaskExists(AllTasks.ToList(), task.childTasks.ToList()) == false)
                                {
                                    //non empty tree with recursive child
                                    log.Info("non empty tree with recursive child");
                                    var actionWindow = new ActionPerformer(new List<TaskWrapper> { AllTasks.FirstOrDefault(t => t.id == task.id) }, true);
                                    actionWindow.Show();
                                    actionWindow.Closed += delegate
                                    {
                                        if (IsLoaded)
                                        {
                                            Dispatcher.BeginInvoke(
                                                   new Action(() => btnRefresh_Click(this, null)));
                                        }
                                    };
                                    return;
                                }
                            }
                        }
                    }
                }
                // Reached when no group started a further delete.
                if (IsLoaded)
                {
                    Dispatcher.BeginInvoke(
                              new Action(() => btnRefresh_Click(this, null)));
                }
            }
            else
            {
                if (IsLoaded)
                {
                    Dispatcher.BeginInvoke(
                           new Action(() => btnRefresh_Click(this, null)));
                }
            }

            return;
        }

        /// <summary>
        /// Depth-first search that returns true as soon as any row in childrenRTW, or any row below
        /// it, has an id present in allTasks. An empty list gives false. Example: a removed child C
        /// whose grandchild G is still present returns true through the recursive call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsActiveChildTaskExists(List<TaskWrapper> allTasks, List<ResolvedTaskWrapper> childrenRTW)
        {
            foreach (var rtw in childrenRTW)
            {
                if (allTasks.Any(t => t.id == rtw.id))
                {
                    return true;
                }

                // The recursion goes down only when the row has children, so leaf rows end the
                // branch.
                if (rtw.childTasks.Count > 0)
                {
                    if (IsActiveChildTaskExists(allTasks, rtw.childTasks.ToList())) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the checked tasks to a bucket picked in a SelectObject dialog that lists the
        /// plan's buckets. The chosen BucketWrapper's id goes to ActionPerformer, and Action_Closed
        /// runs when that window closes. Nothing happens without a selected plan, and a plan with
        /// no buckets shows a message instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnUpdateBucket_Click(object sender, RoutedEventArgs e)
        {
            var selectedTasks = GetCheckedSelectedTasks();

            if (selectedTasks.Count > 0)
            {
                log.Info(selectedTasks);
                var selectedPlan = sbtnPlans.SelectedItem as Plan;
                if (selectedPlan == null) return;

                var bucketWrapper = TaskApi.GetBuckets(selectedPlan.PlanId);
                if (bucketWrapper != null && bucketWrapper.Buckets != null && bucketWrapper.Buckets.Count > 0)
                {
                    var selectionBox = new SelectObject(bucketWrapper.Buckets);
                    // ShowDialog returns a bool?, and only an explicit true continues; a cancel or
                    // a closed dialog does nothing.
                    var status = selectionBox.ShowDialog();
                    if (status.HasValue && status.Value)
                    {
                        BucketWrapper bucket = selectionBox.SelectedObject as BucketWrapper;
                        var actionWindow = new ActionPerformer(selectedTasks, bucket.id);
                        actionWindow.Show();
                        actionWindow.Closed += Action_Closed;
                    }
                }
                else
                {
                    MessageBox.Show("Data not available.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Please select atleast one task.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Sets progress on the checked tasks. The Id of the dialog's SelectedObject is converted
        /// to an int and passed to the ActionPerformer overload that takes an int.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnUpdateProgress_Click(object sender, RoutedEventArgs e)
        {
            var selectedTasks = GetCheckedSelectedTasks();

            if (selectedTasks.Count > 0)
            {
                log.Info(selectedTasks);
                var selectionBox = new SelectObject(true);
                var status = selectionBox.ShowDialog();

                if (status.HasValue && status.Value)
                {
                    var selectionObject = selectionBox.SelectedObject as SelectionObject;
                    var actionWindow = new ActionPerformer(selectedTasks, Convert.ToInt32(selectionObject.Id));
                    actionWindow.Show();
                    actionWindow.Closed += Action_Closed;
                }
            }
            else
            {
                MessageBox.Show("Please select atleast one task.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Assigns the checked tasks to one member chosen from AllMembers. The choice is wrapped in
        /// a one-element list for ActionPerformer, and a selection that is not a UserDetails does
        /// nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnUpdateAssignee_Click(object sender, RoutedEventArgs e)
        {
            log.Info("");
            var selectedTasks = GetCheckedSelectedTasks();

            if (selectedTasks.Count > 0)
            {
                if (AllMembers.Count > 0)
                {

                    SelectObject selectionBox = new SelectObject(AllMembers.ToList());
                    bool? status = selectionBox.ShowDialog();
                    if (status.HasValue && status.Value)
                    {
                        var member = selectionBox.SelectedObject as UserDetails;
                        if (member == null) return;
                        var actionWindow = new ActionPerformer(selectedTasks, new List<UserDetails> { member });
                        actionWindow.Show();
                        actionWindow.Closed += Action_Closed;
                    }
                }
                else
                {
                    MessageBox.Show("Data not available.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Please select atleast one task.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Passes the StartDate and DueDate read from the dialog created with SelectObject(false)
        /// to ActionPerformer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnUpdateStartDueDate_Click(object sender, RoutedEventArgs e)
        {
            var selectedTasks = GetCheckedSelectedTasks();

            if (selectedTasks.Count > 0)
            {
                log.Info(selectedTasks);
                SelectObject selectionBox = new SelectObject(false);
                bool? status = selectionBox.ShowDialog();

                if (status.HasValue && status.Value)
                {
                    var actionWindow = new ActionPerformer(selectedTasks, selectionBox.StartDate, selectionBox.DueDate);
                    actionWindow.Show();
                    actionWindow.Closed += Action_Closed;
                }
            }
            else
            {
                MessageBox.Show("Please select atleast one task.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Applies categories to the checked tasks, using the plan's category names.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void btnUpdateCategories_Click(object sender, RoutedEventArgs e)
        {
            var selectedTasks = GetCheckedSelectedTasks();

            if (selectedTasks.Count > 0)
            {
                log.Info(selectedTasks);
                var selectedPlan = sbtnPlans.SelectedItem as Plan;
                if (selectedPlan == null) return;

                if (AllCategories == null)
                {
                    // Plan details are fetched once and kept in AllCategories, so later clicks
                    // reuse them.
                    AllCategories = TaskApi.GetProjectDetails(selectedPlan.PlanId);
                }

                if (AllCategories != null)
                {
                    // Builds exactly six rows from Categories[0] to Categories[5] with fixed
                    // colours, so the plan's Categories list must hold at least six entries. The
                    // rows here use Ids Label1 to Label6 and Maps category1 to category6, unlike
                    // the rows made by GetCategories.
                    SelectObject selectionBox = new SelectObject(
                        new List<TaskCategory>
                        {new TaskCategory() { Id = "Label1" ,Map="category1",Name=AllCategories.Categories[0],Status=false,BgColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 0,255))},
                            new TaskCategory() {Id = "Label2" ,Map="category2",Name=AllCategories.Categories[1],Status=false,BgColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 72, 0)) }
                            ,          new TaskCategory() { Id = "Label3" ,Map="category3",Name=AllCategories.Categories[2],Status=false,BgColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 162, 0)) }
                            ,       new TaskCategory() { Id = "Label4" ,Map="category4",Name=AllCategories.Categories[3],Status=false,BgColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(182,223,3)) }
                            ,    new TaskCategory() { Id = "Label5" ,Map="category5",Name=AllCategories.Categories[4],Status=false,BgColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(1, 171, 153)) }
                            , new TaskCategory() { Id = "Label6" ,Map="category6",Name=AllCategories.Categories[5],Status=false,BgColor = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 222, 255)) }});
                    var status = selectionBox.ShowDialog();
                    if (status.HasValue && status.Value)
                    {
                        // selectionBox.Categories holds the dialog's result and is passed on
                        // unchanged.
                        var actionWindow = new ActionPerformer(selectedTasks, selectionBox.Categories);
                        actionWindow.Show();
                        actionWindow.Closed += Action_Closed;
                    }
                }
                else
                {
                    MessageBox.Show("Data not available.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                MessageBox.Show("Please select atleast one task.", "PM Outlook Tools", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Rebuilds AllSubTasks from buckets whose names begin with "##", one tree per bucket. Each
        /// such bucket becomes a root row, and its tree shape comes from TreeLinkSetting entries
        /// whose TreeId equals the bucket name. The grid is then bound to AllSubTasks and
        /// toggleSubTask is checked, which puts the selection helpers in sub-task mode. Because the
        /// method is async void, callers do not wait for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void LoadSubTasks(Plan selectedPlan)
        {
            log.Info("");
            var startTime = DateTime.Now;
            // Reset before the null check, so a null plan still leaves an empty collection.
            AllSubTasks = new ObservableCollection<ResolvedTaskWrapper>();
            if (selectedPlan == null)
            {
                log.Error($"Failed to load subtasks, Selected planId: {selectedPlan}");
                return;
            }
            // A missing bucket result or Groups list becomes an empty list rather than an
            // exception.
            List<Group> allBuckets = Enumerable.ToList(TaskApi.GetBuckets(selectedPlan.PlanId)?.Groups ?? Enumerable.Empty<Group>());
            ProjectDetails planDetails = TaskApi.GetProjectDetails(selectedPlan.PlanId);
            // Without plan details no category rows can be built, so loading stops here.
            if (planDetails == null)
            {
                log.Error($"Failed to load subtasks, Plan: {selectedPlan.PlanId}");
                return;
            }

            List<Group> allSubBuckets = allBuckets.Where(b => b.Name.StartsWith("##")).ToList();
            if (allSubBuckets != null)
            {
                foreach (Group bucket in allSubBuckets)
                {
                    try
                    {
                        string searchString = bucket.Name;
                        string childIdString = "";
                        // A name without "_" gets one appended, so "##A" matches task buckets such
                        // as "##A_1" but not "##AB". A name that already contains "_" is used as
                        // it is.
                        if (!bucket.Name.Contains("_"))
                        {
                            searchString = bucket.Name + "_";
                        }

                        findChildId(bucket.Name);
                        // Local recursive helper that appends, with a leading comma, every other
                        // "##" bucket whose name starts with the given name, descending into each
                        // one. Example: with "##A", "##A1" and "##A12", a call for "##A" adds
                        // "##A1", the recursion adds "##A12", and the lazy filter then skips
                        // "##A12" at the top level, giving ",##A1,##A12".
                        void findChildId(string localBucket)
                        {
                            List<Group> list = allSubBuckets.Where(b => b.Name.StartsWith(localBucket) && b.Name != localBucket).ToList();
                            if (list.Count > 0)
                            {
                                foreach (Group childBucket in list.Where(c => !childIdString.Split(',').Contains(c.Name)))
                                {
                                    childIdString += "," + childBucket.Name;
                                    findChildId(childBucket.Name);
                                }
                            }
                        }
                        // The root row uses the bucket name as its id, treeId and BucketId, and
                        // the bucket description as its title. Progress 1 maps to the NotStarted
                        // text, and categories built from an empty TaskWrapper are all unmarked.
                        ResolvedTaskWrapper parent = new ResolvedTaskWrapper
                        {
                            id = bucket.Name,
                            tasks = null,
                            BucketId = bucket.Name,
                            PriorityCategory = PriorityCategory.None,
                            Priority = 0,
                            bucketPath = 0.ToString(),
                            title = bucket.Description,
                            treeId = bucket.Name,
                            Buckets = allSubBuckets,
                            isLinkedTask = false,
                            IsMail = false,
                            type = 2,
                            ChildIds = childIdString,
                            Categories = GetCategories(new TaskWrapper(), planDetails),
                            ProgressCategory = ProgressCategory.None,
                            Progress = 1,
                            ProgressCell = GetSubTaskProgress(1),
                            assignee = "--",
                            IsArchived = 0,
                        };
                        AllSubTasks.Add(parent);
                        // The AllTasks filter runs on a pool thread, and the await resumes on the
                        // UI thread before the tree is built.
                        List<TaskWrapper> allTasks = await Task.Factory.StartNew(() => AllTasks.Where(t => t.BucketId.StartsWith(searchString)).ToList());
                        // Only links whose TreeId equals this bucket are used, and their TaskLink
                        // values form the top level passed to AddRecursiveChildTasks.
                        var childTasks = TreeLinkSetting.Load(selectedPlan.PlanId)?.Where(t => t.TreeId == bucket.Name).Select(t => t.TaskLink).ToList();

                        if (allTasks != null)
                        {
                            AddRecursiveChildTasks(selectedPlan, allTasks, childTasks, bucket.Name, parent);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one bucket is logged, and the next bucket is still
                        // processed.
                        log.Error(ex);
                    }
                }
                // These UI switches run only after every bucket has been handled.
                this.toggleAppear.IsChecked = false;

                this.toggleMail.IsChecked = false;
                this.toggleMail.Visibility = Visibility.Hidden;

                dgTasks.ItemsSource = AllSubTasks;

                var toggleButton = this.toggleSubTask;
                if (toggleButton != null)
                {
                    toggleButton.Visibility = Visibility.Visible;
                    toggleButton.IsChecked = true;
                }

                var endTime = DateTime.Now;

                var timeSpan = (endTime - startTime);
                // Logs the elapsed load time.
                log.Info(timeSpan);
            }
        }

        /// <summary>
        /// Builds the view without sub-task trees in two passes. First, each task in AllTasks that
        /// is neither a NewTaskId nor a ParentTaskId of any link setting is resolved into
        /// AllRecursiveSubTasks and AllSubTasks and bound to treeLinkedTasks. Then the plan's tasks
        /// are regrouped per bucket around mail tasks into rows of AllResolvedTasks, which dgTasks
        /// shows.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task LoadTasksWithoutSubtasks(Plan selectedPlan)
        {
            log.Info("");

            if (selectedPlan == null)
            {
                log.Error($"Failed to load Tasks, Selected planId: {selectedPlan}");
                return;
            }

            // Link settings are loaded off the UI thread before the first pass uses them.
            var allLinkSetting = await Task.Run(() =>
            {
                return LinkSetting.Load(selectedPlan.PlanId);
            });

            await Task.Run(() =>
            {
                // The outer Task.Run only waits here. The loop and the bindings run on the UI
                // thread through Dispatcher.Invoke, because they change the window's collections
                // and controls.
                Dispatcher.Invoke(() =>
                {
                    foreach (var task in AllTasks)
                    {
                        // A null settings list means no task is treated as linked.
                        if (allLinkSetting == null || !allLinkSetting.Any(t => t.NewTaskId == task.id || t.ParentTaskId == task.id))
                        {
                            if (!ProductSetting.ShowCompletedTasks && task.percentComplete.HasValue)
                            {
                                // When completed tasks are hidden, tasks with a percentComplete of
                                // 3 are skipped; GetSubTaskProgress maps 3 to Completed.
                                if (task.percentComplete.Value == 3)
                                {
                                    continue;
                                }
                            }

                            var resolvedTaskWrapper = new ResolvedTaskWrapper();

                            // The wrapper created above is replaced by the result of Resolve.
                            resolvedTaskWrapper = Resolve(selectedPlan, task);

                            resolvedTaskWrapper.isLinkedTask = false;

                            AllRecursiveSubTasks.Add(resolvedTaskWrapper);

                            AllSubTasks.Add(resolvedTaskWrapper);
                        }
                    }
                    treeLinkedTasks.ItemsSource = AllRecursiveSubTasks;
                    var linkedTasksView = System.Windows.Data.CollectionViewSource.GetDefaultView(treeLinkedTasks.ItemsSource);
                    // SearchFilter decides which rows the default view shows.
                    linkedTasksView.Filter = SearchFilter;
                    // The progress bar is hidden once the first pass is bound, before the grouping
                    // below runs.
                    ShowProgressBar(false);
                });
            });

            // If plan details are missing, the first pass stays as it is and the mail grouping is
            // skipped.
            ProjectDetails planDetails = TaskApi.GetProjectDetails(selectedPlan.PlanId);
            if (planDetails == null)
            {
                log.Error($"Failed to load Tasks, Plan: {selectedPlan.PlanId}");
                return;
            }

            try
            {
                List<TaskWrapper> allTasks = TaskApi.GetAllTasks(selectedPlan.PlanId);
                // Groups the plan's tasks by BucketId, and each bucket is scanned for tasks with
                // IsMail set.
                IEnumerable<IEnumerable<TaskWrapper>> groupedBuckets = allTasks.GroupBy(t => t.BucketId).Select(g => g.ToList());

                foreach (IEnumerable<TaskWrapper> bucketTasks in groupedBuckets)
                {
                    var childTasks = bucketTasks.Where(t => t.IsMail);
                    foreach (var childTask in childTasks)
                    {
                        try
                        {
                            // The members of a mail group are the tasks whose ChildIds text
                            // contains the mail task's id. Any occurrence of the id in that text
                            // counts, and a null ChildIds never matches. A mail task with no
                            // members gets no row.
                            var tasks = allTasks.Where(w => w.ChildIds?.IndexOf(childTask.id) >= 0).ToList();
                            if (tasks.Count == 0) continue;

                            // The group row starts at Medium priority 5 and Progress 1, with the
                            // mail task's id and hashtag. The members below overwrite these
                            // values.
                            ResolvedTaskWrapper parent = new ResolvedTaskWrapper
                            {
                                id = childTask.id,

                                IsMail = false,
                                BucketId = "",
                                PriorityCategory = PriorityCategory.Medium,
                                Priority = 5,
                                bucketPath = 0.ToString(),
                                title = "",
                                treeId = childTask.HashtagInDescription,
                                Buckets = null,
                                isLinkedTask = false,

                                type = 2,
                                ChildIds = null,
                                Categories = GetCategories(new TaskWrapper(), planDetails),
                                ProgressCategory = ProgressCategory.None,
                                Progress = 1,
                                ProgressCell = GetSubTaskProgress(1),
                                assignee = "--",
                                IsArchived = 0,

                            };

                            // An entry holding only the mail id is added to AllTasks, so the
                            // selection helpers can map this row's id to an entry.
                            AllTasks.Add(new TaskWrapper { id = childTask.id, });

                            foreach (var task in tasks)
                            {
                                // A lower enum value replaces the current one, so the row ends
                                // with the minimum PriorityCategory among its members and that
                                // member's Priority, or Medium if none is lower.
                                if (task.PriorityCategory < parent.PriorityCategory)
                                {
                                    parent.PriorityCategory = task.PriorityCategory;
                                    parent.Priority = task.Priority;
                                }
                                // Display fields come from members with IsChildTask false; if
                                // there are several, the last one wins.
                                if (task.IsChildTask == false)
                                {
                                    parent.treeId = task.HashtagInDescription;
                                    parent.bucketPath = task.BucketTitle;
                                    parent.title = task.Description;
                                    parent.isLinkedTask = task.isLinkedTask;
                                    parent.ProgressCategory = task.ProgressCategory;
                                    parent.Progress = task.Progress;
                                    parent.ProgressCell = task.ProgressCell;
                                    parent.assignee = task.assignee;
                                    parent.IsArchived = 0;
                                    parent.status = task.status;
                                    parent.date = task.date;

                                }
                                AllTasks.Add(task);
                            }

                            // The row is added only after all its members have been processed.
                            AllResolvedTasks.Add(parent);
                        }
                        catch (Exception ex)
                        {
                            log.Error(ex);
                        }
                    }
                }

                // Reached only if the whole grouping pass ran without an exception. toggleSubTask
                // is made visible, but its checked state is not changed here.
                this.toggleAppear.IsChecked = true;

                this.toggleMail.IsChecked = false;
                this.toggleMail.Visibility = Visibility.Visible;

                dgTasks.ItemsSource = AllResolvedTasks;

                var toggleButton = this.toggleSubTask;
                if (toggleButton != null)
                {
                    toggleButton.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Walks the TaskLinkSetting tree depth-first. For each link, the matching task from
        /// allTasks is resolved and given this treeId; if there is none, a placeholder titled "TASK
        /// DELETED!" is made with only the link's TaskId. Each row is added to
        /// parentTask.childTasks and also flattened into AllSubTasks in pre-order, so a parent
        /// comes before its descendants there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddRecursiveChildTasks(Plan selectedPlan, List<TaskWrapper> allTasks, List<TaskLinkSetting> childTasks, string treeId, ResolvedTaskWrapper parentTask)
        {
            foreach (var child in childTasks)
            {
                if (allTasks != null)
                {
                    var task = allTasks.Where(w => w.id == child.TaskId).FirstOrDefault();

                    var resolvedTaskWrapper = new ResolvedTaskWrapper();
                    if (task == null)
                    {
                        resolvedTaskWrapper.id = child.TaskId;
                        resolvedTaskWrapper.title = "TASK DELETED!";
                    }
                    else
                    {
                        resolvedTaskWrapper = Resolve(selectedPlan, task);
                        resolvedTaskWrapper.treeId = treeId;
                    }

                    resolvedTaskWrapper.isLinkedTask = false;
                    parentTask.childTasks.Add(resolvedTaskWrapper);
                    AllSubTasks.Add(resolvedTaskWrapper);
                    // The recursion goes down only for links with child links, and the new row
                    // becomes the parent at the next level.
                    if (child.ChildTasks?.Count > 0)
                        AddRecursiveChildTasks(selectedPlan, allTasks, child.ChildTasks, treeId, resolvedTaskWrapper);
                }
            }
        }

        /// <summary>
        /// Builds up to six category rows, pairing plan category i with the i-th fixed colour; a
        /// null planDetails or Categories list gives an empty collection. Status is true only when
        /// the name is non-empty and tw.appliedCategories holds the zero-based index. Example:
        /// names ["Red", ""] with applied indices {0, 1} give category1 true and category2 false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ObservableCollection<TaskCategory> GetCategories(TaskWrapper tw, ProjectDetails planDetails)
        {
            var categories = new ObservableCollection<TaskCategory>();
            var colors = new[] { System.Windows.Media.Color.FromRgb(240, 0, 255), System.Windows.Media.Color.FromRgb(255, 72, 0), System.Windows.Media.Color.FromRgb(255, 162, 0), System.Windows.Media.Color.FromRgb(182, 223, 3), System.Windows.Media.Color.FromRgb(1, 171, 153), System.Windows.Media.Color.FromRgb(0, 222, 255) };

            for (int i = 0; planDetails?.Categories != null && i < planDetails.Categories.Count && i < colors.Length; i++)
            {
                var category = new TaskCategory
                {
                    Id = "category" + (i + 1),
                    Map = "c" + (i + 1),
                    Name = planDetails.Categories[i],
                    Status = (!string.IsNullOrEmpty(planDetails.Categories[i]) && (tw.appliedCategories?.Contains(i) ?? false)),
                    BgColor = new System.Windows.Media.SolidColorBrush(colors[i])
                };
                // A frozen brush is immutable and can be read from any thread.
                category.BgColor.Freeze();
                categories.Add(category);
            }

            return categories;
        }

        /// <summary>
        /// Maps 1, 2 and 3 to the names of Status.NotStarted, InProgress and Completed. Null, or
        /// any other value, gives an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        string GetSubTaskProgress(int? value)
        {
            var pc = string.Empty;

            if (value == null) return pc;

            switch (Convert.ToInt32(value))
            {
                case 1:
                    pc = Consent.Status.NotStarted.ToString();
                    break;
                case 2:
                    pc = Consent.Status.InProgress.ToString();
                    break;
                case 3:
                    pc = Consent.Status.Completed.ToString();
                    break;
            }

            return pc;
        }
    }
}
