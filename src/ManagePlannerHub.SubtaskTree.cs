/*
 * Builds and prunes the subtask tree shown in the planner hub window. LoadTasksWithSubtasks
 * fetches a plan's tasks, task details, categories and stored tree link settings off the UI
 * thread. On the dispatcher it then turns each stored tree root into a bold ResolvedTaskWrapper,
 * expands its children, and adds the roots to AllSubTasks and AllRecursiveSubTasks before loading
 * the unlinked tasks. UnlinkUncheckedParentTasks later looks tasks up in AllRecursiveSubTasks and
 * deletes the tree link of parents that are neither checked nor have a checked child.
 */
using System;
using CsvHelper;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Threading;
using log4net;
using System.Xml.Serialization;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;
using CsvHelper.Excel;
using Microsoft.VisualBasic;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using Color = System.Windows.Media.Color;

namespace PlannerAddIn
{
    public partial class ManagePlannerHub : MetroWindow
    {
        private async void UnlinkUncheckedParentTasks(List<PlannerAddIn.Consent.TaskWrapper> selectedTasks)
        {
            // Pruning runs only while the subtask toggle is on, and a null IsChecked converts to
            // false; Refresh still runs either way.
            if (Convert.ToBoolean(toggleSubTask.IsChecked))
            {
                ShowProgressBar(true);
                // With no plan selected the method hides the progress bar and returns without
                // calling Refresh.
                var selectedPlan = sbtnPlans.SelectedItem as Plan;
                if (selectedPlan == null)
                {
                    ShowProgressBar(false);
                    return;
                }
                // GetCheckedSelectedTasks is marshalled back onto the UI thread through the
                // dispatcher, so the background task only waits for it.
                var selectedItems = await Task.Run(() =>
                    {
                        return Dispatcher.Invoke(() => GetCheckedSelectedTasks());
                    }
                );
                foreach (var task in selectedTasks)
                {
                    // Tasks that were never added to the recursive tree are ignored.
                    var availableTask = AllRecursiveSubTasks.Where(s => s.id.Equals(task.id)).FirstOrDefault();

                    if (availableTask != null)
                    {
                        // A link is removed only for a parent with children, when the parent is
                        // not checked and IsActiveChildTaskExists finds no checked child. For
                        // example, parent A with children B and C loses its link when none of A, B
                        // or C is checked.
                        if ((availableTask.childTasks.Count > 0) && (!selectedItems.Any(c => c.id.Equals(availableTask.id)) && !IsActiveChildTaskExists(selectedItems, availableTask.childTasks.ToList())))
                        {
                            var linkS = LinkSetting.Get(selectedPlan.PlanId, availableTask.id);
                            // A parent with no stored link setting has nothing to delete and is
                            // skipped.
                            if (linkS == null) { continue; }
                            TreeLinkSetting.DeleteTreeLinkSetting(selectedPlan.PlanId, linkS.TreeId, linkS.ParentTaskId, availableTask.id);
                        }
                    }
                }
                ShowProgressBar(false);
            }
            Refresh();
        }

