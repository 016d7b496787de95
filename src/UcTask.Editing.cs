/*
 * Code-behind for a task editor that loads plan data into menus, keeps date and category choices
 * consistent, and writes edits back through TaskApi and to the linked Outlook item. Choosing a
 * plan reloads that plan's buckets, assignees, categories and, when a conversation thread exists,
 * its posts. Attachment and checklist buttons change local collections only after the server call
 * succeeds, or leave the change for Save. Save moves the task to a newly chosen plan if needed,
 * then sends field, description and checklist changes in that order. Each server result goes
 * through ApplyTaskResult, and Save finishes by raising TWChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Office.Interop.Outlook;
using Newtonsoft.Json;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using log4net;
using Application = Microsoft.Office.Interop.Outlook.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using Exception = System.Exception;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace PlannerAddIn
{
    /// <summary>
    /// Interaction logic for UcTask.xaml
    /// </summary>
    /// 
    public partial class UcTask
    {
        #region Constructor

        /// <summary>
        /// Marks that the checklist collection was edited; Save also sets this flag after moving a
        /// task to another plan.
        /// </summary>
        void _ckList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            _isCkListChanged = true;
        }

        /// <summary>
        /// Loads posts only while the posts panel is collapsed, so an already visible panel is not
        /// reloaded.
        /// </summary>
        private async void InitializeTaskPosts(string taskId, string conversationThreadId, string planId)
        {
            if (tbPosts.Visibility == Visibility.Collapsed)
            {
                LoadPostData(taskId, conversationThreadId, planId);
            }
        }

        /// <summary>
        /// Rebuilds the assignee menu from the plan's SharedWith ids. The menu is cleared first, so
        /// a failed or empty lookup leaves no stale entries from another plan.
        /// </summary>
        private async void LoadAssignees(string planId)
        {
            try
            {
                miAssignees.Items.Clear();
                // Both API calls run on a worker thread, so the UI stays responsive; the code
                // after each await continues on the UI thread, which is what lets it touch the
                // menu.
                ProjectDetails details = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectDetails(planId));
                if (details != null && details.SharedWith != null)
                {
                    string[] keys = details.SharedWith.ToArray();
                    // Users without an ObjectID are dropped, and duplicate ids keep only their
                    // first entry, so ToDictionary cannot throw on a repeated key.
                    var lookup = (await System.Threading.Tasks.Task.Run(() => TaskApi.GetUserDetails(keys.ToList())))?.Where(u => !string.IsNullOrEmpty(u.ObjectID)).GroupBy(u => u.ObjectID).ToDictionary(g => g.Key, g => g.First());
                    if (lookup == null || lookup.Count == 0)
                        return;
                    // Menu order follows SharedWith, not the lookup; an id with no returned user
                    // details gets no entry.
                    foreach (string ch in keys)
                    {
                        if (lookup.ContainsKey(ch))
                        {
                            // Header holds the display name and Tag the object id;
                            // MiAssignee_Click copies both, and GetUiValue and Save send the Tag
                            // as assignedTo.
                            MenuItem mi = new MenuItem
                            {
                                Header = lookup[ch].DisplayName,
                                Tag = ch
                            };
                            mi.Click += MiAssignee_Click;
                            miAssignees.Items.Add(mi);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void MiAssignee_Click(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            // An item with an empty header is ignored, so an unnamed user cannot become the
            // selected assignee.
            if (mi != null && string.IsNullOrEmpty(mi.Header.ToString()))
                return;
            if (mi != null)
            {
                tbSelectedAssignee.Text = mi.Header.ToString();
                tbSelectedAssignee.Tag = mi.Tag.ToString();
            }
            // Shows the "by" label once an assignee is chosen.
            lbCreatedby.Text = "by";
        }

        /// <summary>
        /// Builds checkable category items whose keys are 1-based positions in the plan's category
        /// list, e.g. the third category gets Tag "3" and the yellow border brush.
        /// </summary>
        private async void InitializeCategories(string currentPlanId)
        {
            try
            {
                miCategories.Items.Clear();
                ProjectDetails details = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectDetails(currentPlanId));
                if (details != null && details.Categories != null)
                {
                    foreach (var ch in details.Categories.Select((name, i) => new KeyValuePair<string, string>((i + 1).ToString(), name)))
                    {
                        MenuItem mi = new MenuItem
                        {
                            Header = ch.Value,
                            Tag = ch.Key,
                            IsCheckable = true,
                            IsChecked = false,
                            Icon = new System.Windows.Shapes.Rectangle
                            {
                                Height = 12,
                                Width = 12,
                                Fill = GetCategoryColor(ch.Key),
                                StrokeThickness = 2
                            }
                        };

                        // Checking adds the numeric key to PlannerCategories only if it is
                        // missing, so the list never holds a key twice; GetUiValue sends this list
                        // as appliedCategories.
                        mi.Checked += (s, args) =>
                        {
                            var item = s as MenuItem;
                            if (item == null)
                                return;
                            int iKey;
                            if (!string.IsNullOrEmpty((string) item.Tag) &&
                                int.TryParse((string) item.Tag, out iKey))
                            {
                                if (!PlannerCategories.Contains(iKey))
                                    PlannerCategories.Add(iKey);
                            }
                        };
                        // Unchecking removes the key again; a Tag that does not parse as an int is
                        // ignored by both handlers.
                        mi.Unchecked += (s, args) =>
                        {
                            var item = s as MenuItem;
                            if (item == null)
                                return;
                            int iKey;
                            if (!string.IsNullOrEmpty((string) item.Tag) &&
                                int.TryParse((string) item.Tag, out iKey))
                            {
                                if (PlannerCategories.Contains(iKey))
                                    PlannerCategories.Remove(iKey);
                            }
                        };

                        miCategories.Items.Add(mi);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps a 1-based category key to a brush resource of this control; "1" gives BorderOrange
        /// and "16" BorderGraphite.
        /// </summary>
        private Brush GetCategoryColor(string key)
        {
            string[] borders = { "BorderOrange", "BorderBrown", "BorderYellow", "BorderGreen", "BorderTeal", "BorderBlue", "BorderPink", "BorderLightOrange", "BorderLightGreen", "BorderLightTeal", "BorderLightBlue", "BorderLightPink", "BorderMaroon", "BorderPurple", "BorderSteel", "BorderGraphite" };
            // Keys outside 1..16 or not numeric fall back to BorderOrange, e.g. "17" or "x" both
            // give orange.
            return int.TryParse(key, out int index) && index >= 1 && index <= borders.Length ? (Brush)this.Resources[borders[index - 1]] : (Brush)this.Resources["BorderOrange"];
        }

        /// <summary>
        /// Enables or disables the details and comment sections together; despite the name it
        /// changes IsEnabled, not Visibility.
        /// </summary>
        private void SetControlVisibility(bool isVisible)
        {
            //Details Section
            layerGeneral.IsEnabled = isVisible;
            layerCklist.IsEnabled = isVisible;
            layerDescription.IsEnabled = isVisible;
            layerAttachment.IsEnabled = isVisible;
            layerCklist.IsEnabled = isVisible;
            //Post Section
            layerComment.IsEnabled = isVisible;
        }
        #endregion

        private void ddbtnPlans_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a Plan item continues; a null selection, such as the one set during task
            // deletion, does nothing.
            if (!(ddbtnPlans.SelectedItem is Consent.Plan plan))
                return;
            // A plan needs both a PlanId and a GroupId before anything is loaded for it.
            if (!string.IsNullOrEmpty(plan.PlanId) && !string.IsNullOrEmpty(plan.GroupId))
            {
                // These loaders are async void, so they start and run alongside each other; their
                // results arrive in no fixed order.
                InitializeBuckets(plan.PlanId, CurrentTw.bucketId);
                LoadAssignees(plan.PlanId);
                InitializeCategories(plan.PlanId);
                if (!string.IsNullOrEmpty(CurrentTw.conversationThreadId))
                {
                    InitializeTaskPosts(CurrentTw.id, CurrentTw.conversationThreadId, plan.PlanId);
                }
            }
        }

        private void ddbtnStatus_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // StatusChanged is raised only when PercentComplete has a value.
            if (this.PercentComplete.HasValue)
                StatusChanged?.Invoke(this.PercentComplete.Value);
        }

        private void dtpStartDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StartDate.HasValue)
            {
                StartDateChanged?.Invoke(StartDate.Value);

                // Keeps due on or after start: with start on the 10th and due on the 5th, due
                // becomes the 10th. The change raises the due handler, which then finds the dates
                // equal and stops.
                if (dtpDueDate.SelectedDate == null || dtpStartDate.SelectedDate > dtpDueDate.SelectedDate)
                    dtpDueDate.SelectedDate = dtpStartDate.SelectedDate;
            }
        }

        private void dtpDueDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DueDate.HasValue)
            {
                DueDateChanged?.Invoke(DueDate.Value);

                // The mirror rule: a due date earlier than start pulls start back to the due date.
                if (dtpStartDate.SelectedDate != null)
                {
                    if (dtpDueDate.SelectedDate < dtpStartDate.SelectedDate)
                        dtpStartDate.SelectedDate = dtpDueDate.SelectedDate;
                }
            }
        }

        private void btnRefreshPlans_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Runs synchronously on the UI thread; an empty result leaves the current list and
                // selection untouched.
                _allPlans = TaskApi.GetAllPlans(true);
                if (_allPlans.Any())
                {
                    // ItemsSource is cleared before Items.Clear because WPF throws when Items is
                    // modified while ItemsSource is set.
                    ddbtnPlans.ItemsSource = null;
                    ddbtnPlans.Items.Clear();
                    ddbtnPlans.ItemsSource = _allPlans;
                    ddbtnPlans.DisplayMemberPath = Constants.Title;
                    // Reselects the task's current plan if it is still listed with a GroupId;
                    // setting SelectedItem raises SelectionChanged, which reloads that plan's
                    // data.
                    Consent.Plan plan = _allPlans.FirstOrDefault(sp => sp.PlanId == CurrentTw.planId && !string.IsNullOrEmpty(sp.GroupId));
                    if (plan != null)
                        ddbtnPlans.SelectedItem = plan;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void tbTitle_TextChanged(object sender, TextChangedEventArgs e)
        {
            TitleChanged?.Invoke(Title);
        }

        #region Events

        private void btnMore_Click(object sender, RoutedEventArgs e)
        {
            // Opens the context menu resource under the clicked button; a missing resource does
            // nothing.
            if (!(this.FindResource("moreContextMenu") is ContextMenu cm))
                return;
            cm.PlacementTarget = sender as Button;
            cm.IsOpen = true;
        }
        private void btnAssignee_Click(object sender, RoutedEventArgs e)
        {
            if (!(this.FindResource("assigneeContextMenu") is ContextMenu cm))
                return;
            cm.PlacementTarget = sender as Button;
            cm.IsOpen = true;
        }

        private async void btnPost_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Posting is refused only when AddRecipients is explicitly false; a null
                // WebSetting gives null, which is not false, so posting goes on.
                if (TaskApi.WebSetting?.AddRecipients == false)
                {
                    MessageBox.Show("Comment is not allowed!", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Attachments att = CurrentTask?.Attachments;
                // Outlook attachment collections are 1-based, so the loop runs from Count down to
                // 1; going backwards keeps the indexes still to visit valid while items are
                // deleted.
                if (CurrentTask != null && att?.Count > 0)
                {
                    int iCount = att.Count;
                    for (int i = iCount; i > 0; i--)
                    {
                        // Attachments whose file name starts with "TaskReferenceLink" are removed
                        // from the Outlook item before the comment is posted.
                        if (att[i].FileName.StartsWith("TaskReferenceLink"))
                            att[i].Delete();
                    }
                }
                string taskId = CurrentTw.id;
                PostMail(tbPost.Text);
                // Reloads posts after sending, so the new comment shows up.
                LoadPostData(taskId, CurrentTw.conversationThreadId, CurrentTw.planId);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCklistPromote_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var source = sender as Button;
                var dc = source?.DataContext as TaskChecklist;
                if (dc == null || string.IsNullOrEmpty(dc.Name))
                    return;

                // Promotion creates a new task in the same plan and bucket with the checklist
                // item's name as its title.
                TaskWrapper tw = new TaskWrapper
                {
                    planId = CurrentTw.planId,
                    bucketId = CurrentTw.bucketId,
                    title = dc.Name
                };

                AddTaskResult update = TaskApi.AddTask(tw);
                // The item leaves the local checklist only after AddTask succeeds; the server
                // checklist changes when Save later finds the list differs.
                if (update == null)
                    MessageBox.Show("Failed to Promote CheckList", "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                else
                    _ckList.Remove(dc);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnCklistDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var source = sender as Button;
                if (source?.DataContext == null)
                    return;
                // Items without a name are not removed; like promotion, this removal reaches the
                // server only on Save.
                if (!(source.DataContext is TaskChecklist dc) || string.IsNullOrEmpty(dc.Name))
                    return;
                _ckList.Remove(dc);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnAttachmentAdd_Click(object sender, RoutedEventArgs e)
        {
            // LinkDetails is a Windows Forms dialog, so its result is compared with the Forms
            // DialogResult; anything but OK cancels.
            LinkDetails ld = new LinkDetails("", "")
            {
                TopMost = true
            };

            var dialogResult = ld.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK)
                return;

            try
            {
                Consent.Attachment newAtt = new Consent.Attachment
                {
                    Name = ld.DisplayText,
                    Url = ld.Address,
                    Type = "documentation"
                };

                // The link is saved on the server first; the local list and task state change only
                // when a result comes back.
                AddTaskResult result = TaskApi.UpdateTaskDetailsAttachment(CurrentTdw, newAtt);
                if (result != null)
                {
                    _allAttachments.Add(new TaskAttachment
                    {
                        Name = ld.DisplayText,
                        Address = ld.Address
                    });
                    ApplyTaskResult(result);
                }
                else
                {
                    // A null result and an exception both show the same warning, and the local
                    // list stays unchanged.
                    MessageBox.Show("Failed to Save!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show("Failed to Save!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void iconEditAttachment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The icon's Tag holds the attachment address, which identifies the entry in
            // _allAttachments.
            var source = sender as PackIconModern;
            // ReSharper disable once AssignNullToNotNullAttribute
            if (source?.Tag == null)
            {
                if (CurrentTdw == null)
                    return;
            }
            // ReSharper disable once AssignNullToNotNullAttribute
            string address = source.Tag.ToString();
            // With no local entry for the address, the edit dialog is not shown.
            var att = _allAttachments.FirstOrDefault(i => i.Address == address);
            if (att == null)
                return;
            LinkDetails ld = new LinkDetails(att.Address, att.Name)
            {
                TopMost = true
            };

            var dialogResult = ld.ShowDialog();
            if (dialogResult != System.Windows.Forms.DialogResult.OK)
                return;

            try
            {
                // If both address and name are unchanged, ignoring letter case, nothing is sent;
                // so an edit that only changes case is treated as no change.
                if (att.Address.Equals(ld.Address, StringComparison.OrdinalIgnoreCase)
                    && att.Name.Equals(ld.DisplayText, StringComparison.OrdinalIgnoreCase))
                    return;
                Consent.Attachment newAtt = new Consent.Attachment
                {
                    Name = ld.DisplayText,
                    Url = ld.Address,
                    Type = "documentation"
                };

                // oldAddress is null when the address is unchanged (compared with case) and the
                // original address otherwise, e.g. renaming only the text sends null, while
                // changing the URL sends the old URL.
                string oldAddress = att.Address == ld.Address ? null : address;

                AddTaskResult result = TaskApi.UpdateEditedTaskDetailsAttachments(CurrentTdw, newAtt, oldAddress);
                if (result != null)
                {
                    // The local entry is updated in place only after the server accepts the edit.
                    att.Name = ld.DisplayText;
                    att.Address = ld.Address;
                    ApplyTaskResult(result);
                }
                else
                {
                    MessageBox.Show("Failed to Edit Attachment!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show("Failed to Edit Attachment!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void iconDeleteAttachment_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens unless the user confirms.
            if (MessageBox.Show("Delete Attachment?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                MessageBoxResult.Yes)
            {
                var source = sender as PackIconModern;
                // ReSharper disable once AssignNullToNotNullAttribute
                if (source?.Tag == null)
                {
                    if (CurrentTdw == null)
                        return;
                }
                // ReSharper disable once AssignNullToNotNullAttribute
                string address = source.Tag.ToString();
                try
                {
                    // The server delete comes first; the local entry, found by the same address,
                    // is removed only on success.
                    AddTaskResult result = TaskApi.DeleteTaskDetailsAttachment(CurrentTdw, address);
                        
                    if (result != null)
                    {
                        var att = _allAttachments.FirstOrDefault(i => i.Address == address);
                        _allAttachments.Remove(att);
                        ApplyTaskResult(result);
                    }
                    else
                    {
                        MessageBox.Show("Failed to Remove Attachment!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    MessageBox.Show("Failed to Remove Attachment!", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        private void btnAttachment_Click(object sender, RoutedEventArgs e)
        {
            Button source = sender as Button;
            if (source?.Tag == null)
                return;
            string address = source.Tag.ToString();
            // Only absolute http or https addresses are opened; a file path, a mailto link or a
            // relative string is ignored.
            if (Uri.TryCreate(address, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                Process.Start(uri.AbsoluteUri);
        }

        private void btnDeleteTask_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (CurrentTw == null) return;
                if (MessageBox.Show("Delete task or checklist?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) ==
                    MessageBoxResult.Yes)
                {
                    // The server task is deleted before anything local, so a failure here leaves
                    // the Outlook item and window as they were.
                    TaskApi.DeleteTask(CurrentTw);

                    // Clearing the plan selection makes the plan handler and Save return early
                    // while the control closes.
                    ddbtnPlans.SelectedItem = null;

                    // Removes the linked Outlook item, then LinkedTWDeleted tells listeners the
                    // task is gone.
                    CurrentTask?.Delete();
                    LinkedTWDeleted?.Invoke();

                    (Parent as MetroWindow)?.Close();

                    MessageBox.Show("Success!", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnViewNativePlannerTask_Click(object sender, RoutedEventArgs e)
        {
            // Opens the plan's task board in a browser only when a URL prefix and a current task
            // are both available.
            if (TaskApi.WebSetting != null && !string.IsNullOrEmpty(TaskApi.WebSetting.UrlPrefix) && CurrentTw != null)
                Process.Start(String.Format("{0}/webui/plantaskboard?planId={1}", TaskApi.WebSetting.UrlPrefix, CurrentTw.planId));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Builds the updated task from the UI on a clone, so CurrentTw keeps the old values that
        /// UpdateTask compares against.
        /// </summary>
        private TaskWrapper GetUiValue()
        {
            TaskWrapper tw = CurrentTw.CloneTaskWrapper();
            // planId & id are unchanged here due to lack of GUI
            var bucketWrapper = ddbtnBuckets.SelectedItem as BucketWrapper;
            if (bucketWrapper != null)
            {
                tw.bucketId = bucketWrapper.id;
            }

            // Maps status list position to percentComplete: index 0 gives 1, 1 gives 2, 2 gives 3;
            // any other index keeps the cloned value.
            switch (ddbtnStatus.SelectedIndex)
            {
                case 0:
                    tw.percentComplete = 1;
                    break;
                case 1:
                    tw.percentComplete = 2;
                    break;
                case 2:
                    tw.percentComplete = 3; 
                    break;
                default:
                    break;
            }
            // An empty title box keeps the existing title rather than clearing it.
            if (!string.IsNullOrEmpty(tbTitle.Text))
            {
                tw.title = tbTitle.Text;
            }
            if (tbSelectedAssignee.Tag != null)
            {
                tw.assignedTo = tbSelectedAssignee.Tag.ToString();
            }
            // Dates are sent as GetUtcDateWithOutTime values of the selected dates.
            if (dtpStartDate.SelectedDate != null)
            {
                tw.startDateTime = dtpStartDate.SelectedDate.Value.GetUtcDateWithOutTime();
                if (dtpDueDate.SelectedDate != null)
                {
                    if (dtpStartDate.SelectedDate > dtpDueDate.SelectedDate)
                    {
                        tw.dueDateTime = dtpStartDate.SelectedDate.Value.GetUtcDateWithOutTime();
                    }
                }
            }
            // This block runs after the start block, so the due date wins a conflict: start on the
            // 10th and due on the 5th first sets due to the 10th, then due back to the 5th and
            // start to the 5th.
            var selectedDate = dtpDueDate.SelectedDate;
            if (selectedDate != null)
            {
                tw.dueDateTime = selectedDate.Value.GetUtcDateWithOutTime();
                if (dtpStartDate.SelectedDate != null)
                {
                    if (dtpDueDate.SelectedDate < dtpStartDate.SelectedDate)
                    {
                        tw.startDateTime = dtpDueDate.SelectedDate.Value.GetUtcDateWithOutTime();
                    }
                }
            }

            // Categories are sent only when the plan has categories and the category list is
            // visible; otherwise the cloned categories stay.
            if (_allCategories.Count > 0 && lvCategories.Visibility == Visibility.Visible)
                tw.appliedCategories = PlannerCategories;
            return tw;
        }

        /// <summary>
        /// Converts the UI checklist into the dictionary form TaskApi expects, keyed by item id.
        /// </summary>
        private Dictionary<string, Checklist> GetChecklistUiValue()
        {
            Dictionary<string, Checklist> checklist = new Dictionary<string, Checklist>();
            // Fallback order hints end with a character whose code starts at 122 and falls by one
            // per item, so items without a hint get successively lower final characters.
            int alphabetNumerical = 122;
            foreach (TaskChecklist kv in _ckList)
            {
                // New items get a GUID written back onto the UI item, so later saves reuse the
                // same id.
                kv.Id = String.IsNullOrEmpty(kv.Id) ? Guid.NewGuid().ToString() : kv.Id;
                var ck = new Checklist()
                {
                    Title = kv.Name,
                    Completed = kv.Status,
                    Id = kv.Id,
                    TaskId = CurrentTw.id,
                    OrderHint = !string.IsNullOrEmpty(kv.OrderHint) ? kv.OrderHint : "8585950054403$" + ((char)alphabetNumerical)
                };
                // A repeated id makes Dictionary.Add throw; Save's catch then shows the message.
                checklist.Add(kv.Id, ck);
                alphabetNumerical--;
            }
            return checklist;
        }

        /// <summary>
        /// Sends all edits in a fixed order: plan move, task fields, description, checklist. Each
        /// step that runs before an exception has already reached the server.
        /// </summary>
        public void Save()
        {
            try
            {
                // With no plan selected, as after deletion, nothing is saved.
                if (ddbtnPlans.SelectedItem == null)
                    return;

                // A different plan selection moves the task by creating a new task in that plan
                // with the current title, bucket and assignee.
                if (ddbtnPlans.SelectedItem is Consent.Plan plan && plan.PlanId != CurrentTw.planId)
                {
                    TaskWrapper moveTaskToNewPlanWrapper = new TaskWrapper
                    {
                        title = tbTitle.Text,
                        planId = plan.PlanId
                    };
                    // The move happens only when a bucket is selected; otherwise the field update
                    // below still runs.
                    if (ddbtnBuckets.SelectedItem is BucketWrapper tw)
                    {
                        moveTaskToNewPlanWrapper.bucketId = tw.id;
                        if (tbSelectedAssignee.Tag != null)
                        {
                            moveTaskToNewPlanWrapper.assignedTo = tbSelectedAssignee.Tag.ToString();
                        }
                        AddTaskResult resultAfterMovingTaskToAnotherPlan = TaskApi.AddTask(moveTaskToNewPlanWrapper);
                        if (resultAfterMovingTaskToAnotherPlan != null)
                        {
                            ApplyTaskResult(resultAfterMovingTaskToAnotherPlan);

                            _isCkListChanged = true; //Hack not to avoid deleting already moved to new plan
                            if (CurrentTask != null)
                            {
                                //Sync
                                CurrentTask.SetTaskItemUsingWrapper(resultAfterMovingTaskToAnotherPlan.CurrentItem);
                                // Copies the new task's data into the Outlook item and saves it,
                                // so the item follows the moved task.
                                CurrentTask.Save();
                            }

                            // TaskIdChanged passes on the id of the newly created task.
                            TaskIdChanged?.Invoke(resultAfterMovingTaskToAnotherPlan.CurrentItem.id);
                        }
                    }
                }

                TaskWrapper newValue = GetUiValue();
                AddTaskResult result = TaskApi.UpdateTask(CurrentTw, newValue);
                //we have to compare version to see changes committed or not
                if (result != null && result.CurrentItem != null && result.ChangeList != null)
                {
                    // Example: if CurrentItem.Version is 5 and ChangeList.ItemVersion is 4, the
                    // versions differ, so the update is posted as mail and applied; equal versions
                    // skip both.
                    int? currentItemVersion = result.CurrentItem?.Version;
                    int? changeListVersion = result.ChangeList?.ItemVersion;
                    if (currentItemVersion != changeListVersion)
                    {
                        PostMailForUpdates(newValue);
                        ApplyTaskResult(result);

                        if (CurrentTask != null)
                        {
                            //Sync
                            CurrentTask.SetTaskItemUsingWrapper(result.CurrentItem);
                            CurrentTask.Save();
                        }
                    }                    
                }

                // The description is sent only when the text differs from the stored notes
                // according to IsEqual.
                if (CurrentTdw != null && !tbDescription.Text.IsEqual(CurrentTdw.Notes))
                {
                    TaskDetails tdw = new TaskDetails
                    {
                        Notes = tbDescription.Text,
                        Id = CurrentTdw.Id
                    };
                    AddTaskResult updateDescResult = TaskApi.UpdateTaskDetails(CurrentTdw, tdw, CurrentTw);
                    ApplyTaskResult(updateDescResult);
                }

                // Built before the change check, so new items already have their ids when the list
                // is compared and sent.
                var ckList = GetChecklistUiValue();
                if (CurrentTdw != null && CurrentTdw.Checklist.IsChecklistChanged(_ckList.ToList()))
                {
                    // Current notes are sent along with the checklist, so this update does not
                    // change the description.
                    var tdw = new TaskDetails
                    {
                        Id = CurrentTdw.Id,
                        Notes = CurrentTdw.Notes,
                        Checklist = ckList
                    };
                    AddTaskResult updateChecklistResult = TaskApi.UpdateTaskDetails(CurrentTdw, tdw, CurrentTw);
                    ApplyTaskResult(updateChecklistResult);
                }


                // Listeners always receive CurrentTw at the end of a save that did not throw, even
                // if no change was sent.
                TWChanged?.Invoke(CurrentTw);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
    }
}
