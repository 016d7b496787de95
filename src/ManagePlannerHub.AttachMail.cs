/*
 * Attaches a mail to the tasks checked in the selected plan, and loads the SharePoint-backed
 * subtask view. The attach handler needs at least one checked task and a selected plan. It then
 * shows a non-cancelable progress dialog around AttachMailAsAttachmentInTask, passing the task
 * ids, _mailAsAttachmentToTasks and the plan's GroupId. The other two methods load plan settings
 * off the UI thread before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Net.Http.Headers;
using System.Resources;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PlannerAddIn.Consent;
using PlannerAddIn.BE;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for ManagePlannerHub.xaml
    /// </summary>
    public partial class ManagePlannerHub : MetroWindow
    {

        private async void AttachMailsToCheckedTasks(object sender, RoutedEventArgs e)
        {
            var checkedTask = GetCheckedSelectedTasks();
            // With no checked tasks only the information box appears. With checked tasks but no
            // selected plan, the method returns without any feedback.
            if (checkedTask.Count > 0)
            {
                log.Info(checkedTask);

                var selectedPlan = sbtnPlans.SelectedItem as Plan;
                if (selectedPlan != null)
                {
                    // isCancelable false keeps the user from closing the dialog while mails are
                    // being attached.
                    var controller = await this.ShowProgressAsync(Resource.WAITING_TEXT, Resource.WAIT_MOMENT, isCancelable: false);

                    try
                    {
                        controller.SetIndeterminate();

                        await Task.Delay(1000);
                        AttachMailAsAttachmentInTask(checkedTask.Select(c => c.id).ToList(), _mailAsAttachmentToTasks, selectedPlan.GroupId);
                        controller.SetTitle("");
                        controller.SetMessage(Resource.PROCESS_COMPLETED);

                        await Task.Delay(500);
                        await controller.CloseAsync();
                    }
                    catch (Exception ex)
                    {
                        // On failure CloseAsync was never reached, so the dialog stays open.
                        // Making it cancelable and hooking Controller_Canceled to its Canceled
                        // event gives the user a way to dismiss it after reading the error.
                        controller.SetCancelable(true);
                        controller.Canceled += Controller_Canceled;
                        controller.SetTitle(Resource.TITLE);
                        controller.SetMessage(string.Format("Message-{0} and Please check in outlook", ex.Message));
                        log.Info(string.Format("Message-{0} and Please check in outlook", ex.Message));
                        log.Error(ex);
                    }
                }
            }
            else
            {
                MessageBox.Show(Resource.CHECK_ASSIGNTASK, Resource.Information, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private async void ExpandNewSubTaskTreeAfterLoad(Plan selectedPlan)
        {
            // LinkSetting.Load runs on a thread-pool thread so the window stays responsive while
            // the plan's settings load.
            List<LinkSetting> allLinkSetting = await Task.Run(() => LinkSetting.Load(selectedPlan.PlanId));

            await Task.Run(() =>
            {
            });

            // After the awaits the method resumes on the captured UI context, where these control
            // updates must run.
            ShowProgressBar(false);
            ExpandNewSubTaskTree();
        }

        private async void LoadWebSettingsAndSubtasks(Plan selectedPlan)
        {
            // Dispatcher.Invoke sends the whole block back to the UI thread, so the pool task only
            // waits. The SharePoint load and the grid changes both run on the UI thread.
            await Task.Run(() => this.Dispatcher.Invoke(() =>
        {
            TaskApi.LoadWebSettingsForSharepoint(selectedPlan);

            // Subtasks load only when web settings exist and include a SharePoint cookie
            // collection. Otherwise the progress bar is hidden and an unauthorized notice is
            // shown.
            if (TaskApi.WebSetting != null && TaskApi.WebSetting.SharePointCookieCollection != null)
            {
                InitializeSubtasks(selectedPlan);

                // Row 2 takes all remaining height (1*) and row 3 sizes to its content.
                gridMain.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Star);
                gridMain.RowDefinitions[3].Height = GridLength.Auto;
            }
            else
            {
                ShowProgressBar(false);
                MessageBox.Show(Resource.SHAREPOINT_UNAUTHORIZED, Resource.Information, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        })
                    );
        }
    }
}
