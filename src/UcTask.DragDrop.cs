/*
 * Lets Outlook mail be dragged onto the UcTask control and attached to the current Planner task,
 * and adds a few small UI handlers. On drop, mail items are taken from the active Outlook
 * explorer's selection. Each one is saved as a .msg file under a group and task folder, uploaded
 * through TaskApi, and recorded as a link attachment whose JSON is added to the task notes. The
 * progress bar is shown before this work starts and hidden in a finally block. The other handlers
 * open a subtask in its own window, remove a subtask's tree link, pass mouse-wheel scrolling up to
 * the parent, and toggle DataGrid row details from an expander.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using log4net;
using Microsoft.Office.Interop.Outlook;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Exception = System.Exception;
using Path = System.IO.Path;

namespace PlannerAddIn
{
    public partial class UcTask
    {
        #region Edit Subtask

        /// <summary>
        /// Opens the task with this id in a new window hosting a fresh UcTask, after searching
        /// every task of the plan selected in ddbtnPlans.
        /// </summary>
        private void ShowEditSubTask(string id)
        {
            // An empty id, or the id of the task already loaded here, opens nothing.
            if (string.IsNullOrEmpty(id) || (CurrentTw?.id == id)) return;
            var list = TaskApi.GetAllTasks((ddbtnPlans.SelectedItem as Plan).PlanId);
            // A null or empty task list ends the method without showing the not-found message.
            if (list != null && list.Count > 0)
            {
                var tw = list.Where(p => p.id == id).FirstOrDefault();
                if (tw != null)
                {
                    var uc = new UcTask();
                    // The save button is made visible so that edits made in the popup window can
                    // be saved.
                    uc.btnSave.Visibility = Visibility.Visible;
                    var win = Common.GetWindow(tw.title, 500, 800, true, Brushes.White, false, false);
                    // The window is given the control's resource dictionary before the control
                    // becomes its content.
                    win.Resources = uc.Resources;
                    win.Content = uc;
                    uc.InitializeUsingTw(tw);
                    win.Show();
                }
                else
                {
                    // Reached only when the plan has tasks but none of them has this id.
                    MessageBox.Show(this.FindResource("MsgTaskNotFound").ToString(),
                        this.FindResource("Caption").ToString(), MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
        #endregion

        #region Attachment

        /// <summary>
        /// The drop data in e is not read. The handler relies on the dragged mail being the current
        /// explorer selection, and any selected item that is not a MailItem is skipped.
        /// </summary>
        private void UserControl_Drop(object sender, DragEventArgs e)
        {
            try
            {
                if (ThisAddIn.AddIn.Application.ActiveExplorer().Selection.Count >= 1)
                {
                    var plan = (ddbtnPlans.SelectedItem as Plan);

                    var mailItemsToConvert = new List<MailItem>();
                    foreach (var selObj in ThisAddIn.AddIn.Application.ActiveExplorer().Selection)
                    {
                        if (selObj is MailItem)
                        {
                            var objMailItem = selObj as MailItem;
                            mailItemsToConvert.Add(objMailItem);
                        }
                    }

                    // Returning here means the progress bar never appears when nothing can be
                    // attached.
                    if (mailItemsToConvert.Count == 0) return;

                    ShowProgressBar(true);

                    lbMessageAttachments.Visibility = Visibility.Visible;
                    // This async void call is not awaited, so the handler returns while the
                    // attaching runs; that method catches and logs its own exceptions.
                    AttachMailAsAttachmentInTask(mailItemsToConvert, CurrentTw?.id, plan.GroupId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Processes the mails one after another: save, build metadata, upload, update notes,
        /// reload. An exception logs and stops the remaining mails, and the finally block always
        /// hides the progress indicators.
        /// </summary>
        private async void AttachMailAsAttachmentInTask(List<MailItem> mailItemsToConvert, string taskId,
            string groupId)
        {
            try
            {
                foreach (var mailItem in mailItemsToConvert)
                {
                    // This only flags header-only items for download; nothing here waits for the
                    // download before SaveAs.
                    if (mailItem.DownloadState == OlDownloadState.olHeaderOnly) mailItem.MarkForDownload = OlRemoteStatus.olMarkedForDownload;

                    var CorePath = Addin.UserSetting.AttachmentPath;

                    // Folder layout is AttachmentPath\groupId\taskId.Email\subject.msg; for
                    // example, group "g1", task "t7" and subject "Report" give
                    // ...\g1\t7.Email\Report.msg.
                    var GroupFolderPath = Path.Combine(CorePath, groupId);

                    if (!Directory.Exists(GroupFolderPath)) Directory.CreateDirectory(GroupFolderPath);

                    var AttachedEmailFolder = string.Format("{0}.{1}", taskId, "Email");

                    var AttachedEmailFolderPath = Path.Combine(GroupFolderPath, AttachedEmailFolder);

                    if (!Directory.Exists(AttachedEmailFolderPath)) Directory.CreateDirectory(AttachedEmailFolderPath);

                    // Two mails whose cleaned subjects are equal map to the same file name.
                    var msgFilename = string.Format("{0}.{1}", Validators.GetFileNameValid(mailItem.Subject, false), "msg");

                    var msgFilePath = Path.Combine(AttachedEmailFolderPath, msgFilename);

                    // Any earlier file with this name is removed so SaveAs writes a new one.
                    if (File.Exists(msgFilePath)) File.Delete(msgFilePath);

                    //Save mail item as .msg file
                    mailItem.SaveAs(msgFilePath);

                    var internetMessageId = string.Empty;
                    var From = string.Empty;
                    string odataId = null;
                    var webLink = string.Empty;
                    var UpmFolderFullPath = string.Empty;
                    var StorageMedia = "OneDrive";
                    // On Outlook 365 or later, the message_URL property and the internet message
                    // id are kept and the storage is "OneDrive". Otherwise a file-based side
                    // folder is built and the storage is "File".
                    if (Addin.Integration.Outlook.Is365OrGreater)
                    {
                        odataId = mailItem.ItemProperties["message_URL"]?.Value as string;
                        internetMessageId = mailItem.GetInternetMessageId();
                        From = Addin.GetSenderSmtpAddress(mailItem);
                    }
                    else
                    {
                        StorageMedia = "File";
                        From = Addin.GetSenderSmtpAddress(originatorEmail: mailItem.SenderEmailAddress, senderEmailType: mailItem.SenderEmailType, sender: mailItem.Sender);

                        // The side folder name is Email.<EntryID>.<yyyy-MM-dd>, so dropping the
                        // same mail again on the same day reuses that name.
                        var IdentifyEmailFolder = string.Format("{0}.{1}.{2}", "Email", mailItem.EntryID, DateTime.Now.ToString("yyyy-MM-dd"));

                        UpmFolderFullPath = Path.Combine(AttachedEmailFolderPath, IdentifyEmailFolder);

                        // The delete is awaited so that the folder is created empty below.
                        if (Directory.Exists(UpmFolderFullPath)) await IOHelper.DeleteDirectoryAndFiles(UpmFolderFullPath);

                        Directory.CreateDirectory(UpmFolderFullPath);

                        // These details are written to upm.txt beside the mail copy; DateReceived
                        // uses a 12-hour clock with AM/PM.
                        var upmInfo = new EmailRedirectInfo()
                        {
                            Data = Addin.UserSetting.UserName,
                            ActionBy = Addin.UserSetting.User.id,
                            Id = IdentifyEmailFolder,
                            TaskId = taskId,
                            GroupId = groupId,
                            FlatFilePath = msgFilePath,
                            Subject = mailItem.Subject,
                            DateReceived = mailItem.ReceivedTime.ToString("dd MMMM yyyy hh:mm tt")
                        };

                        mailItem.SaveAs(msgFilePath, OlSaveAsType.olMSG);

                        var XmlFilename = string.Format("{0}.{1}", "upm", "txt");

                        var xmlFilePath = Path.Combine(UpmFolderFullPath, XmlFilename);

                        var emailSerialized = string.Empty;

                        // XmlSerializer writes XML into a StringWriter, and the result is saved
                        // with a .txt extension.
                        using (var writer = new StringWriter())
                        {
                            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(EmailRedirectInfo));

                            serializer.Serialize(writer, upmInfo);

                            emailSerialized = writer.ToString();
                        }

                        File.WriteAllText(xmlFilePath, emailSerialized);

                        // The copy overwrites any existing file and stays in the side folder after
                        // msgFilePath is deleted further down.
                        File.Copy(msgFilePath, Path.Combine(UpmFolderFullPath, msgFilename), true);

                        webLink = Omnihelper.GenerateOutlookContentWebLink(mailItem);
                    }

                    #region Attachment Properties

                    var attachments = new List<TaskAttachment>()
                    {
                        new TaskAttachment
                        {
                            Odata_odataType = "microsoft.graph.webUrlTaskAttachment",
                            Alias = Validators.GetAlias(From),
                            UserPrincipalName = From,
                            InternetMessageId = internetMessageId,
                            FileName = Validators.GetFileNameValid(mailItem.Subject, false),
                            FileType = "msg",
                            FileSize = IOHelper.GetFileSize(msgFilePath),
                            OdataId = odataId,
                            WebLink = string.IsNullOrEmpty(UpmFolderFullPath)
                                ? string.Format(@"{0}\{1}", Addin.UserSetting.AppFolder, msgFilename)
                                : @"file:///" + UpmFolderFullPath,
                            StorageMedia = StorageMedia,
                            ActionBy = Addin.UserSetting.User.id,
                            ActionDateTime = DateTime.Now
                        }
                    };

                    // The attachment list is turned into JSON text that is appended to the task
                    // notes.
                    string AttachmentForAll = IOHelper.CreateAttachmentJson(attachments);

                    #endregion

                    #region Pushing Mail to OneDrive

                    // The upload runs on the thread pool. ConfigureAwait(true) resumes on the UI
                    // thread, so the later reads of lbComments and CurrentTdw happen on the
                    // dispatcher.
                    await System.Threading.Tasks.Task.Run(() => TaskApi.UploadTaskAttachment(msgFilePath, taskId, groupId))
                        .ConfigureAwait(true);

                    // The local .msg is removed once the upload returns; on the file-based path
                    // the copy in the side folder remains.
                    File.Delete(msgFilePath);

                    #endregion

                    #region Attaching to Tasks

                    // The new notes are the text held in lbComments.Tag, a newline, and the
                    // attachment JSON, sent for the task in CurrentTdw.
                    ApplyTaskResult(await System.Threading.Tasks.Task.Run(() => TaskApi.UpdateTaskDetails(CurrentTdw, new TaskDetails { Id = CurrentTdw.Id, Notes = (string)lbComments.Tag + Environment.NewLine + AttachmentForAll }, CurrentTw)));

                    #endregion

                    // Refreshes the description and attachment list from CurrentTdw after each
                    // mail.
                    LoadAttachedMail();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                // Hiding runs through the dispatcher at Send priority once all mails are done or
                // an error has stopped the loop.
                this.Dispatcher.Invoke(async () => await HideMessageAsync(), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// Copy is offered for every drag, whatever data it carries.
        /// </summary>
        private void UserControl_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Rebuilds _allAttachments from CurrentTdw.Attachments, mapping Url to Address, and
        /// overwrites the description with the notes; does nothing when CurrentTdw is null.
        /// </summary>
        private void LoadAttachedMail()
        {
            if (CurrentTdw == null) return;
            tbDescription.Text = CurrentTdw.Notes;
            _allAttachments.Clear();
            foreach (var attach in CurrentTdw.Attachments)
            {
                _allAttachments.Add(new TaskAttachment { Id = attach.Id, Name = attach.Name, Address = attach.Url });
            }
        }

        /// <summary>
        /// Contains no await, so it runs to completion synchronously when called.
        /// </summary>
        private async Task HideMessageAsync()
        {
            ShowProgressBar(false);
            lbMessageAttachments.Visibility = Visibility.Collapsed;
        }
        #endregion

        #region ProgressBar
        /// <summary>
        /// Shows or hides progressBar and lbMessage together, and only changes them when
        /// progressBar's IsVisible differs from the requested state.
        /// </summary>
        private void ShowProgressBar(bool status)
        {
            if (status && !progressBar.IsVisible)
            {
                progressBar.Visibility = Visibility.Visible;
                lbMessage.Visibility = Visibility.Visible;
            }
            else
            {
                if (!status && progressBar.IsVisible)
                {
                    progressBar.Visibility = Visibility.Collapsed;
                    lbMessage.Visibility = Visibility.Collapsed;
                }
            }
        }


        #endregion

      

        #region Listbox PreviewMouseWheel
        /// <summary>
        /// To flow scrollbar event to parent
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void listCkList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The original event is marked handled and a new MouseWheelEvent with the same delta
            // is raised on the logical parent, so the outer container scrolls instead of the list.
            if (!e.Handled)
            {
                e.Handled = true;
                var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent,
                    Source = sender
                };
                var parent = ((Control)sender).Parent as UIElement;
                parent.RaiseEvent(eventArg);
            }
        }

        #endregion

        #region Planner TreeView

        /// <summary>
        /// Marking this handled stops the tree from scrolling an item into view when it requests
        /// it.
        /// </summary>
        private void treeLinkedTasks_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Removes a subtask's tree link. Confirmation is asked only when the subtask has child
        /// tasks, and Cancel aborts. Having no selected plan or no stored link setting ends the
        /// method silently.
        /// </summary>
        private void btnRemoveSubTask_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn == null || btn.DataContext == null) return;

            var m = btn.DataContext as SubTaskDetails;
            if (m != null && !string.IsNullOrEmpty(m.Id))
            {
                if (m.ChildTasks.Count > 0 && MessageBox.Show(this.FindResource("MsgDeleteParentLink").ToString(),
                        this.FindResource("ctCaption").ToString(), MessageBoxButton.OKCancel,
                        MessageBoxImage.Exclamation) == MessageBoxResult.Cancel)
                    return;

                var plan = (ddbtnPlans.SelectedItem as Plan);
                if (plan == null) return;

                try
                {
                    var treeLinkSetting = LinkSetting.Get(plan.PlanId, m.Id);

                    if (treeLinkSetting == null) return;

                    TreeLinkSetting.DeleteTreeLinkSetting(plan.PlanId, treeLinkSetting.TreeId, treeLinkSetting.ParentTaskId,
                        m.Id);
                    // Reloads the subtask list so the removed link disappears from the view.
                    LoadSubTasks(true);
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    // Failures are logged and also shown to the user.
                    MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }


        /// <summary>
        /// Walks up the visual tree to the nearest DataGridRow and flips its DetailsVisibility
        /// instead of setting it to Visible, so it assumes the row details and the expander stay in
        /// step.
        /// </summary>
        private void expSubTask_Expanded(object sender, RoutedEventArgs e)
        {
            for (var current = sender as Visual; current != null; current = VisualTreeHelper.GetParent(current) as Visual)
            {
                if (current is DataGridRow)
                {
                    var row = (DataGridRow)current;

                    row.DetailsVisibility = (row.DetailsVisibility == Visibility.Visible)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    return;
                }
            }
        }

        /// <summary>
        /// Same walk and toggle as the Expanded handler, so collapsing also flips the row details
        /// rather than forcing them to Collapsed.
        /// </summary>
        private void expSubTask_Collapsed(object sender, RoutedEventArgs e)
        {
            for (var current = sender as Visual; current != null; current = VisualTreeHelper.GetParent(current) as Visual)
            {
                if (current is DataGridRow)
                {
                    var row = (DataGridRow)current;

                    row.DetailsVisibility = (row.DetailsVisibility == Visibility.Visible)
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                    return;
                }
            }
        }
        #endregion
    }
}
