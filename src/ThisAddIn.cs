using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Office.Core;
using System.Reflection;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Media;
using log4net;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;

using Outlook = Microsoft.Office.Interop.Outlook;

namespace PlannerAddIn
{
    [StartupObject(0)]
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {

        private Outlook.Explorer ActiveExplorer { get; set; }
        private Outlook.Items _taskItems;
        private Outlook.Items _appointmentItems;
        private readonly Dictionary<string, DateTime> _taskLastModifiedTime = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _appointmentLastModifiedTime = new Dictionary<string, DateTime>();

        internal Outlook.Account MappedOutlookAccount { get; set; }

        internal string GetResourceText(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key);
        }

        internal void UpdateTaskLastModifiedTime(string id, DateTime modifiedTime)
        {
            if (_taskLastModifiedTime.ContainsKey(id))
            {
                _taskLastModifiedTime[id] = modifiedTime;
            }
            else
            {
                _taskLastModifiedTime.Add(id, modifiedTime);
            }
        }


        internal void UpdateAppointmentLastModifiedTime(string id, DateTime modifiedTime)
        {
            if (_appointmentLastModifiedTime.ContainsKey(id))
            {
                _appointmentLastModifiedTime[id] = modifiedTime;
            }
            else
            {
                _appointmentLastModifiedTime.Add(id, modifiedTime);
            }
        }