        private async Task LoadTasksWithSubtasks(PlannerAddIn.Consent.Plan selectedPlan)
        {
            // Fetch all tasks within the selected plan
            AllTasks = await Task.Run(() =>
            {
                return new ObservableCollection<TaskWrapper>(TaskApi.GetAllTasks(selectedPlan.PlanId));
            });

            // An empty plan leaves the tree unbuilt and only hides the progress bar.
            if (AllTasks == null || AllTasks.Count == 0)
            {
                // Log an error and exit if no tasks are found
                log.Error("Task not found");
                ShowProgressBar(false);
                return;
            }

            var allTreeLinkSetting = await Task.Run(() =>
            {
                return TreeLinkSetting.Load(selectedPlan.PlanId);
            });
            // With no stored trees there is nothing to nest, so only the unlinked tasks are
            // loaded.
            if (allTreeLinkSetting == null || !allTreeLinkSetting.Any())
            {
                // Without tree link settings only the unlinked tasks are loaded
                await LoadTasksWithoutSubtasks(selectedPlan);
                return;
            }
            var allTasks = AllTasks.ToList();

            // Tasks with a null percentComplete or a value of 3 get no details. If none qualify,
            // AllTaskDetails keeps whatever it held before.
            var allIds = AllTasks
                                            .Where(task => task.percentComplete.HasValue && task.percentComplete.Value != 3)
                                            .Select(task => task.id).ToList();

            if (allIds.Any())
            {
                // Fetch details for tasks that are not completed
                AllTaskDetails = await Task.Run(() =>
                    {
                        return new ObservableCollection<TaskDetails>(TaskApi.GetTaskDetails(allIds));
                    });
            }

            // Fetch all categories related to the selected plan
            AllCategories = await Task.Run(() =>
            {
                return TaskApi.GetProjectDetails(selectedPlan.PlanId);
            });

            // Plan details are fetched only once, when the cache is empty, and every plan starts
            // with empty bucket and user lists.
            if (AllPlanDetails.Count == 0)
            {
                var plans = await Task.Run(() => TaskApi.GetAllPlans());

                if (plans.Count > 0)
                {
                    // Assign passed plan details
                    foreach (var plan in plans)
                    {
                        AllPlanDetails.Add(plan.PlanId, new PlanDetail
                        {
                            PlanW = plan,
                            Buckets = new List<BucketWrapper>(),
                            Users = new List<UserDetails>()
                        }); // assign the plan details with the plan id as the key
                    }
                }
                else
                {
                    log.Error("No plans found");
                }
            }

            // Check if all plan details are loaded for the selected plan
            if (AllPlanDetails.ContainsKey(selectedPlan.PlanId))
            {
                // The tree collections are filled inside a single dispatcher call at Send
                // priority, ahead of other queued dispatcher work.
                await Task.Run(() =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            foreach (var treeLinkSetting in allTreeLinkSetting)
                            {

                                var task =
                                    allTasks.FirstOrDefault(a => a.id == treeLinkSetting.TaskLink.TaskId);

                                ResolvedTaskWrapper resolvedTaskWrapper = new ResolvedTaskWrapper();
                                // A stored link whose task no longer exists still shows up as an
                                // "Unknown Task" placeholder. It carries no treeId but keeps its
                                // stored children.
                                if (task == null)
                                {
                                    resolvedTaskWrapper.id = treeLinkSetting.TaskLink.TaskId;
                                    resolvedTaskWrapper.title = "Unknown Task";
                                }
                                else
                                {
                                    resolvedTaskWrapper = Resolve(selectedPlan, task);

                                    resolvedTaskWrapper.treeId = treeLinkSetting.TreeId;
                                    // Skipping a completed root with continue also drops its whole
                                    // child subtree from the view.
                                    if (!ProductSetting.ShowCompletedTasks && Status.Completed.ToString().Equals(resolvedTaskWrapper.percentComplete, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                }

                                resolvedTaskWrapper.fontWght = FontWeights.Bold;
                                resolvedTaskWrapper.isLinkedTask = false;

                                AllSubTasks.Add(resolvedTaskWrapper);
                                // Children are expanded before the root is added to
                                // AllRecursiveSubTasks, so the root is appended after the
                                // recursive call returns.
                                if (treeLinkSetting.TaskLink.ChildTasks.Count > 0)
                                {
                                    AddRecursiveChildTasks(selectedPlan, allTasks, treeLinkSetting.TaskLink.ChildTasks, treeLinkSetting.TreeId, resolvedTaskWrapper);
                                }
                                AllRecursiveSubTasks.Add(resolvedTaskWrapper);
                            }
                        }, DispatcherPriority.Send);
                    });
            }
            else
            {
                // This message appears when the selected plan is missing from the plan details,
                // for example because no plans were returned.
                MessageBox.Show("No tasks with available linked subtasks",
                               "Planner",
                               MessageBoxButton.OK,
                               MessageBoxImage.Asterisk);
            }
            // Unlinked tasks are loaded after the tree in both branches, so they follow the linked
            // roots.
            await LoadTasksWithoutSubtasks(selectedPlan);
        }

    }
}
