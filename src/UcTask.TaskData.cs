/*
 * Loads a task's details, comments, plan members and labels through TaskApi and fills the
 * collections and controls that this control shows. Each loader runs the blocking API call in
 * Task.Run and then fills the shared collections (_ckList, _allAttachments, _allPosts,
 * _allMembers, _allCategories) after the await. LoadLabels reads CurrentTw, and CurrentTdw is set
 * by LoadTaskRelatedData. Every method catches its own exceptions, logs them and shows them in a
 * message box, so no exception leaves these async void methods. Adding a comment posts it, applies
 * the returned task result and appends the comment to the local list.
 */
using MahApps.Metro.Controls;
using Newtonsoft.Json;
using System;
using System.Linq;
using PlannerAddIn.Consent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PlannerAddIn
{
    public partial class UcTask : UserControl
    {
        /// <summary>
        /// Captions and message text for the message boxes below.
        /// </summary>
        private const string WARNING = "Warning";
        private const string INFO = "Information";
        private const string NO_COMPLETE_DATA = "Please enter a comment.";

        /// <summary>
        /// Requests details for a list holding only this task's id and keeps the first result as
        /// CurrentTdw. The progress bar is hidden on a null result, after an error and after
        /// success, because the last line also runs once the catch block has finished.
        /// </summary>
        private async void LoadTaskRelatedData(TaskWrapper tw)
        {
            try
            {
                // The API call runs on a worker thread. The code after the await then updates
                // controls directly.
                var data = await System.Threading.Tasks.Task.Run(() => TaskApi.GetTaskDetails(new System.Collections.Generic.List<string> { tw.id }));
                if (data == null)
                {
                    ShowProgressBar(false);
                    return;
                }
                CurrentTdw = data.FirstOrDefault();
                tbDescription.Text = CurrentTdw.Notes;
                // ItemsSource is detached before Items.Clear(), because WPF throws when Items is
                // changed while an ItemsSource is bound.
                listCkList.ItemsSource = null;
                listCkList.Items.Clear();
                _ckList.Clear();
                // Each checklist entry is read through its Value and copied into a TaskChecklist
                // with the id, title, completed flag and order hint.
                foreach (var checklist in CurrentTdw.Checklist)
                {
                    _ckList.Add(new TaskChecklist()
                    { Id = checklist.Value.Id, Name = checklist.Value.Title, Status = checklist.Value.Completed, OrderHint = checklist.Value.OrderHint });

                }
                listCkList.ItemsSource = _ckList;
                // Removing the handler before adding it keeps exactly one subscription when the
                // task is loaded again. On the first load the handler is attached only after the
                // list has been filled.
                _ckList.CollectionChanged -= _ckList_CollectionChanged;
                _ckList.CollectionChanged += _ckList_CollectionChanged;
                // Attachments are rebuilt from scratch, and each Url is stored as Address.
                _allAttachments.Clear();
                foreach (var attach in CurrentTdw.Attachments)
                {
                    _allAttachments.Add(new TaskAttachment()
                    {
                        Id = attach.Id,
                        Name = attach.Name,
                        Address = attach.Url
                    });
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                MessageBox.Show(e.Message, WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            ShowProgressBar(false);
        }



        /// <summary>
        /// Posts are cleared before the request, so a failed request leaves the list empty. Only
        /// posts that have a LastModifiedDateTime are added, with that time converted to local
        /// time.
        /// </summary>
        async void LoadPostData(string taskId, string conversationThreadId, string planId)
        {
            try
            {
                _allPosts.Clear();
                var posts = await System.Threading.Tasks.Task.Run(() => TaskApi.GetPosts(taskId, conversationThreadId, planId));
                foreach (Post post in posts)
                {
                    if (post.LastModifiedDateTime.HasValue)
                    {
                        _allPosts.Add(new TaskPost()
                        {
                            Name = post.Sender.EmailAddress.Name,
                            LastModifiedTime = post.LastModifiedDateTime.Value.ToLocalTime(),
                            Comment = post.Body.Content
                        });
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                MessageBox.Show(e.Message, WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the "menu_assignees" context menu with one item per plan user. Each item's Tag
        /// holds the user's ExternalId, which MiAssignee_Click can use to tell the items apart. If
        /// the resource is not a ContextMenu, neither the menu nor _allMembers is changed.
        /// </summary>
        async void LoadAssignee(string planId)
        {
            try
            {
                var users = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectUsers(planId));
                if (FindResource("menu_assignees") is System.Windows.Controls.ContextMenu menu)
                {
                    menu.Items.Clear();
                    _allMembers.Clear();
                    foreach (var user in users)
                    {
                        _allMembers.Add(user);
                        PackIconMaterial icon = new PackIconMaterial()
                        {
                            Kind = PackIconMaterialKind.Account,
                            Height = 15,
                            Width = 15,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        var item = new System.Windows.Controls.MenuItem()
                        {
                            Header = user.DisplayName,
                            Tag = user.ExternalId,
                            Icon = icon
                        };
                        item.Click += MiAssignee_Click;
                        menu.Items.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception:", e);
                MessageBox.Show(e.Message, WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds six fixed label slots. Slot i takes its name from project.Categories[i] and gets
        /// the id "category{i+1}". It is checked when CurrentTw.appliedCategories contains i, so an
        /// applied index 2 checks "category3", and a null set leaves every slot unchecked. With
        /// fewer than six names the indexing throws, the catch reports it, and the slots added
        /// before the failure remain.
        /// </summary>
        async void LoadLabels(string currentPlanId)
        {
            try
            {
                var project = await System.Threading.Tasks.Task.Run(() => TaskApi.GetProjectDetails(currentPlanId));
                if (project != null)
                {
                    _allCategories.Clear();
                    // Each slot has a fixed background colour that does not depend on the project
                    // data.
                    _allCategories.Add(new TaskCategory()
                    {
                        Id = "category1",
                        Map = "category1",
                        Name = project.Categories[0],
                        Status = CurrentTw.appliedCategories?.Contains(0) ?? false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0xF0, 0x00, 0xFF))
                    });
                    _allCategories.Add(new TaskCategory()
                    {
                        Id = "category2",
                        Map = "category2",
                        Name = project.Categories[1],
                        Status = CurrentTw.appliedCategories?.Contains(1) ?? false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0xFF, 0x48, 0x00))
                    });
                    _allCategories.Add(new TaskCategory()
                    {
                        Id = "category3",
                        Map = "category3",
                        Name = project.Categories[2],
                        Status = CurrentTw.appliedCategories?.Contains(2) ?? false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0xFF, 0xA2, 0x00))
                    });
                    _allCategories.Add(new TaskCategory()
                    {
                        Id = "category4",
                        Map = "category4",
                        Name = project.Categories[3],
                        Status = CurrentTw.appliedCategories?.Contains(3) ?? false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0xB6, 0xDF, 0x03))
                    });
                    _allCategories.Add(new TaskCategory()
                    {
                        Id = "category5",
                        Map = "category5",
                        Name = project.Categories[4],
                        Status = CurrentTw.appliedCategories?.Contains(4) ?? false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0x01, 0xAB, 0x99))
                    });
                    _allCategories.Add(new TaskCategory()
                    {
                        Id = "category6",
                        Map = "category6",
                        Name = project.Categories[5],
                        Status = CurrentTw.appliedCategories?.Contains(5) ?? false,
                        BgColor = new SolidColorBrush(Color.FromRgb(0x00, 0xDE, 0xFF))
                    });
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                MessageBox.Show(e.Message, WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Empty text only shows an information message and posts nothing. The author name is
        /// WebSetting.DisplayName when it is non-empty, and otherwise the text of the created-by
        /// label.
        /// </summary>
        private async void btnAddComment_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(tbComments.Text))
            {
                progressPost.Visibility = Visibility.Visible;
                var name = (!string.IsNullOrEmpty(TaskApi.WebSetting?.DisplayName)) ? TaskApi.WebSetting?.DisplayName : lbCreatedbyValue.Text;
                // The post body wraps the typed text in a paragraph and appends a fixed footer
                // paragraph. LastModifiedDateTime is set to local time.
                var newComment = new PlannerAddIn.Consent.Comment()
                {
                    autoGenerated = false,
                    taskId = CurrentTw.id,
                    newPost = new Post()
                    {
                        From = new Recipient()
                        {
                            EmailAddress = new EmailAddress()
                            {
                                Name = name
                            }
                        },
                        LastModifiedDateTime = DateTime.Now,
                        Body = new MailBody()
                        {
                            Content = "<p>" + tbComments.Text + "</p>\n\n<p>\uD83E\uDD16 This comment is added from the Planner App Add in for Outlook</p>\n",
                            ContentType = "text"
                        }
                    }
                };
                try
                {
                    // A non-null response is turned into a string and parsed as an AddTaskResult,
                    // which ApplyTaskResult then applies to the task.
                    var data = await System.Threading.Tasks.Task.Run(() => TaskApi.PostComment(newComment));
                    if (data != null)
                    {
                        ApplyTaskResult(JsonConvert.DeserializeObject<AddTaskResult>(data.ToString()));
                    }
                    // This runs only if PostComment did not throw. It appends the typed text
                    // without the footer, so the list shows the new comment without reloading the
                    // posts.
                    _allPosts.Add(new TaskPost() { Name = name, LastModifiedTime = DateTime.Now, Comment = tbComments.Text });
                    tbComments.Clear();
                    scrollHome.ScrollToEnd();
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    MessageBox.Show(ex.Message, WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // The post progress indicator is hidden whether or not posting succeeded.
                progressPost.Visibility = Visibility.Collapsed;
            }
            else
            {
                MessageBox.Show(NO_COMPLETE_DATA, INFO, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