        private void SetMappedOutlookAccount()
        {
            try
            {
                if (ProductSetting.AccountName != null)
                {
                    foreach (Outlook.Account outlookAccount in Application.Session.Accounts)
                    {
                        if (outlookAccount.SmtpAddress.Equals(ProductSetting.AccountName,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            MappedOutlookAccount = outlookAccount;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private void InitializeAddIn()
        {
            try
            {
                if (MappedOutlookAccount != null)
                {
                    TaskApi.SetWebSettingIfNull(true);
                }

                System.Threading.Tasks.Task.Run(() => AddCategory());
                if (TaskApi.WebSetting == null) return;
                System.Threading.Tasks.Task.Run(() => { Sync.SyncPlanner(this); });
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private void ExplorersOnTaskFolder()
        {
           var account = ActiveExplorer.CurrentFolder.GetAccount();

            if (        ActiveExplorer.CurrentFolder.DefaultItemType == Outlook.OlItemType.olTaskItem
                        && !string.IsNullOrEmpty(MappedOutlookAccount?.SmtpAddress)
                        && account.SmtpAddress.Equals(MappedOutlookAccount.SmtpAddress))
            {
                //start sync
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                var t = new Thread(Sync.SyncPlanner);
                t.SetApartmentState(ApartmentState.STA);
                t.Start(this);
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Arrow;
            }
        }

        private void AddCategory()
        {
            try
            {
                var categories = Application.Session.Categories;
                foreach (var pair in PlannerCategories)
                {
                    if (Application.Session.Categories[pair.Key] == null)
                    {
                        categories.Add(pair.Key, (Outlook.OlCategoryColor)pair.Value[0]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error occurred when add category", e);
            }
        }

        private void AppointmentItem_Change(object item)
        {
            try
            {
                var wi = item as Outlook.AppointmentItem;
                if (wi == null)
                {
                    return;
                }

                if (!wi.MessageClass.Equals(MessageClassString.AppointmentMessageClass,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }


                Log.Info(@"Uploading item:" + wi.Subject);
                Log.Info(@"Uploading item:" + wi.LastModificationTime);

                var id = wi.GetString(ProductSetting.UserDefinedField_Id);
                if (!_appointmentLastModifiedTime.ContainsKey(id)
                    || _appointmentLastModifiedTime[id].AddMilliseconds(1000) < wi.LastModificationTime)
                {
                    Log.Info(@"Checkpoint 0 " + wi.Subject);

                    var wrapperString = wi.GetString(ProductSetting.UserDefinedField_TaskWrapper);
                    var wrapperOrigin =
                        !string.IsNullOrEmpty(wrapperString)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<TaskWrapper>(wrapperString)
                        : null;

                    if (wrapperOrigin != null)
                    {
                        var wrapperUpload = wi.GetConsentTaskWrapper4Upload(wrapperOrigin);
                        if (wrapperUpload != null)
                        {
                            var result = TaskApi.UpdateTask(wrapperOrigin, wrapperUpload);
                            if (result != null && result.CurrentItem != null)
                            {
                                Sync.SetAppointmentItemUsingWrapper(wi, result.CurrentItem);
                                wi.Save();
                            }
                        }
                    }

                    Log.Info(@"Item Uploaded:" + wi.Subject + @" Updated:" + wi.LastModificationTime);

                    UpdateAppointmentLastModifiedTime(id, wi.LastModificationTime);
                }
                else
                {
                    Log.Info(@"Item unchanged:" + wi.Subject);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private void Item_Change(object item)
        {
            try
            {
                var wi = item as Outlook.TaskItem;
                if (wi == null)
                {
                    return;
                }

                if (!wi.MessageClass.Equals(MessageClassString.TaskMessageClass,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }


                Log.Info(@"Uploading item:" + wi.Subject);
                Log.Info(@"Uploading item:" + wi.LastModificationTime);

                var id = wi.GetString(ProductSetting.UserDefinedField_Id);
                if (!_taskLastModifiedTime.ContainsKey(id)
                    || _taskLastModifiedTime[id].AddMilliseconds(1000) < wi.LastModificationTime)
                {
                    Log.Info(@"Checkpoint 0 " + wi.Subject);

                    var wrapperString = wi.GetString(ProductSetting.UserDefinedField_TaskWrapper);
                    var wrapperOrigin =
                        !string.IsNullOrEmpty(wrapperString)
                        ? Newtonsoft.Json.JsonConvert.DeserializeObject<TaskWrapper>(wrapperString)
                        : null;

                    if (wrapperOrigin != null)
                    {
                        var wrapperUpload = wi.GetConsentTaskWrapper4Upload(wrapperOrigin);
                        if (wrapperUpload != null)
                        {
                            var result = TaskApi.UpdateTask(wrapperOrigin, wrapperUpload);
                            if (result != null && result.CurrentItem != null)
                            {
                                Sync.SetTaskItemUsingWrapper(wi, result.CurrentItem);
                                wi.Save();
                            }
                        }
                    }

                    Log.Info(@"Item Uploaded:" + wi.Subject + @" Updated:" + wi.LastModificationTime);

                    UpdateTaskLastModifiedTime(id, wi.LastModificationTime);
                }
                else
                {
                    Log.Info(@"Item unchanged:" + wi.Subject);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            AddIn = this;
            PlannerRibbon.Initialize(this, Application);
            SetMappedOutlookAccount();
            InitializeEvents();
            InitializeAddIn();
        }

        internal void InitializeEvents()
        {
            try
            {
                if (_taskItems != null) _taskItems.ItemChange -= Item_Change;
                if (_appointmentItems != null) _appointmentItems.ItemChange -= AppointmentItem_Change;
                if (ActiveExplorer != null) ActiveExplorer.FolderSwitch -= ExplorersOnTaskFolder;
                ActiveExplorer = Application.ActiveExplorer();
                if (ActiveExplorer != null) ActiveExplorer.FolderSwitch += ExplorersOnTaskFolder;
                if (MappedOutlookAccount == null) return;
                var store = MappedOutlookAccount.DeliveryStore;
                _taskItems = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderTasks).Items;
                _taskItems.ItemChange += Item_Change;
                _appointmentItems = store.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar).Items;
                _appointmentItems.ItemChange += AppointmentItem_Change;
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
        }

        #region VSTO generated code

        /// <summary>
        /// Create the object to provide extensibility for the global Ribbon.
        /// </summary>
        /// <returns>The RibbonExtensibilityObject for the Ribbon manager.</returns>
        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return new PlannerRibbon();
        }

        private void InternalStartup()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            base.Initialize();
            Application = GetHostItem<Outlook.Application>(typeof(Outlook.Application), "HOST_ITEM_COOKIE");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeCachedData();
            InitializeControls();
            InitializeComponents();
            InitializeData();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            InternalStartup();
            OnStartup();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            BeginInitialization();
            BindToData();
            EndInitialization();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            if (DataHost == null)
            {
                return;
            }

            if (DataHost.IsCacheInitialized)
            {
                DataHost.FillCachedData(this);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void BindToData()
        {
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StartCaching(string MemberName)
        {
            DataHost.StartCaching(this, MemberName);
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private void StopCaching(string MemberName)
        {
            DataHost.StopCaching(this, MemberName);
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool IsCached(string MemberName)
        {
            return DataHost.IsCached(this, MemberName);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            BeginInit();
            CustomTaskPanes.BeginInit();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            CustomTaskPanes.EndInit();
            EndInit();
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null,
                "TASK_PANES_COOKIE", "TASK_PANES_COOKIE", this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        private bool NeedsFill(string MemberName)
        {
            return DataHost.NeedsFill(this, MemberName);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            CustomTaskPanes.Dispose();
            base.OnShutdown();
        }
        #endregion
        private static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static Dictionary<string, List<object>> PlannerCategories =
            new Dictionary<string, List<object>>
            {
                {PlannerUtility.PlannerCategoryRed, new List<object> {Outlook.OlCategoryColor.olCategoryColorMaroon, Brushes.Pink} },
                {PlannerUtility.PlannerCategoryPurple, new List<object>{Outlook.OlCategoryColor.olCategoryColorDarkOrange, Brushes.DarkRed}},
                {PlannerUtility.PlannerCategoryOrange, new List<object>{Outlook.OlCategoryColor.olCategoryColorOrange, Brushes.Orange}},
                {PlannerUtility.PlannerCategoryYellow, new List<object>{Outlook.OlCategoryColor.olCategoryColorOlive, Brushes.GreenYellow}},
                {PlannerUtility.PlannerCategoryTeal, new List<object>{Outlook.OlCategoryColor.olCategoryColorDarkTeal, Brushes.Teal}},
                {PlannerUtility.PlannerCategoryBlue, new List<object>{Outlook.OlCategoryColor.olCategoryColorBlue, Brushes.SkyBlue}},
                {PlannerUtility.PlannerCategorySteel, new List<object>{Outlook.OlCategoryColor.olCategoryColorSteel, Brushes.SteelBlue}}
            };

        public static ThisAddIn AddIn = null;
    }
}
