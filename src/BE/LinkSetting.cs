/*
 * Keeps a per-plan list of task link records in a JSON setting file and mirrors every saved link
 * into the tree file that TreeLinkSetting manages. Each method reads the whole list through Load,
 * changes it in memory and uploads the whole list again. All of them hold one lock that
 * TreeLinkSetting also uses, and because C# locks are re-entrant, Get and Save can call Load while
 * already holding it. Save writes the flat record first and then updates the tree, while Delete
 * changes only the flat file.
 */
using log4net;
using Newtonsoft.Json;
using PlannerAddIn.Consent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PlannerAddIn.BE
{
    public class LinkSetting
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Internal so that TreeLinkSetting can take this same object, which makes one lock cover
        /// the read, change and upload cycles on both setting files.
        /// </summary>
        internal static readonly object myLock = new object();
        public String NewTaskId;
        public String ParentTaskId;
        public String TreeId;

        public LinkSetting()
        {
            NewTaskId = String.Empty;
            ParentTaskId = String.Empty;
            TreeId = String.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<LinkSetting> Load(string planId)
        {
            lock (myLock)
            {
                string strConfigFile = TaskApi.GetSettingFile(planId, "LinkSettings.txt");
                // Null means no file content came back. Save and Delete treat it as an empty list,
                // and Get returns no result.
                if (strConfigFile == null) { return null; }
                return JsonConvert.DeserializeObject<List<LinkSetting>>(strConfigFile);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static LinkSetting Get(string planId, string taskId)
        {
            lock (myLock)
            {
                var allLinkSettings = LinkSetting.Load(planId);
                if (allLinkSettings == null) { return null; }
                // Records are appended in order, so if a task was saved more than once, the
                // earliest matching record is returned.
                return allLinkSettings.Where(a => a.NewTaskId == taskId).FirstOrDefault();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string planId, string newTaskId, string parentTaskId, string treeId)
        {
            lock (myLock)
            {
                var allLinkSettings = LinkSetting.Load(planId);
                if (allLinkSettings == null)
                {
                    allLinkSettings = new List<LinkSetting>();
                }
                // Appended without checking for an existing record for the same task.
                allLinkSettings.Add(new LinkSetting
                {
                    NewTaskId = newTaskId,
                    ParentTaskId = parentTaskId,
                    TreeId = treeId
                });
                TaskApi.UploadSettingFile(planId, JsonConvert.SerializeObject(allLinkSettings), "LinkSettings.txt");
                // Runs after the upload, so the flat record is already stored even if the tree
                // update throws.
                TreeLinkSetting.UpdateTreeLinkSetting(planId, newTaskId, parentTaskId, treeId);
            }
        }

        /// <summary>
        /// Records a tree's starting task, with NewTaskId and ParentTaskId both set to
        /// parentTaskId. If the tree does not exist yet, UpdateTreeLinkSetting makes this task its
        /// root. For example, Save(plan, "X", "T") followed by Save(plan, "Y", "X", "T") gives tree
        /// T with root X and child Y.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string planId, string parentTaskId, string treeId)
        {
            try
            {
                Log.Info(parentTaskId);
                lock (myLock)
                {
                    var allLinkSettings = LinkSetting.Load(planId);
                    if (allLinkSettings == null)
                    {
                        allLinkSettings = new List<LinkSetting>();
                    }
                    allLinkSettings.Add(new LinkSetting
                    {
                        NewTaskId = parentTaskId,
                        ParentTaskId = parentTaskId,
                        TreeId = treeId
                    });
                    TaskApi.UploadSettingFile(planId, JsonConvert.SerializeObject(allLinkSettings), "LinkSettings.txt");
                    TreeLinkSetting.UpdateTreeLinkSetting(planId, parentTaskId, parentTaskId, treeId);
                }

            }
            catch (Exception e)
            {
                Log.Error(e);
                // Rethrown after logging so that callers still see the failure.
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Delete(string planId, List<string> allTaskIds)
        {
            try
            {
                Log.Info(allTaskIds);
                lock (myLock)
                {
                    var allLinkSettings = LinkSetting.Load(planId);
                    if (allLinkSettings == null)
                    {
                        return;
                    }

                    // A record is removed when the id is either its own task or its parent.
                    // Deleting a parent therefore also drops its direct children's records, but
                    // not records further down.
                    foreach (string id in allTaskIds)
                    {
                        allLinkSettings.RemoveAll(a => a.NewTaskId == id || a.ParentTaskId == id);
                    }
                    // Uploaded even when nothing was removed, for example when the id list is
                    // empty.
                    TaskApi.UploadSettingFile(planId, JsonConvert.SerializeObject(allLinkSettings), "LinkSettings.txt");
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
                throw;
            }
        }
    }
}
