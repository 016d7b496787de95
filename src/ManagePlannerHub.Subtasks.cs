/*
 * Implements the subtask side of the planner hub window: it switches between the flat task grid
 * and the linked-subtask tree, gets a SharePoint sign-in when the tree view needs one, and opens
 * add, edit and remove actions for rows. Display helpers turn member and bucket ids into names
 * through the per-plan cache in AllPlanDetails, falling back to TaskApi and writing results back
 * into that cache. Add and edit actions open non-modal MetroWindows. Closing an add window calls
 * Refresh, and edits report back through TaskWrapper_Changed. Shared window state includes
 * AllTasks, AllSubTasks, _newSubTaskTreeToExpand and _treeLinkedTasksSortAdorner, and most
 * handlers stop early when no Plan is selected in sbtnPlans.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using PlannerAddIn.BE;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using PlannerAddIn.Consent;
using System.Configuration;
using System.Diagnostics;
using System.Data;
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CsvHelper;
using CsvHelper.Configuration;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for ManagePlannerHub.xaml
    /// </summary>
    public partial class ManagePlannerHub : MetroWindow
    {
        /// <summary>
        /// Resolves a member id to a display name and returns the id itself when no name is found.
        /// A null or empty id is returned unchanged. When the plan cache is populated, the cached
        /// Users list for the plan is searched first. On a miss, the user is fetched from TaskApi
        /// and appended to that list, so the next lookup for the same id is served from the cache.
        /// When the cache is empty, the first fetched user's name is returned without caching.
        /// </summary>
        string GetSubTaskMember(Plan selectedPlan, string id)
        {

            if (string.IsNullOrEmpty(id))
            {
                return id;
            }

            else if (AllPlanDetails != null && AllPlanDetails.Count > 0)
            {
                // Indexes the cache by the selected plan's id, so this branch assumes an entry
                // exists for that plan.
                PlanDetail planDetail = AllPlanDetails[selectedPlan.PlanId];
                UserDetails ud = planDetail.Users.Where(x => id.Equals(x.Id)).FirstOrDefault();
                if (ud != null)
                {
                    return ud.DisplayName;
                }
                else
                {
                    var users = TaskApi.GetUserDetails(new List<string> { id });
                    if (users != null && users.ToList().Count > 0)
                    {
                        ud = users.Where(x => id.Equals(x.Id)).FirstOrDefault();
                        if (ud != null)
                        {
                            if (!planDetail.Users.Contains(ud))
                            {
                                planDetail.Users.Add(ud);
                            }
                            return ud.DisplayName;
                        }
                    }
                }
            }
            else
            {
                var users = TaskApi.GetUserDetails(new List<string> { id });
                if (users != null && users.ToList().Count > 0)
                {
                    return users.ToList().FirstOrDefault().DisplayName;
                }
            }
            return id;
        }

        /// <summary>
        /// Resolves a bucket id to its name in the same way as GetSubTaskMember, but a cache miss
        /// reloads every bucket of the plan instead of fetching one item. For example, with id "b2"
        /// not cached, the fetched list [b1, b2] replaces the cached buckets and "b2"'s name is
        /// returned. If the fetch returns nothing, the id itself is returned.
        /// </summary>
        private string GetSubTaskBucket(Plan selectedPlan, string id)
        {

            if (string.IsNullOrEmpty(id))
            {
                return id;
            }

            if (AllPlanDetails != null && AllPlanDetails.Count > 0)
            {
                PlanDetail planDetail = AllPlanDetails[selectedPlan.PlanId];
                BucketWrapper bucket = planDetail != null ? planDetail.Buckets.Where(x => id.Equals(x.id)).FirstOrDefault() : null;
                if (bucket != null)
                {
                    return bucket.name;
                }
                else
                {
                    var buckets = TaskApi.GetBuckets(selectedPlan.PlanId);
                    if (buckets != null && buckets.Buckets != null && buckets.Buckets.Count > 0)
                    {
                        string bucketName = id;
                        // Clears the cache before refilling it so that stale or deleted buckets do
                        // not survive the reload; the loop both rebuilds the cache and picks out
                        // the requested name.
                        planDetail.Buckets.Clear();
                        foreach (var b in buckets.Buckets)
                        {
                            planDetail.Buckets.Add(b);
                            if (b.id == id)
                                bucketName = b.name;
                        }
                        return bucketName;
                    }
                }
            }
            else
            {
                var bucket = TaskApi.GetBuckets(selectedPlan.PlanId)?.Buckets?.Where(x => id.Equals(x.id)).FirstOrDefault();
                if (bucket != null)
                {
                    return bucket.name;
                }
            }
            return id;

        }

        /// <summary>
        /// Attached when an add-subtask window closes, so the view reloads and shows the new child.
        /// </summary>
        private void CreateSubTask_Closed(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Switches to the flat task view. The two toggles act as a pair: checking one unchecks the
        /// other, and the grid rows are resized so the active view gets the remaining space (row 3
        /// star-sized here, row 2 auto). The sort adorner only applies to the tree view, so it is
        /// hidden here.
        /// </summary>
        private void toggleTask_Checked(object sender, RoutedEventArgs e)
        {
            ToggleButton btn = sender as ToggleButton;
            Plan selectedPlan = sbtnPlans.SelectedItem as Plan;
            if (btn == null || selectedPlan == null)
                return;
            if (btn.IsChecked == true)
            {
                if (_treeLinkedTasksSortAdorner != null)
                {
                    _treeLinkedTasksSortAdorner.Visibility = Visibility.Collapsed;
                }
                toggleSubTask.IsChecked = false;
                gridMain.RowDefinitions[2].Height = GridLength.Auto;
                gridMain.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);
                InitializeTask(selectedPlan);
            }
        }
        /// <summary>
        /// Switches to the linked-subtask tree view, which needs a SharePoint cookie collection in
        /// TaskApi.WebSetting. With cookies present the tree loads at once and row 2 takes the
        /// remaining space. Otherwise sign-in runs in the background and the progress bar stays up
        /// until that finishes.
        /// </summary>
        private void toggleSubTask_Checked(object sender, RoutedEventArgs e)
        {
            ToggleButton btn = sender as ToggleButton;
            Plan selectedPlan = sbtnPlans.SelectedItem as Plan;
            if (btn == null || selectedPlan == null)
                return;
            if (btn.IsChecked == true)
            {
                ShowProgressBar(true);
                toggleTask.IsChecked = false;

                if (_treeLinkedTasksSortAdorner != null)
                {
                    _treeLinkedTasksSortAdorner.Visibility = Visibility.Visible;
                }

                if (TaskApi.WebSetting != null && TaskApi.WebSetting.SharePointCookieCollection != null)
                {
                    InitializeSubtasks(selectedPlan);
                    gridMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                    gridMain.RowDefinitions[3].Height = GridLength.Auto;
                }
                else
                {
                    LoadSharePointCookieCollection(selectedPlan);
                }
            }
        }

        /// <summary>
        /// async void, so the caller returns immediately. The handler waits 15000 ms (15 s) before
        /// opening the sign-in dialog. Afterwards it only checks that WebSetting is non-null before
        /// loading the subtasks. If there is still no setting, it turns the progress bar off
        /// itself, because the tree load that would otherwise follow never runs.
        /// </summary>
        private async void LoadSharePointCookieCollection(Plan selectedPlan)
        {
            await Task.Delay(15000);
            SignIn(ConfigurationManager.AppSettings["SiteUrl"]);
            if (TaskApi.WebSetting != null)
            {
                InitializeSubtasks(selectedPlan);
                gridMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                gridMain.RowDefinitions[3].Height = GridLength.Auto;
            }
            else
            {
                ShowProgressBar(false);
            }
        }

        /// <summary>
        /// Opens up to three modal Signin dialogs in a row. The first one that yields a WebSetting
        /// with a SharePoint cookie collection is stored in TaskApi.WebSetting, and the method
        /// stops there. If all three fail, TaskApi.WebSetting keeps its previous value. Exceptions
        /// are logged and swallowed, so callers must inspect WebSetting to learn the outcome.
        /// </summary>
        private void SignIn(string siteURL)
        {
            try
            {
                log.Info("Opening the Sign In window from ManagePlanner.");
                //maintained the count as a workaround as some times if user not successfuly signed in, then webbrowser is not in initialize state and getting failed.
                Signin s = new Signin(siteURL, true);
                s.ShowDialog();
                if (s.WebSetting != null && s.WebSetting.SharePointCookieCollection != null)
                {
                    TaskApi.WebSetting = s.WebSetting;
                    return;
                }
                else
                {
                    log.Info("Sign In attempt 1 failed, lets try again !!");
                }

                //Second try
                Signin s1 = new Signin(siteURL, true);
                s1.ShowDialog();
                if (s1.WebSetting != null && s1.WebSetting.SharePointCookieCollection != null)
                {
                    TaskApi.WebSetting = s1.WebSetting;
                    return;
                }
                else
                {
                    log.Info("Sign In attempt 2 failed, lets try last time !!");
                }
                //last try
                Signin s2 = new Signin(siteURL, true);
                s2.ShowDialog();
                // Third and final attempt: a failure here simply returns with no further retry.
                if (s2.WebSetting == null || s2.WebSetting.SharePointCookieCollection == null)
                {
                    return;
                }
                else
                {
                    TaskApi.WebSetting = s2.WebSetting;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        /// <summary>
        /// Opens the editor for the double-clicked grid row. Rows whose title contains
        /// Constants.GroupTasksHolder are group headers with no planner task behind them, so a
        /// warning is shown instead. Nothing happens while AllTasks is null or empty.
        /// </summary>
        private void dgTasks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (dgTasks.SelectedItem != null)
            {
                if (AllTasks?.Count > 0)
                {
                    var t = dgTasks.SelectedItem as ResolvedTaskWrapper;
                    if (t == null)
                        return;
                    log.Info(t.title);
                    if (!t.title.Contains(Constants.GroupTasksHolder))
                    {
                        ShowEditTask(t.id);
                    }
                    else
                    {
                        MessageBox.Show("This is a group header task. ID: " + t.id + " not exist in the planner!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

            }
        }

        /// <summary>
        /// Tree version of the grid double-click. Here a header is detected with a case-insensitive
        /// StartsWith instead of Contains, so a title that only contains the marker further in is
        /// treated as a real task.
        /// </summary>
        private void treeLinkedTasks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (treeLinkedTasks.SelectedItem != null)
            {
                if (AllTasks?.Count > 0)
                {
                    var t = treeLinkedTasks.SelectedItem as ResolvedTaskWrapper;
                    if (t == null)
                        return;
                    log.Info(t.title);
                    if (!t.title.StartsWith(Constants.GroupTasksHolder, StringComparison.OrdinalIgnoreCase))
                    {
                        ShowEditTask(t.id);
                    }
                    else
                    {
                        MessageBox.Show(Constants.GroupTasksHolder, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

            }
        }

        /// <summary>
        /// Context-menu entry point; the row's task comes from the menu item's DataContext.
        /// </summary>
        private void miAddSubTask_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null || mi.DataContext == null)
                return;
            var subtask = mi.DataContext as ResolvedTaskWrapper;
            if (subtask == null)
                return;
            ShowAddSubTask(subtask);
        }

        /// <summary>
        /// Button entry point; same flow as the context menu, with the task taken from the button's
        /// DataContext.
        /// </summary>
        private void btnAddSubTask_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null || btn.DataContext == null)
                return;
            var subtask = btn.DataContext as ResolvedTaskWrapper;
            if (subtask == null)
                return;
            ShowAddSubTask(subtask);
        }

        /// <summary>
        /// Opens a non-modal add-task window configured to create a child of the given task. The
        /// LinkSetting carries the parent id and tree id into UcAddTask. The tree id is remembered
        /// in _newSubTaskTreeToExpand so ExpandNewSubTaskTree can reopen that branch after the
        /// refresh. Group header rows cannot take children and only produce a warning.
        /// </summary>
        private void ShowAddSubTask(ResolvedTaskWrapper subtask)
        {
            Plan SelectedPlan = sbtnPlans.SelectedItem as Plan;
            if (SelectedPlan == null)
                return;
            if (!subtask.title.Contains(Constants.GroupTasksHolder))
            {
                LinkSetting setting = new LinkSetting();
                setting.ParentTaskId = subtask.id;
                setting.TreeId = subtask.treeId;
                var taskUserControl = new UcAddTask(linkSetting: setting, selectedPlanId: SelectedPlan.PlanId);
                MetroWindow w = Common.GetWindow("Add Subtask To Task: " + subtask.title, 450, 600, true, Brushes.White, false, false);
                w.Content = taskUserControl;
                w.Resources = taskUserControl.Resources;
                w.Show();
                // Subscribing after Show still works because Show returns without waiting for the
                // window to close; the Closed handler then triggers Refresh.
                w.Closed += CreateSubTask_Closed;
                _newSubTaskTreeToExpand = setting.TreeId;
            }
            else
            {
                MessageBox.Show(Constants.GroupTasksHolder, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Expands every top-level tree node whose treeId equals the remembered tree id, including
        /// all of its descendants. It does nothing while no id is remembered. The id is not cleared
        /// here, so later calls expand the same tree again.
        /// </summary>
        private void ExpandNewSubTaskTree()
        {
            if (!string.IsNullOrEmpty(_newSubTaskTreeToExpand))
            {
                foreach (var item in treeLinkedTasks.Items)
                {
                    // Uses the tree's container generator to reach the TreeViewItem that wraps
                    // each data item, since Items holds the data objects rather than the visual
                    // nodes.
                    TreeViewItem tvi = (TreeViewItem)treeLinkedTasks.ItemContainerGenerator.ContainerFromItem(item);
                    ResolvedTaskWrapper rtw = tvi.DataContext as ResolvedTaskWrapper;
                    if (rtw != null && !string.IsNullOrEmpty(rtw.treeId) && rtw.treeId.Equals(_newSubTaskTreeToExpand))
                    {

                        tvi.ExpandSubtree();
                    }
                }
            }


        }
        /// <summary>
        /// Context-menu edit entry point; header rows get a warning instead of an editor.
        /// </summary>
        private void miEditSubTask_Click(object sender, RoutedEventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi == null || mi.DataContext == null)
                return;
            var subtask = mi.DataContext as ResolvedTaskWrapper;
            if (!subtask.title.Contains(Constants.GroupTasksHolder))
            {
                ShowEditTask(subtask.id);
            }
            else
            {
                MessageBox.Show(Constants.GroupTasksHolder, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Button edit entry point; same flow as the context menu, with an extra null check on the
        /// cast DataContext.
        /// </summary>
        private void btnEditSubTask_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null || btn.DataContext == null)
                return;
            var subtask = btn.DataContext as ResolvedTaskWrapper;
            if (subtask == null)
                return;
            if (!subtask.title.Contains(Constants.GroupTasksHolder))
            {
                ShowEditTask(subtask.id);
            }
            else
            {
                MessageBox.Show(Constants.GroupTasksHolder, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Opens a non-modal editor for the task with this id, found in AllTasks. The UcTask is
        /// placed in the window before InitializeUsingTw fills it. Its TWChanged event is wired to
        /// TaskWrapper_Changed so that saved edits flow back into this window. If the id is not
        /// found in AllTasks, a warning box is shown and no editor opens.
        /// </summary>
        private void ShowEditTask(string id)
        {
            if (string.IsNullOrEmpty(id))
                return;
            var task = AllTasks.Where(x => id.Equals(x.id)).FirstOrDefault();
            if (task != null)
            {
                UcTask u = new UcTask();
                u.btnSave.Visibility = Visibility.Visible;
                MetroWindow w = Common.GetWindow(task.title, 500, 800, true, Brushes.LightGray, false, true);
                w.Resources = u.Resources;
                w.Content = u;
                u.InitializeUsingTw(task);
                u.TWChanged += TaskWrapper_Changed;
                w.Show();
            }
            else
            {
                MessageBox.Show(Constants.GroupTasksHolder, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // We are using this function for Testing only
        public void ShowTaskTest()
        {
            // Runs only when no tasks are loaded yet. AllTasks is replaced with the open tasks of
            // Constants.TestPlan, plus its completed ones when ProductSetting.ShowCompletedTasks
            // is on. The editor is then opened for Constants.TestTaskID the same way ShowEditTask
            // does.
            if (AllTasks == null || AllTasks.Count == 0)
            {
                List<TaskWrapper> allTasks = new List<TaskWrapper>();
                var tasks = TaskApi.GetTasks(Constants.TestPlan);

                if (tasks != null)
                {
                    if (tasks.Items != null && tasks.Items.Count > 0)
                    {
                        allTasks.AddRange(tasks.Items);
                    }

                    if (tasks.CompletedItems != null && tasks.CompletedItems.Count > 0 && ProductSetting.ShowCompletedTasks)
                    {

                        allTasks.AddRange(tasks.CompletedItems);
                    }
                }
                AllTasks = new ObservableCollection<TaskWrapper>(allTasks);
                TaskWrapper subtask = AllTasks.Where(x => Constants.TestTaskID.Equals(x.id)).FirstOrDefault();
                if (subtask != null)
                {
                    UcTask u = new UcTask();
                    u.btnSave.Visibility = Visibility.Visible;
                    MetroWindow w = Common.GetWindow(subtask.title, 500, 800, true, Brushes.LightGray, false, true);
                    w.Resources = u.Resources;
                    w.Content = u;
                    u.InitializeUsingTw(subtask);
                    u.TWChanged += TaskWrapper_Changed;
                    w.Show();
                }
                else
                {
                    MessageBox.Show(Constants.GroupTasksHolder, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        /// <summary>
        /// Checked expands every top-level node with its full subtree; unchecked collapses nodes
        /// recursively. Returns early when the tree has no items.
        /// </summary>
        private void btnExpandAll_Checked(object sender, RoutedEventArgs e)
        {

            ToggleButton btn = sender as ToggleButton;
            if (btn == null || treeLinkedTasks == null || treeLinkedTasks.Items.Count == 0)
                return;

            if (btn.IsChecked == true)
            {
                foreach (var item in treeLinkedTasks.Items)
                {
                    TreeViewItem tvi = (TreeViewItem)treeLinkedTasks.ItemContainerGenerator.ContainerFromItem(item);
                    tvi.ExpandSubtree();
                }
            }
            else
            {
                foreach (var item in treeLinkedTasks.Items)
                {
                    DependencyObject obj = treeLinkedTasks.ItemContainerGenerator.ContainerFromItem(item);
                    CollapseTreeviewItems((TreeViewItem)obj);
                }
            }

        }

        /// <summary>
        /// Collapses a node and then walks down its children. Children without a generated
        /// container are skipped, since they have no visual node to collapse.
        /// </summary>
        private void CollapseTreeviewItems(TreeViewItem Item)
        {
            Item.IsExpanded = false;
            foreach (var item in Item.Items)
            {
                DependencyObject obj = Item.ItemContainerGenerator.ContainerFromItem(item);
                if (obj != null)
                {
                    TreeViewItem tvitem = (TreeViewItem)obj;
                    tvitem.IsExpanded = false;
                    if (tvitem.HasItems)
                    {
                        CollapseTreeviewItems(tvitem);
                    }
                }
            }
        }


        /// <summary>
        /// Marking the event handled stops it from bubbling to the tree's ScrollViewer, so
        /// selecting or focusing a node does not make the tree jump-scroll to it.
        /// </summary>
        private void treeLinkedTasks_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Shows the progress bar, then awaits a 50 ms delay so the UI thread can draw the bar
        /// before AttachMailsToCheckedTasks runs synchronously. The loop body runs exactly once.
        /// Afterwards the sort adorner reference is dropped and the view refreshed.
        /// </summary>
        private async void btnAttachMailToTask_Click(object sender, RoutedEventArgs e)
        {
            var SelectedPlan = sbtnPlans.SelectedItem as Plan;

            for (int i = 0; i < 1; i++)
            {
                // Start THE PROGRESSBAR
                ShowProgressBar(true);
                await Task.Delay(50);
                log.Info("START: Attach Mail to Task");
                AttachMailsToCheckedTasks(sender, e);

                // Stop the progressbar
                ShowProgressBar(false);
                log.Info("END: Attach Mail to Task");
                _treeLinkedTasksSortAdorner = null;
                Refresh();
            }
        }

        /// <summary>
        /// Opens the plan's SharePoint list view with the shell's default handler. For a UrlPrefix
        /// of P and plan id 42, the target is P/Lists/PlannerAssignments?View=42. Does nothing
        /// without a URL prefix or a selected plan.
        /// </summary>
        private void btnViewNativePlan_Click(object sender, RoutedEventArgs e)
        {
            var SelectedPlan = sbtnPlans.SelectedItem as Plan;
            if (TaskApi.WebSetting != null && !string.IsNullOrEmpty(TaskApi.WebSetting.UrlPrefix) && SelectedPlan != null)
            {
                var url = string.Format("{0}/Lists/PlannerAssignments?View={1}", TaskApi.WebSetting.UrlPrefix, SelectedPlan.PlanId);
                Process.Start(url);
            }
        }

        /// <summary>
        /// Sets or clears both IsSelected and isLinkedTask on every ResolvedTaskWrapper currently
        /// in the grid's items. Convert.ToBoolean returns false for a null IsChecked, so an
        /// indeterminate box counts as unchecked. Only the clearing path also calls UnselectAll to
        /// drop the grid's own row selection.
        /// </summary>
        private void ckSelectAllTask_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox ckb = sender as CheckBox;
            if (ckb == null)
                return;
            if (Convert.ToBoolean(ckb.IsChecked))
            {
                foreach (var item in dgTasks.Items)
                {
                    ResolvedTaskWrapper rtw = item as ResolvedTaskWrapper;
                    if (rtw != null)
                        rtw.IsSelected = rtw.isLinkedTask = true;
                }
            }
            else
            {
                foreach (var item in dgTasks.Items)
                {
                    ResolvedTaskWrapper rtw = item as ResolvedTaskWrapper;
                    if (rtw != null)
                        rtw.IsSelected = rtw.isLinkedTask = false;
                }
                dgTasks.UnselectAll();
            }
        }

        /// <summary>
        /// Same as the grid version, but it works on the AllSubTasks collection rather than on the
        /// visible items, and it leaves the tree's own selection alone.
        /// </summary>
        private void ckSelectAllSubTask_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox ckb = sender as CheckBox;
            if (ckb == null)
                return;
            if (Convert.ToBoolean(ckb.IsChecked))
            {
                foreach (var item in AllSubTasks)
                {
                    item.IsSelected = item.isLinkedTask = true;
                }
            }
            else
            {
                foreach (var item in AllSubTasks)
                {
                    item.IsSelected = item.isLinkedTask = false;
                }
            }
        }

        /// <summary>
        /// Removes the link between this subtask and its parent. If the subtask has children,
        /// OK/Cancel confirmation is required before continuing. The stored LinkSetting for the
        /// plan and task supplies the tree id and parent id passed to DeleteTreeLinkSetting. A
        /// missing setting ends silently, while exceptions are logged and shown in a message box.
        /// </summary>
        private void btnRemoveSubTask_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn == null || btn.DataContext == null)
                return;
            var subtask = btn.DataContext as ResolvedTaskWrapper;
            if (subtask == null || string.IsNullOrEmpty(subtask.id))
                return;
            if (subtask.childTasks.Count > 0)
            {
                var res = MessageBox.Show(Constants.ChildTaskDeleteMessage, Constants.ConfirmationPopupHeader, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            Plan SelectedPlan = sbtnPlans.SelectedItem as Plan;
            if (SelectedPlan == null)
                return;
            try
            {
                var s = LinkSetting.Get(SelectedPlan.PlanId, subtask.id);
                if (s == null)
                    return;

                TreeLinkSetting.DeleteTreeLinkSetting(SelectedPlan.PlanId, s.TreeId, s.ParentTaskId, subtask.id);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stores the completed-tasks preference and reloads the view. When IsChecked is null,
        /// !IsChecked is also null, and Convert.ToBoolean maps that to false, so neither branch
        /// runs. The setting then stays as it was, but Refresh still runs.
        /// </summary>
        private void ckShowCompletedTasks_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox ckb = sender as CheckBox;
            if (Convert.ToBoolean(ckb.IsChecked))
            {
                ProductSetting.ShowCompletedTasks = true;
            }
            else if (Convert.ToBoolean(!ckb.IsChecked))
            {
                ProductSetting.ShowCompletedTasks = false;
            }
            Refresh();
        }


    }
}
