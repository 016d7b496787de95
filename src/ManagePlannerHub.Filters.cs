/*
 * Code-behind for a window that lists the tasks of the selected plan, either as a flat grid
 * (dgTasks) or as a task tree with subtasks (treeLinkedTasks), chosen by toggleSubTask. Selecting
 * a plan or refreshing reloads it in the current mode. A search predicate filters the grid's view
 * and can look into child tasks, and grouping rebuilds that view from the GroupBy choices held in
 * lvFilters. Export, import, add and edit open further windows; import and edit feed back through
 * Refresh and TaskWrapper_Changed, which update the shared AllTasks and AllResolvedTasks lists.
 * SetGroupByValues must run before InitializeGrouping, which casts lvFilters.ItemsSource to
 * List<GroupBy>.
 */
using log4net;
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for ManagePlannerHub.xaml
    /// </summary>
    public partial class ManagePlannerHub : MetroWindow
    {
        #region Filters
        /// <summary>
        /// Implementation of filter predicate
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private bool SearchFilter(object item)
        {
            // The view calls this once per item on every refresh, so it logs once per row.
            log.Info("");

            // An empty search box accepts every row, so clearing the text and refreshing shows the
            // full list again.
            if (string.IsNullOrEmpty(tbSearch.Text))
                return true;

            // Each check is a case-insensitive substring test, so a search for "ann" matches an
            // assignedTo value of "Joanna". The first matching field returns true and the later
            // fields are not examined.
            if (!string.IsNullOrEmpty((item as ResolvedTaskWrapper).title) && (item as ResolvedTaskWrapper).title.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!string.IsNullOrEmpty((item as ResolvedTaskWrapper).bucketId) && (item as ResolvedTaskWrapper).bucketId.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!string.IsNullOrEmpty((item as ResolvedTaskWrapper).percentComplete) && (item as ResolvedTaskWrapper).percentComplete.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!string.IsNullOrEmpty((item as ResolvedTaskWrapper).assignedBy) && (item as ResolvedTaskWrapper).assignedBy.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            if (!string.IsNullOrEmpty((item as ResolvedTaskWrapper).assignedTo) && (item as ResolvedTaskWrapper).assignedTo.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (!string.IsNullOrEmpty((item as ResolvedTaskWrapper).createdBy) && (item as ResolvedTaskWrapper).createdBy.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Date fields are matched on their ToString text, so whether a typed date matches
            // depends on the format that ToString produces.
            if ((item as ResolvedTaskWrapper).startDateTime != null)
                if ((item as ResolvedTaskWrapper).startDateTime.ToString().IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

            if ((item as ResolvedTaskWrapper).dueDateTime != null)
                if ((item as ResolvedTaskWrapper).dueDateTime.ToString().IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

            if ((item as ResolvedTaskWrapper).completedDateTime != null)
                if ((item as ResolvedTaskWrapper).completedDateTime.ToString().IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

            // Child tasks are searched only in subtask mode and only when the row has children, so
            // a parent row stays visible when any descendant matches.
            if (toggleSubTask.IsChecked == true && (item as ResolvedTaskWrapper).childTasks != null && (item as ResolvedTaskWrapper).childTasks.Count > 0)
                if (RecursiveSearchFilter(item))
                    return true;


            return false;
        }
        #region Recursive Filters
        /// <summary>
        /// Walks the children depth first and stops at the first match. It checks fewer fields than
        /// SearchFilter: title, percentComplete, assignedTo, startDateTime and dueDateTime only, so
        /// a match on bucketId or createdBy in a child does not keep its parent visible.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private bool RecursiveSearchFilter(object item)
        {
            var rw = item as ResolvedTaskWrapper;
            // A child that is not a ResolvedTaskWrapper makes the cast yield null, so the descent
            // stops on that branch without a match.
            if (rw == null) return false;

            // Reads rw.childTasks without a null check; both callers test childTasks for null and
            // emptiness before they recurse.
            foreach (var childTask in rw.childTasks)
            {
                if (!string.IsNullOrEmpty(childTask.title) && childTask.title.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (!string.IsNullOrEmpty(childTask.percentComplete) && childTask.percentComplete.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (!string.IsNullOrEmpty(childTask.assignedTo) && childTask.assignedTo.IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (childTask.startDateTime != null)
                    if (childTask.startDateTime.ToString().IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;

                if (childTask.dueDateTime != null)
                    if (childTask.dueDateTime.ToString().IndexOf(tbSearch.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;

                if (childTask.childTasks != null && childTask.childTasks.Count > 0)
                    if (RecursiveSearchFilter(childTask))
                        return true;
            }
            return false;
        }
        #endregion
        #endregion

        #region Button Group By
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void SetGroupByValues()
        {
            // Offers eight grouping choices. Each PropertyName must match a property on the row
            // items, because InitializeGrouping passes it straight to PropertyGroupDescription.
            // All start ungrouped, and IsGrouped is the flag InitializeGrouping reads.
            List<GroupBy> lstGroupBy = new List<GroupBy>() {
                new GroupBy(){
                    DisplayName="Title",
                    PropertyName="title",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Assigned To",
                    PropertyName="assignedTo",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Start Date",
                    PropertyName="startDateTime",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Due Date",
                    PropertyName="dueDateTime",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Completed Date",
                    PropertyName="completedDateTime",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Percent Complete",
                    PropertyName="percentComplete",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Created By",
                    PropertyName="createdBy",
                    IsGrouped=false
                },
                new GroupBy(){
                    DisplayName="Bucket",
                    PropertyName="bucketId",
                    IsGrouped=false
                }
            };


            lvFilters.ItemsSource = lstGroupBy;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void InitializeGrouping()
        {
            log.Info("");
            var dataSource = new CollectionViewSource();

            // When the grid is already grouped, its ItemsSource is a ListCollectionView. The
            // underlying SourceCollection is taken instead so the new view wraps the raw list and
            // not the old view.
            if (dgTasks.IsGrouping)
            {
                var collectionview = dgTasks.ItemsSource as ListCollectionView;
                dataSource.Source = collectionview.SourceCollection;
            }
            else
                dataSource.Source = dgTasks.ItemsSource;

            // The selected choices keep their list order, and each becomes one nesting level. With
            // Assigned To and Bucket both checked, rows are grouped by assignee, then by bucket
            // inside each assignee.
            var listgroupby = (lvFilters.ItemsSource as List<GroupBy>).Where(m => m.IsGrouped == true).ToList();

            foreach (var groupby in listgroupby)
            {
                dataSource.GroupDescriptions.Add(new PropertyGroupDescription(groupby.PropertyName));
            }
            

            if (dataSource.View != null && listgroupby.Count != 0)
            {
                // ItemsSource is cleared before the new view is assigned so the grid rebinds to
                // it.
                dgTasks.ItemsSource = null;
                dgTasks.ItemsSource = dataSource.View;
            }
            else
            {
                // No grouping is chosen, so the groups are cleared on the current view and the
                // grid is bound to the plain collection again.
                if (dgTasks.ItemsSource is ListCollectionView listCollectionView)
                {
                    //clear the existing groups
                    listCollectionView.GroupDescriptions.Clear();
                    //attach the original source to collection view
                    dataSource.Source = listCollectionView.SourceCollection;
                    //set the latest source to datagrid
                    dgTasks.ItemsSource = null;
                    dgTasks.ItemsSource = listCollectionView.SourceCollection;
                }
            }
        }
        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void MetroWindow_ManagePlannerHub_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                log.Info("");

                // Restores the completed-tasks checkbox from the stored setting before the plans
                // load.
                ckShowCompletedTasks.IsChecked = ProductSetting.ShowCompletedTasks;

                LoadPlans();

                // Fills lvFilters here, which has to happen before any grouping handler casts its
                // ItemsSource.
                SetGroupByValues();

                lvMembers.ItemsSource = AllMembers;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Any load failure is logged and shown, and the window stays open.
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region Helper Methods
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void sbtnPlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null or not a Plan when the selection is cleared, and nothing is
            // reloaded in that case.
            var plan = sbtnPlans.SelectedItem as Plan;

            if (plan != null)
            {
                LoadPlanImage(plan);

                RefreshMembers(plan);
                
                // The mode switch decides which loader runs: the tree loader for subtasks, the
                // grid loader otherwise.
                if (toggleSubTask.IsChecked == true) InitializeSubtasks(plan); else InitializeTask(plan);
            }
        }



        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private async void InitializeTask(Plan selectedPlan)
        {
            try
            {
                // This is async void, so the caller cannot await it or catch its errors; the
                // try/catch here is where failures from LoadTasksGrid surface.
                if (selectedPlan == null)
                    return;

                log.Info(selectedPlan.PlanId);
                
                ShowProgressBar(true);

                dgTasks.Visibility = Visibility.Visible;
                gridTreeLinkTask.Visibility = Visibility.Collapsed;
                // Grouping is enabled only in grid mode, since it works on dgTasks.
                toggleGroupBy.IsEnabled = true;
                await LoadTasksGrid(selectedPlan);
                
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // On failure the progress bar is hidden directly and gridMain is made visible
                // again before the message is shown.
                progressBar.Visibility = Visibility.Collapsed;
                gridMain.Visibility = Visibility.Visible;
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private async void InitializeSubtasks(Plan selectedPlan)
        {
            try
            {
                if (selectedPlan == null)
                    return;

                ShowProgressBar(true);

                log.Info(selectedPlan.PlanId);

                // Tree mode hides the grid and disables grouping, because grouping only applies to
                // dgTasks.
                dgTasks.Visibility = Visibility.Collapsed;
                gridTreeLinkTask.Visibility = Visibility.Visible;
                toggleGroupBy.IsEnabled = false;
                treeLinkedTasks.ItemsSource = null;

                // The three task lists are emptied before loading so tasks from a previously
                // selected plan do not mix with the new ones.
                AllTasks.Clear();
                AllRecursiveSubTasks.Clear();
                AllSubTasks.Clear();

                await LoadTasksWithSubtasks(selectedPlan);

                btnImport.Visibility = Visibility.Visible;
                btnExport.Visibility = Visibility.Visible;

                // Re-enables the controls that Refresh disables, once loading has finished without
                // an exception.
                btnImport.IsEnabled = true;
                btnExport.IsEnabled = true;
                btnRefresh.IsEnabled = true;
                wpSearch.IsEnabled = true;

                toggleSubTask.IsEnabled = true;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                ShowProgressBar(false);
                MessageBox.Show(ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void ShowProgressBar(bool status)
        {
                // Visibility is only changed when it differs from the request. IsVisible is false
                // while an ancestor is hidden, so a show request still sets Visible in that case.
                if(status == true && progressBar.IsVisible == false)
                    progressBar.Visibility = Visibility.Visible;
                else
                {
                    if(status == false && progressBar.IsVisible == true)
                        progressBar.Visibility = Visibility.Collapsed;
                }
        }
        #endregion

        #region Filer Applied
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void ckGroupBy_Checked(object sender, RoutedEventArgs e)
        {
            log.Info("");
            // Regrouping puts a new view or collection on the grid, and the earlier Filter does
            // not carry over, so the predicate is attached again to the view now in use.
            InitializeGrouping();

            // GetDefaultView returns the view itself when ItemsSource is already a view, and the
            // collection's default view when ItemsSource is the plain list.
            CollectionViewSource.GetDefaultView(dgTasks.ItemsSource).Filter = SearchFilter;
        }
        #endregion

        #region Export
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                log.Info("");
                if (AllResolvedTasks != null && AllResolvedTasks.Count > 0)
                {
                    var ltr = new List<ResolvedTaskWrapper>();
                    // With toggleTask checked, only top-level tasks that have children are
                    // exported, falling back to all tasks if none have any. For example, 10 tasks
                    // of which 3 have children export those 3.
                    if (toggleTask.IsChecked == true)
                    {
                        ltr = AllResolvedTasks.Where(m => m.childTasks.Count != 0).ToList();
                        if (ltr.Count == 0)
                            ltr = AllResolvedTasks.ToList();
                    }
                    else if (toggleTask.IsChecked == false)
                    {
                        ltr = AllSubTasks.Where(m => m.childTasks.Count != 0).ToList();
                        if (ltr.Count == 0)
                            ltr = AllSubTasks.ToList();
                    }

                    Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "Excel sheet (.xlsx)|*.xlsx", // Filter files by extension 
                        DefaultExt = ".xlsx" // Default file extension                    
                    };
                    

                    if (dlg.ShowDialog() == true)
                    {
                        // The export itself runs in ExportForm with the chosen file path; this
                        // handler only picks the rows.
                        var exportForm = new UI.ExportForm(dlg.FileName, ltr);
                        exportForm.Show();
                    }
                }
            }
            catch (Exception ex)
            {
                // Export errors are only logged; no message is shown to the user.
                log.Error(ex);
            }


        }
        #endregion

        #region Import
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            log.Info("");
            var importPage = new UI.ImportTasks();
            // ShowDialog blocks until the import window closes, so DialogResult is set by the time
            // it is read.
            importPage.ShowDialog();

            if (importPage.DialogResult.HasValue)
            {

                if (importPage.DialogResult == true)
                {
                    var res = importPage.GetSelectedObj();

                    if (res.Count > 0)
                    {
                        var actionPerformer = new UI.ActionPerformer(res);
                        actionPerformer.Show();
                        // Show does not block, so subscribing after it still catches the close;
                        // closing the action window then reloads the plan through Refresh.
                        actionPerformer.Closed += Action_Closed;
                    }
                }
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void Action_Closed(object sender, EventArgs e)
        {
            Refresh();
        }
        #endregion

        #region Refresh
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            popAction.IsOpen = false;
            Refresh();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void Refresh()
        {
            // Disables refresh, export, search and the mode switch while reloading, which blocks
            // repeat clicks. Only InitializeSubtasks enables them again at its end.
            ckSelectAllTask.IsChecked = false;
            btnRefresh.IsEnabled = false;
            btnExport.IsEnabled = false;
            wpSearch.IsEnabled = false;
            toggleSubTask.IsEnabled = false;

            if (sbtnPlans.SelectedItem != null)
            {
                var plan = sbtnPlans.SelectedItem as Plan;
                if (toggleSubTask.IsChecked == true) InitializeSubtasks(plan); else InitializeTask(plan);
            }
        }
        #endregion

        #region Add Task
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnAddNewTask_Click(object sender, RoutedEventArgs e)
        {
            log.Info("");
            popAction.IsOpen = false;

            var selectedPlan = sbtnPlans.SelectedItem as Plan;

            // With no plan selected, the task form gets an empty plan id.
            UcAddTask ucAddTask = new UcAddTask(selectedPlan != null ? selectedPlan.PlanId : string.Empty, ThisAddIn.AddIn.MappedOutlookAccount);

            var metroWindow = Common.GetWindow("Create Task", 500, 600, true, Brushes.White, false, false);
            metroWindow.Content = ucAddTask;
            // Copies the control's resources onto the host window so resources defined on the
            // control are also available on the window.
            metroWindow.Resources = ucAddTask.Resources;
            metroWindow.Show();
        }
        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // Refreshing the view reruns its Filter predicate; the view refreshed depends on which
            // control is showing in the current mode.
            if (toggleSubTask.IsChecked == true)
                CollectionViewSource.GetDefaultView(treeLinkedTasks.ItemsSource).Refresh();
            else
                CollectionViewSource.GetDefaultView(dgTasks.ItemsSource).Refresh();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnEditTask_Click(object sender, RoutedEventArgs e)
        {
            var btnTask = sender as Button;
            if (btnTask != null && AllTasks.Count > 0)
            {
                // The button's Tag holds the task id that is looked up in AllTasks.
                log.Info(btnTask.Tag.ToString());
                var taskW = AllTasks.Where(m => m.id == btnTask.Tag.ToString()).FirstOrDefault();

                // _ucTask is replaced on each click, so the field refers to the last opened editor
                // only.
                _ucTask = new UcTask();
                _ucTask.btnSave.Visibility = Visibility.Visible;
                var metroWindow = Common.GetWindow(taskW.title, 500, 800, true, Brushes.LightGray, false, true);
                metroWindow.Resources = _ucTask.Resources;
                metroWindow.Content = _ucTask;

                _ucTask.InitializeUsingTw(taskW);

                // Saving in the editor raises TWChanged, which updates the in-memory lists without
                // a full reload.
                _ucTask.TWChanged += TaskWrapper_Changed;

                metroWindow.Show();
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void Controller_Canceled(object sender, EventArgs e)
        {
            log.Info("");
            ProgressDialogController controller = sender as ProgressDialogController;
            if (controller != null)
                controller.CloseAsync();
        }

        #region Event Hook - Notification in case of task upadate
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void TaskWrapper_Changed(TaskWrapper updatedTw)
        {
            log.Info("");

            // Nothing is updated until both lists have been loaded.
            if (AllResolvedTasks.Count == 0 || AllTasks.Count == 0)
                return;

            var plan = sbtnPlans.SelectedItem as Plan;
            if (plan == null)
                return;

            var filteredP = AllTasks.Where(m => m.id == updatedTw.id).FirstOrDefault();
            if (filteredP != null)
            {
                // Remove then Insert at the same index keeps the task in its original position. A
                // task at index 4 stays at index 4 with the new data.
                var index = AllTasks.IndexOf(filteredP);
                if (index != -1)
                {
                    AllTasks.Remove(filteredP);
                    AllTasks.Insert(index, updatedTw);

                }
            }

            //ResolvedTaskW updation --only if already created
            var twr1 = AllResolvedTasks.FirstOrDefault(m => m.id == updatedTw.id);

            // The updated task is resolved against the current plan; the result is only used if a
            // resolved entry with the same id already exists, and tasks not found are not added.
            var newResolvedTask = Resolve(plan, updatedTw);
            if (twr1 != null)
            {
                var index = AllResolvedTasks.IndexOf(twr1);
                if (index != -1)
                {
                    AllResolvedTasks.Remove(twr1);
                    AllResolvedTasks.Insert(index, newResolvedTask);
                }
            }
        }
        #endregion

        #region CommandBinding

        public ICommand BtnSearchCmd
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
get
            {
                // The command is created on first access and cached in btnSearchCmd. It can always
                // execute and forwards its parameter to ExecuteSearch.
                return btnSearchCmd ?? (btnSearchCmd = new CommandHandler
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => ExecuteSearch(x)
                });
            }
        }
        #endregion

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnClosePopMembers_Click(object sender, RoutedEventArgs e)
        {
            popMembers.IsOpen = false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
private void btnClosePopFilter_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the popup; the IsGrouped flags in lvFilters keep their state until the
            // grouping handler runs again.
            popFilter.IsOpen = false;
        }
    }
}
