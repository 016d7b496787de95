/*
 * Shows each Planner task linked to one Outlook mail as its own tab and lets the user save a task,
 * link more, unlink one, or unlink all. Initialize reads a map of plan ids to task ids from a
 * user-defined field on the mail, fetches each plan's tasks through TaskApi, keeps the matches in
 * _linkedPlannerTasks, and adds one tab per match holding an empty UcTask. Selecting a tab fills
 * that UcTask from the cached task the first time only. Unlinking edits the same stored map,
 * writes it back as JSON and saves the mail. Closing the link window and unlinking all both call
 * Initialize again to rebuild from the stored field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using log4net;
using MahApps.Metro.Controls;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for UcLinkedTasks.xaml
    /// </summary>
    public partial class UcLinkedTasks : UserControl
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only when Initialize receives a MailItem; the link, unlink and unlink-all handlers
        /// all act on it, so they rely on Initialize having run with a mail first.
        /// </summary>
        private MailItem _mailItem;

        /// <summary>
        /// Replaced with each plan's fetch inside Initialize's loop, so afterwards it holds only
        /// the last plan fetched.
        /// </summary>
        private List<TaskWrapper> _allPlannerTasks;

        /// <summary>
        /// Accumulates matches across all plans; tab loading in InitializeTab looks tasks up here
        /// by id.
        /// </summary>
        private List<TaskWrapper> _linkedPlannerTasks;

        #region Constructor

        /// <summary>
        /// UcLinkedTasks
        /// </summary>
        public UcLinkedTasks()
        {
            _allPlannerTasks = new List<TaskWrapper>();
            _linkedPlannerTasks = new List<TaskWrapper>();
            InitializeComponent();
        }

        #endregion

        #region Public method

        /// <summary>
        /// Reload the tab
        /// </summary>
        /// <param name="targetItem">selected item</param>
        public void Initialize(object targetItem)
        {
            try
            {
                // Clearing first lets Initialize run again on the same control, which the link
                // window's close and unlink-all both do; without it tabs and cached tasks would
                // pile up.
                _allPlannerTasks.Clear();
                _linkedPlannerTasks.Clear();
                tabAllTasks.Items.Clear();
                // Any other item type keeps the previous _mailItem and ends with no tabs, since
                // the lists and tabs were just cleared.
                if (targetItem is MailItem)
                {
                    _mailItem = targetItem as MailItem;
                    // Each key is a plan id passed to TaskApi.GetAllTasks, and each value holds
                    // that plan's linked task ids.
                    var linkedTasks = _mailItem.GetListString(ProductSetting.UserDefinedField_Id);
                    #region Get tasks from plan

                    if (linkedTasks.Count > 0)
                    {
                        lbMessage.Visibility = Visibility.Collapsed;
                        // When this reports false no plan is fetched and the permission message is
                        // shown instead of tabs.
                        if (TaskApi.SetWebSettingIfNull(true))
                        {
                            foreach (var linkedTask in linkedTasks)
                            {
                                // Each plan is fetched in its own try, so a failing plan logs and
                                // warns, then the loop continues; tasks already found for earlier
                                // plans are kept.
                                try
                                {
                                    _allPlannerTasks = TaskApi.GetAllTasks(linkedTask.Key);
                                    // The null-conditional check skips a plan whose fetch returns
                                    // null or nothing; linked ids not present in the fetched list
                                    // are skipped without notice.
                                    if (_allPlannerTasks?.Count > 0)
                                        foreach (var taskId in linkedTask.Value)
                                        {
                                            var plannerTask = _allPlannerTasks.Where(a => a.id == taskId).FirstOrDefault();
                                            if (plannerTask != null) _linkedPlannerTasks.Add(plannerTask);
                                        }
                                }
                                catch (System.Exception ex)
                                {
                                    Log.Error($"Cannot get tasks in plan: {linkedTask.Key}", ex);
                                    MessageBox.Show($"Sorry, can't connect to get tasks in plan due to { ex.Message }", "Info", MessageBoxButton.OK, MessageBoxImage.Warning);
                                }
                            }
                        }
                        else
                        {
                            lbMessage.Visibility = Visibility.Visible;
                            lbMessage.Content = "Sorry, we don't have permission to view/edit this plan.";
                        }
                    }
                    else
                    {
                        lbMessage.Visibility = Visibility.Visible;
                        lbMessage.Content = "Sorry, this mail has not linked any plans/tasks yet.";
                    }

                    #endregion Get tasks from plan
                }

                #region renew tab data

                // Tabs start with an empty UcTask whose data loads on first selection; Uid carries
                // the task id and Tag the plan id, which save, unlink and InitializeTab read back.
                foreach (var task in _linkedPlannerTasks)
                {
                    UcTask ucTask = new UcTask()
                    {
                        Background = System.Windows.Media.Brushes.LightGray,
                        BorderBrush = System.Windows.Media.Brushes.LightGray,
                        BorderThickness = new Thickness(5),
                        Margin = new Thickness(10, 0, 10, 0),
                    };
                    MetroContentControl metroContentControl = new MetroContentControl()
                    { Content = ucTask, };

                    var tabItem = new TabItem
                    {
                        Content = metroContentControl,
                        Header = task.title,
                        Uid = task.id,
                        Tag = task.planId,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center
                    };

                    MahApps.Metro.Controls.ControlsHelper.SetHeaderFontSize(tabItem, 20);

                    tabAllTasks.Items.Add(tabItem);
                }

                // With exactly one tab it is selected and focused, so the selection handler can
                // load its task without the user picking it.
                if (tabAllTasks.Items?.Count == 1)
                {
                    var onlyTab = tabAllTasks.Items[0] as TabItem;
                    tabAllTasks.SelectedIndex = 0;
                    onlyTab.Focus();
                }
            }
            #endregion renew tab data
            catch (System.Exception ex)
            {
                Log.Error(ex);
            }
        }

        #endregion Public method
        #region Button event
        /// <summary>
        /// Save item
        /// </summary>
        /// <param name="sender">The sender button</param>
        /// <param name="e">The EventArgs instance containing the event data.</param>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            TabItem selectTabItem = tabAllTasks.SelectedItem as TabItem;
            // Acts only on a tab built by Initialize: content present and Uid holding a task id.
            if (selectTabItem != null && selectTabItem.Content != null && !string.IsNullOrEmpty(selectTabItem.Uid))
            {
                var controlContainer = selectTabItem.Content as MahApps.Metro.Controls.MetroContentControl;
                if (controlContainer == null)
                    return;
                var ucTask = controlContainer.Content as UcTask;
                // A tab that was never selected still has an uninitialized UcTask, so saving it is
                // skipped with no message.
                if (ucTask.IsTaskInitialized)
                {
                    ucTask.Save();
                    MessageBox.Show("The task '" + selectTabItem.Header + "' was saved", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Link a new task
        /// </summary>
        /// <param name="sender">The sender button</param>
        /// <param name="e">The EventArgs instance containing the event data.</param>
        private void btnLink_Click(object sender, RoutedEventArgs e)
        {
            // The window gets the current mail; Closed is hooked so closing it always rebuilds the
            // tabs from the mail's field, whether or not anything was linked.
            var selectionPanel = new ManagePlannerHub(_mailItem);
            selectionPanel.Show();
            selectionPanel.Closed += SelectLinkTasks_Closed;
        }

        /// <summary>
        /// Return value
        /// </summary>
        /// <param name="sender">The sender SelectLinkTasks</param>
        /// <param name="e">The EventArgs instance containing the event data.</param>
        private void SelectLinkTasks_Closed(object sender, EventArgs e)
        {
            Initialize(_mailItem);
        }

        /// <summary>
        /// Un-link the selected task
        /// </summary>
        /// <param name="sender">The sender button</param>
        /// <param name="e">The EventArgs instance containing the event data.</param>
        private void btnUnLink_Click(object sender, RoutedEventArgs e)
        {
            TabItem selectTabItem = tabAllTasks.SelectedItem as TabItem;
            // The confirmation appears only after the same tab checks UnLinkTask makes; UnLinkTask
            // reads the selection itself, so it also serves the deleted-task callback, which has
            // no sender.
            if (selectTabItem != null && selectTabItem.Content != null && !string.IsNullOrEmpty(selectTabItem.Uid)
                   && MessageBox.Show("Are you sure to remove this task '" + selectTabItem.Header + "'?", "Confirmation",
                   MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                UnLinkTask();
            }
        }

        /// <summary>
        /// Un link task and remove from properties
        /// </summary>
        private void UnLinkTask()
        {
            try
            {
                TabItem selectTabItem = tabAllTasks.SelectedItem as TabItem;
                if (selectTabItem != null && selectTabItem.Content != null && !string.IsNullOrEmpty(selectTabItem.Uid))
                {
                    #region Remove from property

                    // Reads the field again rather than cached state, so the edit applies to what
                    // is stored on the mail now.
                    var linkedTasks = _mailItem.GetListString(ProductSetting.UserDefinedField_Id);
                    // One plan holding one task: instead of writing an empty map, the field is set
                    // to "" and the mail returned to Outlook's standard message class IPM.Note,
                    // and the no-links message is shown.
                    if (linkedTasks.Count == 1 && linkedTasks[linkedTasks.Keys.FirstOrDefault()]?.Count == 1)
                    {
                        linkedTasks.Remove(selectTabItem.Tag.ToString());
                        _mailItem.SetString(ProductSetting.UserDefinedField_Id, "");
                        _mailItem.MessageClass = "IPM.Note";
                        lbMessage.Visibility = Visibility.Visible;
                        lbMessage.Content = "Sorry, this mail has not linked any plans/tasks yet.";
                    }
                    else
                    {
                        // Example: with {"p1":["t1","t2"],"p2":["t3"]}, unlinking t3 drops key p2
                        // entirely, while unlinking t1 leaves p1 with ["t2"]; the map is then
                        // written back as JSON.
                        if (linkedTasks[selectTabItem.Tag.ToString()] != null && linkedTasks[selectTabItem.Tag.ToString()].Contains(selectTabItem.Uid))
                        {
                            if (linkedTasks[selectTabItem.Tag.ToString()].Count == 1)
                                linkedTasks.Remove(selectTabItem.Tag.ToString());
                            else
                                linkedTasks[selectTabItem.Tag.ToString()].Remove(selectTabItem.Uid);
                            _mailItem.SetString(ProductSetting.UserDefinedField_Id, JsonConvert.SerializeObject(linkedTasks));
                        }
                    }
                    #endregion Remove from property
                    // Save persists either branch; the tab is removed only after it succeeds, and
                    // an exception skips removal and the message and is logged instead.
                    _mailItem.Save();

                    tabAllTasks.Items.Remove(selectTabItem);
                    tabAllTasks.Items.Refresh();
                    MessageBox.Show("The task was unlinked", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            } catch (System.Exception e) {
                Log.Error(e);
            }
        }
        #endregion Button event

        #region change tab initilize task when click for firt time
        /// <summary>
        /// Handles the SelectionChanged event of the tabAllTasks control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs" /> instance containing the event data.</param>
        private void tabAllTasks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event; marking it handled stops it bubbling further,
            // and the OriginalSource check ignores selection events bubbling up from controls
            // nested inside a tab, such as lists in a UcTask.
            e.Handled = true;
            var tabControl = sender as TabControl;
            if (tabControl == null) return;

            var selectedTab = tabControl.SelectedItem as TabItem;
            if (e.OriginalSource is TabControl && selectedTab != null && selectedTab.Content != null && !string.IsNullOrEmpty(selectedTab.Uid))
            {
                InitializeTab(selectedTab);
            }
        }

        /// <summary>
        /// Initialize the selecetd
        /// </summary>
        /// <param name="selectedTab">The selected Tab</param>
        private void InitializeTab(TabItem selectedTab)
        {
            // Finds the cached task by the tab's Uid; a tab whose id is not cached is left empty.
            var plannerTask = _linkedPlannerTasks.Count > 0 ? _linkedPlannerTasks.Where(a => a.id == selectedTab.Uid).FirstOrDefault() : null;
            if (plannerTask == null)
                return;
            var controlContainer = selectedTab.Content as MahApps.Metro.Controls.MetroContentControl;
            if (controlContainer == null)
                return;
            var ucTask = controlContainer.Content as UcTask;
            // IsTaskInitialized makes loading and the LinkedTWDeleted subscription happen once per
            // tab, so revisiting a tab does not reload it over unsaved edits or attach a second
            // handler.
            if (!ucTask.IsTaskInitialized)
            {
                ucTask.InitializeUsingTw(plannerTask);
                ucTask.IsTaskInitialized = true;
                ucTask.LinkedTWDeleted += LinkedTW_Deleted;
            }
        }

        /// <summary>
        /// LinkedTW_Deleted
        /// </summary>
        private void LinkedTW_Deleted()
        {
            // Unlinks whichever tab is selected when the event fires, which is the raising task's
            // tab as long as the selection has not moved.
            UnLinkTask();
        }
        #endregion

        /// <summary>
        /// UnLink All tasks
        /// </summary>
        /// <param name="sender">The sender button</param>
        /// <param name="e">The EventArgs instance containing the event data.</param>
        private void btnUnLinkAll_Click(object sender, RoutedEventArgs e)
        {
            // The field and message class are cleared in a single save, then Initialize rebuilds
            // the tabs from the emptied field.
            if (MessageBox.Show("Are you sure to remove all links from mail?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                _mailItem.MessageClass = "IPM.Note";
                _mailItem.SetString(ProductSetting.UserDefinedField_Id, "");
                _mailItem.Save();
                Initialize(_mailItem);
                MessageBox.Show("All tasks was unlinked", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
