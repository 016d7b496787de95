/*
 * Handles two actions of the task control and defines the small data types it uses. The SharePoint
 * button looks up the selected plan's SharePoint site and opens a sign-in dialog. On success it
 * stores the resulting web settings on TaskApi for later calls and reloads the subtasks. The
 * Outlook paste saves each mail as a temporary .msg file beside the add-in assembly, uploads it as
 * a task attachment and deletes the file again. TaskChecklist items raise change notifications,
 * and every real change also sets a static flag on UcTask.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Office.Interop.Outlook;
using PlannerAddIn.Consent;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for UcTask.xaml
    /// </summary>
    public partial class UcTask : UserControl
    {
        private async void BtnSharePoint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selectedPlan = ddbtnPlans.SelectedItem as Plan;
                // With no plan selected, the progress bar is hidden and nothing is requested.
                if (selectedPlan == null)
                {
                    ShowProgressBar(false);
                    return;
                }
                // The lookup runs on a worker thread so the UI stays responsive. The await resumes
                // on the UI thread, which the message boxes and dialog below need.
                PlanSharePointDetails result = await Task.Run(() =>
                        TaskApi.GetSharePointDetailForPlan(selectedPlan.PlanId));
                if (result == null || result.SharePointDetail == null ||
                    string.IsNullOrEmpty(result.SharePointDetail.SharepointSiteWorkLoadUrl)
                    )
                {
                    Log.Info(result);
                    // Result itself may be null here, so the plan name is read with
                    // null-conditional access; a missing name formats as an empty string.
                    MessageBox.Show(string.Format("Sorry, this plan “{0}” is either personal or not connected to SharePoint.", result?.PlanDetail?.DisplayName), "Plann&r:4 - INFORMATION",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return; //no sharepoint url found
                }

                string workload = result.SharePointDetail.SharepointSiteWorkLoadUrl;
                // The site root is the workload URL cut just before "/_layouts", so
                // ".../sites/team/_layouts/15/start.aspx" becomes ".../sites/team". Without
                // "/_layouts", IndexOf gives -1 and Remove throws; the catch below reports that.
                Signin signin = new Signin(workload.Remove(workload.IndexOf("/_layouts")), true);
                // ShowDialog blocks until the sign-in window closes, so WebSetting is read only
                // after the user finishes or cancels.
                signin.ShowDialog();
                //test for signin
                if (signin.WebSetting != null && signin.WebSetting.SharePointCookieCollection != null)
                {
                    // The settings must be stored on TaskApi before LoadSubTasks runs so that the
                    // reload can use the SharePoint cookies.
                    TaskApi.WebSetting = signin.WebSetting;
                    LoadSubTasks(false);
                }
                else
                    MessageBox.Show("SharePoint Sign-in failed",
                        "Plann&r:4 - INFORMATION", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure, including the URL cut above, is logged, hides the progress bar and
                // is shown to the user.
                Log.Error(ex);
                ShowProgressBar(false);
                MessageBox.Show(ex.Message, "Plann&r:4 - INFORMATION", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #region Paste Event From Outlook, paste EmailSelection and mail Attachment
        /// <summary>
        /// Being async void, this method catches everything itself, because exceptions could not
        /// reach a caller. Both ids are required, otherwise nothing is saved or uploaded.
        /// </summary>
        private async void Task_PasteFromOutlook(string taskId, string groupId, List<MailItem> mailItemsToConvert)
        {
            try
            {
                Log.Info(taskId + " group: " + groupId);
                if (string.IsNullOrEmpty(taskId) || string.IsNullOrEmpty(groupId)) return;
                Assembly assembly = Assembly.GetExecutingAssembly();
                string suffix = assembly.GetName().Name + ".dll";
                // The .msg files are written with this prefix, so they sit beside the add-in
                // assembly.
                string folderPath = assembly.Location.TrimEnd(suffix.ToArray());

                #region Paste Email Selections
                //for each mail, save it beside the add-in and upload it to the task
                foreach (MailItem item in mailItemsToConvert)
                {
                    try
                    {
                        // The mail subject becomes the base of the temporary file name.
                        string fileName = item.Subject;
                        #region Attachment
                        //Check for Invalid character
                        var invalidFileNameChars = new string(System.IO.Path.GetInvalidFileNameChars()) + new string(System.IO.Path.GetInvalidPathChars());
                        // Characters the OS rejects in file names or paths are removed one by one.
                        for (int i = 0; i < invalidFileNameChars.Length; i++)
                        {
                            char c = invalidFileNameChars[i];
                            fileName = fileName.Replace(c.ToString(), "");
                        }
                        // check for middle comma caused by last line
                        fileName = Regex.Replace(fileName, @"(,|[^\w\s,])", "");

                        // The name keeps at most the first ten space-separated words, then gets an
                        // underscore and a to-the-second timestamp. This keeps long subjects short
                        // and repeated subjects apart.
                        fileName = string.Join(" ", fileName.Split(' ').Take(10).ToArray()) + "_" + DateTime.Now.ToString("ddMMyyyy HHmmss");

                        // OlSaveAsType.olMSG writes the whole mail in Outlook's message format.
                        item.SaveAs(folderPath + fileName + ".msg", Microsoft.Office.Interop.Outlook.OlSaveAsType.olMSG);

                        //ADD MSG To File Attachment
                        if (System.IO.File.Exists(folderPath + fileName + ".msg"))
                        {
                            try
                            {
                                // The upload runs off the UI thread; the result is checked
                                // afterwards for the new attachment item.
                                var attachResult = await Task.Run(() => TaskApi.UploadTaskAttachment(folderPath + fileName + ".msg", taskId, groupId));

                                if (attachResult != null && attachResult.CurrentItem != null)
                                {
                                    // The attachment list is changed only through the dispatcher
                                    // at Send priority, so the UI-bound collection is touched on
                                    // its own thread.
                                    await Task.Run(() => Dispatcher.Invoke(() =>
                                    {
                                        _allAttachments.Add(new TaskAttachment
                                        {
                                            Id = attachResult.CurrentItem.Id,
                                            Name = attachResult.CurrentItem.Name,
                                            Address = attachResult.CurrentItem.Url
                                        });
                                    }, DispatcherPriority.Send));
                                }
                                else if (attachResult?.CurrentItem == null)
                                {
                                    // ResultCode 1 gets a plain failure message; any other code,
                                    // or no result at all, adds a hint to check the workspace
                                    // settings.
                                    if (attachResult?.ResultCode == 1)
                                    {
                                        MessageBox.Show(string.Format("Failed to upload “{0}”.", fileName), "Plann&r:4 - INFORMATION",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                    else
                                    {
                                        MessageBox.Show(string.Format("Failed to upload “{0}”.\nCheck setting to make sure the workspace name and Id are correct", fileName), "Plann&r:4 - INFORMATION",
                                        MessageBoxButton.OK, MessageBoxImage.Warning);
                                    }
                                }
                            }
                            finally
                            {
                                // The temporary .msg is deleted whether the upload succeeded,
                                // failed or threw.
                                File.Delete(folderPath + fileName + ".msg");
                            }
                        }
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        // A failure on one mail is logged and the loop moves on to the next mail.
                        Log.Error(ex);
                    }
                }
                // Subtasks are reloaded once, after all mails are processed, so new attachments
                // appear together.
                LoadSubTasks(false);
                #endregion OutLook Confirm Paste
            }
            catch (Exception ex)
            {
                Log.Error(ex);

                // Even after an outer failure, the subtasks are reloaded so the view matches the
                // server.
                LoadSubTasks(false);
            }
        }
        #endregion
    }
    #region TaskLinkOppSetting

    public class ResolvedTreeLinkSetting
    {
        public string TreeName { get; set; }
        public string TaskLinkName { get; set; }
    }
    /// <summary>
    /// ChildsName nests the same type, forming a tree of task names.
    /// </summary>
    public class ResolvedTaskLinkSetting
    {
        public string TaskName { get; set; }
        public List<ResolvedTaskLinkSetting> ChildsName { get; set; }
    }
    #endregion

    #region Task Checklist
    /// <summary>
    /// Checklist item whose setters notify bound views only when a value really changes.
    /// </summary>
    public class TaskChecklist : INotifyPropertyChanged
    {
        private string _id;
        private bool _status;
        private string _name;
        private string _orderHint;

        /// <summary>
        /// Strings start empty and the event gets a no-op handler, so it is never null.
        /// </summary>
        public TaskChecklist()
        {
            _id = string.Empty;
            _name = string.Empty;
            _orderHint = string.Empty;
            PropertyChanged = (sender, args) => { };
        }


        public string Id
        {
            get => _id;
            set
            {
                // Equal values return early, so neither a notification nor the changed flag is
                // produced; the other setters follow the same rule.
                if (_id == value)
                {
                    return;
                }

                _id = value;
                NotifyPropertyChanged(nameof(Id));
            }
        }

        public bool Status
        {
            get => _status;
            set
            {
                if (_status == value)
                {
                    return;
                }

                _status = value;
                NotifyPropertyChanged(nameof(Status));
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value)
                {
                    return;
                }

                _name = value;
                NotifyPropertyChanged(nameof(Name));
            }
        }

        public string OrderHint
        {
            get => _orderHint;
            set
            {
                if (_orderHint == value)
                {
                    return;
                }

                _orderHint = value;
                NotifyPropertyChanged(nameof(OrderHint));
            }
        }

        #region INotifyPropertyChanged Implementation

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propName)
        {
            // Any real change to any checklist item marks the checklist as changed on UcTask
            // through a static field shared by all instances.
            UcTask._isCkListChanged = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        #endregion

    }
    #endregion
}
