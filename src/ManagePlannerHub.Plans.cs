/*
 * Loads the plan list, and for the chosen plan loads its tasks, task details and categories, turns
 * each task into a resolved wrapper and shows them in the task grid; a plan's group photo is also
 * loaded. Network calls run on the thread pool and their results are applied back on the UI
 * thread. AllPlans, AllPlanDetails, AllTasks, AllTaskDetails, AllCategories and AllResolvedTasks
 * are form fields that these methods share. The progress bar turned on in LoadPlans is turned off
 * either when no plans come back or in ResolveTaskWrapper's finally block.
 */
using MahApps.Metro.Controls;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace PlannerAddIn
{
    public partial class ManagePlannerHub : MetroWindow
    {
        private async void LoadPlans()
        {
            log.Info("");
            ShowProgressBar(true);
            try
            {
                var allplans = await System.Threading.Tasks.Task.Run(() => TaskApi.GetAllPlans());
                if (allplans.Count > 0)
                {
                    // Builds the collection bound to the plan picker, then seeds one empty
                    // PlanDetail per plan so that ResolveTaskWrapper finds the selected plan's
                    // key.
                    this.AllPlans = new ObservableCollection<Plan>(allplans);
                    sbtnPlans.ItemsSource = this.AllPlans;

                    if (this.AllPlans.Count > 0)
                    {
                        AllPlanDetails.Clear();
                        foreach (var pln in this.AllPlans)
                        {
                            AllPlanDetails.Add(pln.PlanId, new PlanDetail
                            {
                                PlanW = pln,
                                Buckets = new List<BucketWrapper>(),
                                Users = new List<UserDetails>()
                            });
                        }

                        // Selecting the first plan here is what starts loading that plan's tasks.
                        sbtnPlans.SelectedItem = this.AllPlans[0]; //Load first plan if items exists
                    }
                }
                else
                {
                    // The progress bar is turned off here only when there are no plans; when plans
                    // exist it stays on until ResolveTaskWrapper finishes.
                    ShowProgressBar(false);
                }
            }
            catch (Exception x)
            {
                log.Error(x);
                ShowProgressBar(false);
                MessageBox.Show(x.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void HandleSelectedPlanChanged(Plan selectedPlan)
        {
            try
            {
                if (selectedPlan != null)
                {
                    log.Info(selectedPlan.PlanId);
                    // Set the plan title
                    if (_mailToLink == null)
                        this.Title = "Planner - " + selectedPlan.DisplayName;

                    // Unbinds the grid first, so it shows nothing stale while the new tasks load.
                    dgTasks.ItemsSource = null;
                    var loadedTasks = new List<TaskWrapper>();

                    var currentTasks = await System.Threading.Tasks.Task.Run(() => TaskApi.GetTasks(selectedPlan.PlanId));
                    if (currentTasks != null)
                    {
                        if (currentTasks.Items != null && currentTasks.Items.Count > 0)
                            loadedTasks.AddRange(currentTasks.Items);
                        // Completed tasks are added only when the ShowCompletedTasks setting is
                        // on, after the open items.
                        if (currentTasks.CompletedItems != null && currentTasks.CompletedItems.Count > 0 && ProductSetting.ShowCompletedTasks)
                            loadedTasks.AddRange(currentTasks.CompletedItems);
                    }

                    AllTasks = new ObservableCollection<TaskWrapper>(loadedTasks);
                    dgTasks.ItemsSource = AllTasks;

                    // Only tasks that are accessible and unresolved get details; with three tasks
                    // where one is "cantAccess" and one has resolved = 1, a single id is sent.
                    var allIds = AllTasks.Where(a => a != null && a.status != "cantAccess" && a.resolved == 0).Select(a => a.id).ToList();
                    if (allIds.Count > 0)
                    {
                        // If no ids qualify, AllTaskDetails keeps its previous value.
                        this.AllTaskDetails = await System.Threading.Tasks.Task.Run(() =>
                        {
                            var tasks = TaskApi.GetTaskDetails(allIds);
                            return new ObservableCollection<TaskDetails>(tasks);
                        });
                    }
                    AllCategories = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectDetails(selectedPlan.PlanId));

                    // This call is not awaited, so the handler returns while resolution goes on.
                    ResolveTaskWrapper(selectedPlan);
                }
                else
                {
                    MessageBox.Show("Please select a plan.", "Planner App", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception x)
            {
                log.Error(x);
                MessageBox.Show(x.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void ResolveTaskWrapper(Plan selectedPlan)
        {
            try
            {
                log.Info(selectedPlan.PlanId);
                // Keeps a reference to the current task list so that the loop can tell when a
                // newer plan load has replaced AllTasks.
                var tasks = AllTasks;
                await Task.Delay(1500);
                AllResolvedTasks.Clear();
                // When the plan details are empty, for example when LoadPlans has not filled them,
                // they are rebuilt here the same way so that the ContainsKey check can succeed.
                if (AllPlanDetails.Count == 0)
                {
                    var allplans = await Task.Run(() => TaskApi.GetAllPlans());
                    if (allplans.Count > 0)
                    {
                        foreach (var pln in allplans)
                        {
                            AllPlanDetails.Add(pln.PlanId, new PlanDetail
                            {
                                PlanW = pln,
                                Buckets = new List<BucketWrapper>(),
                                Users = new List<UserDetails>()
                            });
                        }
                    }
                    else
                    {
                        log.Error("Form taskpane: Plan not found!");
                    }
                }

                if(AllPlanDetails.ContainsKey(selectedPlan.PlanId))
                {
                    for (int i = 0; i < AllTasks.Count; i++)
                    {
                        var tw = AllTasks[i];
                        var rtw = await Task.Run(() => Resolve(selectedPlan, tw));
                        if (tasks != AllTasks)
                            return; // a newer load has replaced the tasks
                        // Records each task's position in AllTasks on its resolved wrapper.
                        rtw.iteration = i;
                        // While the grid is bound to AllTasks, only tasks that the grid still
                        // contains are added; once the grid shows something else, every resolved
                        // task is added.
                        if (dgTasks.ItemsSource != AllTasks || dgTasks.Items.Contains(tw))
                        {
                            AllResolvedTasks.Add(rtw);
                        }
                    }

                    if (AllResolvedTasks.Count > 0)
                    {
                        // The grid is switched to the resolved list only if at least one task was
                        // resolved; otherwise it keeps showing the raw tasks and the action
                        // buttons stay as they were.
                        dgTasks.ItemsSource = AllResolvedTasks;
                        btnImport.Visibility = Visibility.Visible;
                        btnExport.Visibility = Visibility.Visible;
                        btnExport.IsEnabled = true;
                        btnRefresh.IsEnabled = true;
                        wpSearch.IsEnabled = true;
                        toggleSubTask.IsEnabled = true;

                        // Grouping is set up before the search filter is attached to the default
                        // view of AllResolvedTasks.
                        InitializeGrouping();
                        ((CollectionView)CollectionViewSource.GetDefaultView(dgTasks.ItemsSource)).Filter = SearchFilter;
                    }
                }
                else
                {
                    MessageBox.Show($"For this plan '{selectedPlan.PlanId}' there is no api call, returning null.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

            }
            catch (Exception x)
            {
                log.Error(x);
                MessageBox.Show(x.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, on failure and on the early return, so the progress bar is
                // always hidden.
                ShowProgressBar(false);
            }
        }

        private async void LoadPlanImage(Plan selectedPlan)
        {
            try
            {
                log.Info(selectedPlan.PlanId);
                var photo = await System.Threading.Tasks.Task.Run(() =>
                {
                    var image = TaskApi.GetGroupPhoto(selectedPlan.GroupId);
                    // Freezing lets the image built on the worker thread be used by imgPlan on the
                    // UI thread.
                    image?.Freeze();
                    return image;
                });
                if (photo != null)
                {
                    // A null photo leaves the current image unchanged.
                    imgPlan.Source = photo;
                }
            }
            catch (Exception x)
            {
                // Photo errors are only logged, with no message box, and the previous image stays
                // in place.
                log.Error(x);
            }
        }
    }
}
