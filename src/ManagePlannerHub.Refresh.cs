/*
 * Reloads a plan's members and the list of plans from TaskApi, and links the current mail to the
 * checked tasks. Each handler runs its TaskApi call through Task.Run and resumes on the UI thread
 * after the await, so it can then update the bound collections and controls. btnRefreshPlans_Click
 * rebuilds AllPlans and AllPlanDetails, which LoadTasksGrid and Resolve later read by PlanId.
 * btnLinkToMail_Click keeps _mailLinkedTaskIds, the map from plan to linked task ids, in step with
 * the JSON copy stored on _mailToLink, and closes the window when it succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using MahApps.Metro.Controls;
using log4net;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using System.Windows.Controls;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using ErrorEventArgs = System.IO.ErrorEventArgs;

namespace PlannerAddIn
{
    public partial class ManagePlannerHub : MetroWindow
    {
        /// <summary>
        /// Reloads the members of the given plan.
        /// </summary>
        private async void RefreshMembers(Plan selectedPlan)
        {
            try
            {
                log.Info(selectedPlan.PlanId);
                // The lookup runs on a pool thread, and the await resumes on the calling UI thread
                // before AllMembers is touched.
                IEnumerable<UserDetails> members = await Task.Run<IEnumerable<UserDetails>>(() => TaskApi.GetProjectUsers(selectedPlan.PlanId));
                if (members.Count() >= 0)
                {
                    // Clearing and refilling in place keeps the same collection instance, so code
                    // holding a reference to AllMembers sees the new members.
                    AllMembers.Clear();
                    foreach (var member in members)
                    {
                        AllMembers.Add(member);
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures are logged and shown here because an async void method has no task
                // through which a caller could observe the error.
                log.Error(exc);
                MessageBox.Show(exc.Message, "Operation Failed",
                   MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void btnRefreshPlans_Click(object sender, RoutedEventArgs e)
        {
            log.Info("");
            try
            {
                ShowProgressBar(true);
                // The selection is captured before the reload because the fetched Plan objects
                // replace the old ones. It is matched back by PlanId further down.
                var selectedPlan = sbtnPlans?.ItemsSource != null ? sbtnPlans.SelectedItem as Plan : null;
                // An empty result leaves AllPlans, the ItemsSource and AllPlanDetails as they
                // were.
                List<Plan> p = await Task.Run(() => TaskApi.GetAllPlans(true));
                if (p.Count > 0)
                {
                    AllPlans = new ObservableCollection<Plan>(p);
                    sbtnPlans.ItemsSource = AllPlans;
                    if (AllPlans.Count > 0)
                    {
                        // Every plan gets a fresh PlanDetail with empty bucket and user lists and
                        // no categories, so values cached by earlier loads are dropped and fetched
                        // again later by LoadTasksGrid and Resolve. A PlanId that occurs twice
                        // makes Add throw, and the catch below reports it.
                        AllPlanDetails.Clear();

                        foreach (var ap in AllPlans)
                        {
                            AllPlanDetails.Add(ap.PlanId, new PlanDetail() { PlanW = ap, Buckets = new List<BucketWrapper>(), Users = new List<UserDetails>() });
                        }
                        if (selectedPlan != null && (AllPlans.Any(a => a.PlanId == selectedPlan.PlanId)))
                        {
                            // Selection is restored by PlanId rather than by reference, since the
                            // old Plan instance is not in the new collection.
                            sbtnPlans.SelectedItem = AllPlans.FirstOrDefault(a => a.PlanId == selectedPlan.PlanId);
                        }
                        else
                        {
                            // If no plan was selected, or the previous plan is gone, the first
                            // plan is chosen.
                            sbtnPlans.SelectedItem = AllPlans[0];

                        }
                    }

                }
                ShowProgressBar(false);

            }
            catch (Exception exc)
            {
                log.Error(exc);
                ShowProgressBar(false);
                MessageBox.Show(exc.Message, "Operation Failed",
                   MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Handles the Click event of the btnLinkToMail control.
        /// </summary>
        private async void btnLinkToMail_Click(object sender, RoutedEventArgs e)
        {

            // The progress dialog stays up for the whole operation. Each exit path either closes
            // it or, on failure, turns it into a cancelable error message.
            var controller = await this.ShowProgressAsync(Globals.ThisAddIn.GetResourceText("msgMenuItemMindMeisterUpdates"), Globals.ThisAddIn.GetResourceText("msgMenuItemTaskUploading"));
            try
            {
                controller.SetIndeterminate();
                await Task.Delay(1000);
                var selectedTasks = GetCheckedSelectedTasks();
                if (selectedTasks.Count > 0)
                {
                    log.Info(selectedTasks);
                    var selectedPlan = sbtnPlans.SelectedItem as Plan;
                    if (selectedPlan == null)
                    {
                        await controller.CloseAsync();
                        return;
                    }
                    var taskIdList = selectedTasks.Select(t => t.id).ToList<string>();
                    var allAttachedTaskIdList = new List<string>();

                    // With no map yet, a new one is created that holds only this plan's ids, and
                    // it is written to the mail.
                    if (_mailLinkedTaskIds == null)
                    {
                        _mailLinkedTaskIds = new Dictionary<string, List<string>>();
                        _mailLinkedTaskIds.Add(selectedPlan.PlanId, taskIdList);
                        _mailToLink.SetString(ProductSetting.UserDefinedField_Id, Newtonsoft.Json.JsonConvert.SerializeObject(_mailLinkedTaskIds));
                    }
                    else if (_mailLinkedTaskIds.Count > 0 && _mailLinkedTaskIds.TryGetValue(selectedPlan.PlanId, out allAttachedTaskIdList))
                    {
                        // Only ids that are not already linked are appended. For example, stored
                        // [a,b] and checked [b,c] give [a,b,c]. If nothing is new, the mail field
                        // is not rewritten.
                        var newToAttach = taskIdList.Except(allAttachedTaskIdList).ToList();

                        if (newToAttach.Count > 0)
                        {
                            allAttachedTaskIdList.AddRange(newToAttach);
                            _mailLinkedTaskIds[selectedPlan.PlanId] = allAttachedTaskIdList;
                            _mailToLink.SetString(ProductSetting.UserDefinedField_Id, Newtonsoft.Json.JsonConvert.SerializeObject(_mailLinkedTaskIds));

                        }
                    }
                    else
                    {
                        // This branch runs when the map is empty or has no entry for this plan, so
                        // Add cannot hit an existing key.
                        _mailLinkedTaskIds.Add(selectedPlan.PlanId, taskIdList);
                        _mailToLink.SetString(ProductSetting.UserDefinedField_Id, Newtonsoft.Json.JsonConvert.SerializeObject(_mailLinkedTaskIds));

                    }
                    // Every checked task receives the mail as an attachment, including tasks that
                    // were already linked.
                    AttachMailAsAttachmentInTask(taskIdList, new List<MailItem> { _mailToLink }, selectedPlan.GroupId);

                    _mailToLink.MessageClass = "IPM.Note"; //Class changed to MAil Note as post only the mail is attached.
                    _mailToLink.Save();

                }
                controller.SetTitle("Operation Completed");
                controller.SetMessage("Closing Window....");
                await Task.Delay(500);
                await controller.CloseAsync();
                // The window closes after any successful pass, including one where no task was
                // checked. The early return for a null plan leaves the window open.
                Close();
            }
            catch (Exception exc)
            {
                // On failure the window stays open and the dialog becomes cancelable.
                // Controller_Canceled runs when the user dismisses it.
                controller.SetCancelable(true);
                controller.Canceled += Controller_Canceled;
                controller.SetTitle("Operation Failed");
                controller.SetMessage(string.Format("Error in upload due to {0}", exc.Message));
                log.Info(string.Format("Error in upload due to {0}", exc.Message));
                log.Error(exc);
            }

        }
    }
}
