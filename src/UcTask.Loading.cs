/*
 * Loads a Planner task's plan, bucket, people and details into this WPF control and keeps the host
 * window from closing over unsaved edits. On load, the plan list is fetched off the UI thread and
 * the task's plan is selected. If the plan is not in the list, a unified group lookup supplies
 * one; otherwise the editing controls are hidden and a message is shown. Each loader awaits one
 * TaskApi call on a pool thread, fills its controls, and logs and shows any error. The closing
 * handler compares the UI with CurrentTw, CurrentTdw and _ckList, the last two of which
 * LoadTaskDetails fills.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using OL = Microsoft.Office.Interop.Outlook;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for UcTask.xaml
    /// </summary>
    public partial class UcTask : System.Windows.Controls.UserControl
    {        private async void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            // IsCloseConfirmed lets this handler's own window.Close() calls go through; without
            // it, that second Close would run the comparison again and prompt a second time.
            if (!IsCloseConfirmed)
            {
                var currentTw = GetUiValue();
                // The task counts as edited if its fields differ from CurrentTw, or its checklist
                // or notes differ from CurrentTdw. The last two checks only apply once
                // LoadTaskDetails has set CurrentTdw.
                if (OutlookItemExtension.IsDiffFromNew(CurrentTw, currentTw) ||
                (CurrentTdw != null && OutlookItemExtension.IsChecklistChanged(CurrentTdw.Checklist, _ckList.ToList())) ||
                (CurrentTdw != null && !(OutlookItemExtension.IsEqual(tbDescription.Text, CurrentTdw.Notes))))
                {

                    var window = sender as MetroWindow;
                    if (window == null)
                        return;
                    // Cancel must be set before the first await, because an async void handler
                    // returns to the caller at that point and the window reads Cancel then.
                    e.Cancel = true;
                    var result = await DialogManager.ShowMessageAsync(window, UIConstants.NotSavedTaskTitle,
                           UIConstants.NotSavedTaskMessage, MessageDialogStyle.AffirmativeAndNegative);
                    if (result == MessageDialogResult.Affirmative)
                    {
                        ProgressDialogController _controller = await DialogManager.ShowProgressAsync(window, UIConstants.PleaseWaitButton, UIConstants.SavingTaskLoader);
                        try
                        {
                            // Save runs on the UI thread through the Dispatcher, between an
                            // indeterminate progress display and a short success message.
                            _controller.SetIndeterminate();
                            await Task.Delay(1000);
                            await Dispatcher.InvokeAsync(Save);
                            _controller.SetTitle("");
                            _controller.SetMessage(UIConstants.SaveSuccessful);
                            await Task.Delay(500);
                            await _controller.CloseAsync();
                            // The flag is set before Close so that the Closing event raised again
                            // by Close skips the prompt.
                            IsCloseConfirmed = true;
                            window.Close();
                        }
                        catch (Exception ex)
                        {
                            // On failure the window stays open, since the close was already
                            // cancelled, and the progress dialog becomes cancelable and shows the
                            // error message.
                            _controller.SetCancelable(true);
                            _controller.Canceled += Controller_Canceled;
                            _controller.SetTitle(UIConstants.Error);
                            _controller.SetMessage(ex.Message);
                            Log.Error(ex);
                        }
                    }
                    else
                    {
                        // A negative answer drops the edits and closes without saving.
                        IsCloseConfirmed = true;
                        window.Close();
                    }
                }
            }
        }

        private async void UcTask_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Plans are fetched on the thread pool, and the code after the await runs back on
                // the UI thread, so it can touch the controls.
                _allPlans = await Task.Run(() => TaskApi.GetAllPlans());
                if (_allPlans.Any())
                {
                    ddbtnPlans.ItemsSource = _allPlans;
                    ddbtnPlans.DisplayMemberPath = UIConstants.DisplayName;
                    var _planFromId = _allPlans.FirstOrDefault(x => x.PlanId == CurrentTw.planId);
                    if (_planFromId != null)
                        ddbtnPlans.SelectedItem = _planFromId;
                    else
                    {
                        // When the task's plan is not among the user's plans, the group behind
                        // that plan id is looked up. If it is found, a Plan is built from it,
                        // added to _allPlans and selected.
                        var group = TaskApi.GetUnifiedGroupForProject(CurrentTw.planId);

                        if (group != null)
                        {
                            var newPlan = new PlannerAddIn.Consent.Plan
                            {
                                DisplayName = group.DisplayName,
                                GroupId = group.Id,
                                PlanId = CurrentTw.planId
                            }
                            ;
                            _allPlans.Add(newPlan);
                            ddbtnPlans.SelectedItem = newPlan;
                        }
                        else
                        {
                            // No group found means the task's plan cannot be shown, so the
                            // controls are hidden and the not-migrated message is shown instead.
                            SetControlVisibility(false);
                            lbMessage.Content = UIConstants.NotMigratedToPlanner;
                            lbMessage.Visibility = Visibility.Visible;
                        }

                    }
                }
                else
                {
                    // An empty plan list gets the same hidden-controls message.
                    SetControlVisibility(false);
                    lbMessage.Content = UIConstants.NotMigratedToPlanner;
                    lbMessage.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, UIConstants.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
        }
       
        /// <summary>
        /// As async void, this cannot be awaited by callers, so its errors are caught and reported
        /// here.
        /// </summary>
        private async void LoadBuckets(string currentPlanId, string currentBucketId)
        {
            try
            {
                var buckets = await Task.Run(() => TaskApi.GetBuckets(currentPlanId));

                // A null or empty bucket result leaves the dropdown and _allBuckets unchanged.
                if (buckets != null && buckets.Buckets.Any())
                {
                    _allBuckets = new ObservableCollection<BucketWrapper>(buckets.Buckets);
                    ddbtnBuckets.ItemsSource = buckets.Buckets;
                    ddbtnBuckets.DisplayMemberPath = Constants.Name;
                    var matchingBucket = buckets.Buckets.FirstOrDefault(a => a.id.Equals(currentBucketId));
                    // The bucket whose id equals currentBucketId is selected, otherwise the first
                    // bucket. For example, with buckets A and B and a null currentBucketId,
                    // a.id.Equals(null) is false for both, so A is selected.
                    ddbtnBuckets.SelectedItem = matchingBucket ?? buckets.Buckets.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, UIConstants.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
      
        private async void LoadAssignedOrCreatedBy(string assignedBy, string createdBy, string assignedTo)
        {
            try
            {
                var idsToResolve = new List<string>() { assignedBy, createdBy, assignedTo };
                // Empty ids are dropped and duplicates merged, so each user is requested once. For
                // example, "u1", "u1", "" becomes ["u1"].
                idsToResolve = idsToResolve.Where(a => (!string.IsNullOrEmpty(a))).Distinct().ToList();
                var usersDetails = await Task.Run(() => TaskApi.GetUserDetails(idsToResolve));
                if (usersDetails != null)
                {
                    // assignedBy is preferred over createdBy for the created-by label. If both are
                    // empty, the label is left as it was.
                    if (!string.IsNullOrEmpty(assignedBy))
                        lbCreatedbyValue.Text = usersDetails.Where(a => a.Id == assignedBy).FirstOrDefault()?.DisplayName ?? null;
                    else if (!string.IsNullOrEmpty(createdBy))
                        lbCreatedbyValue.Text = usersDetails.Where(a => a.Id == createdBy).FirstOrDefault()?.DisplayName ?? null;
                    if (!string.IsNullOrEmpty(assignedTo))
                    {
                        var selectedUser = usersDetails.Where(a => a.Id == assignedTo).FirstOrDefault();
                        if (selectedUser != null)
                        {
                            // The assignee's Id is kept in Tag alongside the displayed name.
                            tbSelectedAssignee.Text = selectedUser.DisplayName;
                            tbSelectedAssignee.Tag = selectedUser.Id;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, UIConstants.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
       
        private async void LoadTaskDetails(TaskWrapper tw)
        {
            try
            {
                // Details are requested for this single task id, and only the first result is
                // used.
                var taskDetails = await Task.Run(() => TaskApi.GetTaskDetails(new List<string>() { tw.id }));
                if (taskDetails.Any())
                {
                    var taskDetail = taskDetails.FirstOrDefault();
                    tbDescription.Text = taskDetail.Notes;
                    CurrentTdw = taskDetail;
                    // The checklist is cleared before it is refilled, so loading again does not
                    // duplicate items, and a task with no checklist ends up with an empty list.
                    _ckList.Clear();
                    if (taskDetail.Checklist != null && taskDetail.Checklist.Any())
                    {
                        foreach (Checklist ctasks in taskDetail.Checklist.Values)
                        {
                            _ckList.Add(new TaskChecklist() { Id = ctasks.Id, Name = ctasks.Title, Status = ctasks.Completed, OrderHint = ctasks.OrderHint });
                        }
                    }
                    // spInProgress is shown only when details were returned.
                    spInProgress.Visibility = Visibility.Visible;
                }
                
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                System.Windows.MessageBox.Show(ex.Message, UIConstants.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}    
