/*
 * Stores each plan's task trees as a JSON file, where each tree has a TaskLink root holding nested
 * TaskLinkSetting children. LinkSetting.Save feeds it through UpdateTreeLinkSetting, which either
 * adds a node under a known parent or creates a new tree rooted at that parent. GetTreeForThisTask
 * finds a task's tree through LinkSetting's flat records. DeleteTreeLinkSetting prunes a node or a
 * whole tree and then passes the removed task ids to LinkSetting.Delete. Every method holds the
 * lock shared with LinkSetting, so edits to the two files do not interleave.
 */
using Newtonsoft.Json;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlannerAddIn.BE
{
    public class TreeLinkSetting
    {
        public string TreeId;

        public TaskLinkSetting TaskLink;

        /// <summary>
        /// This is the same object as LinkSetting.myLock, so both classes wait on one monitor, and
        /// re-entrancy lets these methods call LinkSetting methods that lock it again.
        /// </summary>
        private static readonly object myLock = LinkSetting.myLock;

        public TreeLinkSetting()
        {
            TreeId = String.Empty;
        }

        public static List<TreeLinkSetting> Load(string planId)
        {
            lock (myLock)
            {
                string strConfigFile = TaskApi.GetSettingFile(planId, "TreeLinkSettings.txt");
                if (strConfigFile == null) { return null; }
                return JsonConvert.DeserializeObject<List<TreeLinkSetting>>(strConfigFile);
            }
        }

        public static TreeLinkSetting GetTreeForThisTask(string planId, string id)
        {
            lock (myLock)
            {
                // The first flat record that names the task as either child or parent supplies the
                // tree id. If there is no such record, or its TreeId is empty, the result is null.
                string treeId = LinkSetting.Load(planId)?.Where(f => f.ParentTaskId == id || f.NewTaskId == id).FirstOrDefault()?.TreeId;
                if (string.IsNullOrEmpty(treeId))
                { return null; }
                return Load(planId)?.Where(d => d.TreeId == treeId).FirstOrDefault();
            }
        }

        public static void UpdateTreeLinkSetting(string planId, string newTaskId, string parentTaskId, string treeId)
        {
            lock (myLock)
            {
                List<TreeLinkSetting> settings = TreeLinkSetting.Load(planId);
                if (settings == null)
                {
                    settings = new List<TreeLinkSetting>();
                }

                TreeLinkSetting tree = settings.Where(t => t.TreeId == treeId).FirstOrDefault();
                if (tree != null)
                {
                    // The root is checked first; otherwise a depth-first search looks for the
                    // parent anywhere below it.
                    TaskLinkSetting parentTaskLink = tree.TaskLink.TaskId == parentTaskId ? tree.TaskLink : SearchChildTasks(tree.TaskLink, parentTaskId);
                    // If the parent is not found, nothing is added, but the file is still uploaded
                    // unchanged.
                    if (parentTaskLink != null)
                    {
                        parentTaskLink.ChildTasks.Add(new TaskLinkSetting
                        {
                            TaskId = newTaskId,
                            ChildTasks = new List<TaskLinkSetting>()
                        });
                    }
                }
                else
                {
                    // A new tree holds only the parent as its root; newTaskId is not added as a
                    // child in this call.
                    settings.Add(new TreeLinkSetting
                    {
                        TreeId = treeId,
                        TaskLink = new TaskLinkSetting
                        {
                            TaskId = parentTaskId,
                            ChildTasks = new List<TaskLinkSetting>()
                        }
                    });
                }
                TaskApi.UploadSettingFile(planId, JsonConvert.SerializeObject(settings), "TreeLinkSettings.txt");
            }
        }

        public static void DeleteTreeLinkSetting(string planId, string treeId, string parentTaskId, string taskToDeleteId)
        {
            lock (myLock)
            {
                List<TreeLinkSetting> settings = TreeLinkSetting.Load(planId);
                if (settings == null)
                {
                    return;
                }
                TreeLinkSetting selectedTree = settings.Where(t => t.TreeId == treeId).FirstOrDefault();
                if (selectedTree != null)
                {
                    List<string> idsTasksTodelete = new List<string>();
                    // Deleting the root drops the whole tree, and every flat record tagged with
                    // this tree id is collected for deletion.
                    if (selectedTree.TaskLink.TaskId == taskToDeleteId)
                    {
                        settings.Remove(selectedTree);
                        idsTasksTodelete = LinkSetting.Load(planId)
                            .Where(a => a.TreeId == selectedTree.TreeId)
                            .Select(a => a.NewTaskId).ToList();
                    }
                    else
                    {
                        TaskLinkSetting parentTaskLink = SearchChildTasks(selectedTree.TaskLink, parentTaskId);
                        if (parentTaskLink != null)
                        {
                            // Only a direct child of parentTaskId is removed; taskToDeleteId is
                            // not searched for any deeper.
                            TaskLinkSetting childToRemove = parentTaskLink.ChildTasks.Where(a => a.TaskId == taskToDeleteId).FirstOrDefault();
                            if (childToRemove != null)
                            {
                                parentTaskLink.ChildTasks.Remove(childToRemove);
                                LinkSetting link = LinkSetting.Get(planId, childToRemove.TaskId);
                                if (link != null) { idsTasksTodelete.Add(link.NewTaskId); }
                                // Walks the subtree breadth-first. The list grows during the loop,
                                // and Count is read on each pass, so new entries are also visited.
                                // For example, with children A and B and C under A, the list goes
                                // from [A,B] to [A,B,C] at i=0, and A, B and C are all collected.
                                var subTree = new List<TaskLinkSetting>(childToRemove.ChildTasks);
                                for (int i = 0; i < subTree.Count; i++) { subTree.AddRange(subTree[i].ChildTasks); }
                                idsTasksTodelete.AddRange(subTree.Select(a => a.TaskId));
                            }
                        }
                    }
                    TaskApi.UploadSettingFile(planId, JsonConvert.SerializeObject(settings), "TreeLinkSettings.txt");
                    // Runs after the tree upload. Delete also removes flat records whose parent is
                    // one of these ids.
                    LinkSetting.Delete(planId, idsTasksTodelete);
                }
            }
        }

        private static TaskLinkSetting SearchChildTasks(TaskLinkSetting setting, string id)
        {
            lock (myLock)
            {
                // Ids match here ignoring case, and the first match found depth-first is returned.
                if (setting.TaskId.Equals(id, StringComparison.OrdinalIgnoreCase))
                {
                    return setting;
                }
                foreach (TaskLinkSetting child in setting.ChildTasks)
                {
                    TaskLinkSetting tls = SearchChildTasks(child, id);
                    if (tls != null)
                    {
                        return tls;
                    }
                }
                return null;
            }
        }
    }


    /// <summary>
    /// One node of a task tree. ChildTasks starts as an empty list, so nodes can be appended
    /// without a null check.
    /// </summary>
    public class TaskLinkSetting
    {
        public string TaskId;
        public List<TaskLinkSetting> ChildTasks;
        public TaskLinkSetting()
        {
            TaskId = String.Empty;
            ChildTasks = new List<TaskLinkSetting>();
        }
    }
}
