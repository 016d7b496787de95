/*
 * Outlook ribbon callbacks for the add-in: the ribbon loads its layout from an embedded XML
 * resource, then asks these methods for images, labels, enabled and checked states, and calls them
 * when buttons or dropdowns are used. Handlers read the current Outlook selection or inspector,
 * pick out mail or task items, and open dialogs that create, link or manage Planner tasks for
 * them. Reminder and sync options pass between ribbon item ids and ProductSetting values in both
 * directions. State lives in static fields that Initialize and Ribbon_Load fill, and that SignOut,
 * Signin and Sync change before they invalidate the ribbon so it asks its callbacks again.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using MahApps.Metro.Controls;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Office.Interop.Word;
using PlannerAddIn.BE;
using PlannerAddIn.Consent;
using PlannerAddIn.Properties;
using PlannerAddIn.UI;
using mshtml;
using Exception = System.Exception;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Resources = PlannerAddIn.Properties.Resources;
using Window = System.Windows.Window;
using DialogResult = System.Windows.Forms.DialogResult;
using System.Collections.Generic;
using MailItem = Microsoft.Office.Interop.Outlook.MailItem;
using TaskItem = Microsoft.Office.Interop.Outlook.TaskItem;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Task = System.Threading.Tasks.Task;

namespace PlannerAddIn
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class PlannerRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Logger for the whole class; exceptions caught in handlers are written here before any
        /// message box is shown.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);
        /// <summary>
        /// Ribbon handle stored by Ribbon_Load. It stays null until the ribbon has loaded, and is
        /// shared by every instance because it is static.
        /// </summary>
        private static IRibbonUI _ribbon;
        /// <summary>
        /// Outlook application and add-in set by Initialize; the handlers that read the selection
        /// or the mapped account need Initialize to have run first.
        /// </summary>
        private static Application _application;
        private static ThisAddIn _addIn;


        /// <summary>
        /// True from the moment Sync is clicked until the background sync finishes; GetImage and
        /// GetSyncStatus read it to show the busy image and label.
        /// </summary>
        private static bool IsSyncInProgress = false;

        /// <summary>
        /// Holds the text fetched by GetLicenseMessageVisibility so GetLicenseMessage can return it
        /// without a second lookup; null until that method has run.
        /// </summary>
        public static string _licenseMessage;

        /// <summary>
        /// Stores the add-in and the Outlook application for all later callbacks; it does not touch
        /// the ribbon, which arrives separately through Ribbon_Load.
        /// </summary>
        public static void Initialize(ThisAddIn addIn, Application application)
        {
            _addIn = addIn;
            _application = application;

        }

        public static void RefreshRibbon()
        {
            // The null-conditional call makes this a no-op when it runs before Ribbon_Load has
            // stored the ribbon.
            _ribbon?.Invalidate();
        }

        public string GetCustomUI(string ribbonID)
        {
            // The ribbonID argument is ignored, so every ribbon Outlook asks for gets the same
            // markup; the result is null if no resource matches the name.
            return GetResourceText("PlannerAddIn.PlannerRibbon.xml");

        }

        public Bitmap GetImage(IRibbonControl control)
        {
            // Chooses a bitmap by control id. Ids not listed fall through to the default planner
            // image.
            switch (control.Id)
            {
                case "Support":
                    return Resources.Support;
                case "Feedback":
                    return Resources.Feedback;
                case "Sync":
                case "CreateTask":
                case "LinkEmailToTask":
                case "ConvertEmailToPlannerTask":
                    // These four buttons share one image, which turns into the busy image while
                    // IsSyncInProgress is true; the ribbon only sees the change for a control it
                    // is told to invalidate.
                    if (IsSyncInProgress)
                    {
                       return Resources.SyncInProgress;
                    }

                    return Resources.Sync;
                case "ConvertTaskToPlannerTask":
                    return Resources.Task;
                case "signin":
                    return Resources.Signin;
                case "signout":
                    return Resources.Signout;
                case "ManagePlans":
                    return Resources.EmailToTask;
                case "AttachEmailToTask":
                    return Resources.AttachEmailToTask;
                case "Settings":
                    return Resources.settings;
                case "SetReminderTimeDD":
                case "SetRemindNDaysBeforeDD":
                case "SetReminderTypeDD":
                    return Resources.OutlookTask;
                case "CreateTaskWithThisText":
                    return Resources.TextToTask;
                default:
                    return Resources.planner32;
            }
        }

        public void CreateTask(IRibbonControl control)
        {
            // A null first argument opens the add-task control empty, bound to the Outlook account
            // mapped at sign-in.
            var task = new UcAddTask(null, _addIn.MappedOutlookAccount);
            // The window is shown modally below, so the ribbon callback does not return until the
            // user closes it.
            MetroWindow frm = Common.GetWindow("Add task", 450, 600, true, System.Windows.Media.Brushes.White, false, false, _addIn.Application);


            frm.Content = task;
            // The window takes the control's resource dictionary so styles defined on the control
            // also apply at window level.
            frm.Resources = task.Resources;
            frm.ShowDialog();
        }

        public void ConvertEmailToPlannerTask(IRibbonControl control)
        {
            // An empty selection ends the handler with no message, unlike
            // ConvertTaskToPlannerTask, which tells the user.
            if (_application.ActiveExplorer().Selection.Count < 1) return;
            var mailItems = new List<MailItem>();
            foreach (var item in _application.ActiveExplorer().Selection)
            {
                if (item is MailItem mailItem)
                {
                    // Only mail items whose message class differs from the configured resource
                    // value are collected; non-mail items such as meetings or tasks are skipped
                    // quietly.
                    if (!mailItem.MessageClass.Equals(Resources.mail_messageclass, StringComparison.OrdinalIgnoreCase))
                    {
                        mailItems.Add(mailItem);
                    }
                }
            }

            // If the filter left nothing, no dialog opens; otherwise every remaining email goes
            // into one batch dialog.
            if (mailItems.Count == 0) return;
            var tasks = new CreateTasks(mailItems, _addIn.MappedOutlookAccount, _addIn.Application);
            tasks.ShowDialog();
        }


        public void AttachEmailToTask(IRibbonControl control)
        {
            if (_application.ActiveExplorer().Selection.Count < 1) return;
            var mailItems = new List<MailItem>();
            // Unlike ConvertEmailToPlannerTask, this gathers every mail item in the selection with
            // no message-class filter.
            foreach (var item in _application.ActiveExplorer().Selection)
            {
                if (item is MailItem mailItem)
                {

                    mailItems.Add(mailItem);
                }
            }

            if (mailItems.Count == 0) return;
            var frm = new ManagePlannerHub(mailItems);
            // Show is non-modal, so the hub stays open while the user goes on working in Outlook.
            frm.Show();
        }

        public void LinkEmailToTask(IRibbonControl control)
        {
            // Linking needs exactly one selected item; with zero or several nothing happens and no
            // message is shown.
            if (_application.ActiveExplorer().Selection.Count == 1)
            {
                // Outlook selection collections are 1-based, so index 1 is the only selected item.
                var item = _application.ActiveExplorer().Selection[1];

                if (item is MailItem)
                {
                    var frm = new ManagePlannerHub(item as MailItem);
                    frm.Show();
                }
                else
                {
                    MessageBox.Show(Properties.Resources.PlannerRibbon_ConvertToTask_Please_select_an_email_and_try, Properties.Resources.MessageHeader_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }

        }

        public void UnLinkEmailFromTask(IRibbonControl control)
        {
            if (_application.ActiveExplorer().Selection.Count == 1)
            {
                var item = _application.ActiveExplorer().Selection[1];

                if (item is MailItem)
                {
                    var mailItem = item as MailItem;

                    var result = MessageBox.Show(@"Do you really want to un-link email from task?", @"Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        // Resetting the message class to the standard note class and blanking the
                        // stored task id field together undo the link on the item.
                        mailItem.MessageClass = "IPM.Note";

                        mailItem.SetString(ProductSetting.UserDefinedField_Id, "");

                        // Without Save the class and field changes would stay in memory only and
                        // would not be kept in the store.
                        mailItem.Save();
                    }

                }
                else
                {
                    MessageBox.Show(Properties.Resources.PlannerRibbon_ConvertToTask_Please_select_an_email_and_try, Properties.Resources.MessageHeader_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

            }

        }

        public void ConvertTaskToPlannerTask(IRibbonControl control)
        {
            if (_application.ActiveExplorer().Selection.Count < 1)
            {
                MessageBox.Show(@"Please select a task and try again.", Properties.Resources.MessageHeader_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var outlookTasks = new List<TaskItem>();
            // Collects task items whose message class differs from
            // MessageClassString.TaskMessageClass; other item types in the selection are ignored.
            foreach (var item in _application.ActiveExplorer().Selection)
            {
                if (item is TaskItem taskItem)
                {
                    if (!taskItem.MessageClass.Equals(MessageClassString.TaskMessageClass, StringComparison.OrdinalIgnoreCase))
                    {
                        outlookTasks.Add(taskItem);
                    }
                }
            }

            // No dialog is opened when nothing qualifies, and unlike the empty-selection case the
            // user gets no message.
            if (outlookTasks.Count == 0) return;
            var tasks = new CreateTasks(outlookTasks, _addIn.Application);
            tasks.ShowDialog();
        }

        public void CreateTaskWithThisText(IRibbonControl control)
        {
            try
            {

                Inspector inspector = null;
                object item = null;
                // The button can be clicked from an explorer, where it needs exactly one selected
                // item, or from an open item window, whose CurrentItem is read through dynamic
                // because the context type is not known here.
                if (control.Context is Explorer)
                {
                    var explorer = control.Context as Explorer;
                    if (explorer.Selection.Count != 1)
                    {
                        return;
                    }

                    item = explorer.Selection[1];
                }
                else
                {
                    dynamic context = control.Context;
                    if (context?.CurrentItem != null)
                    {
                        item = context?.CurrentItem;
                    }
                }

                // Only mail, task and appointment items give an inspector; for any other item the
                // inspector stays null and the handler does nothing.
                if (item is MailItem)
                {
                    inspector = (item as MailItem).GetInspector;
                }
                else if (item is TaskItem)
                {
                    inspector = (item as TaskItem).GetInspector;
                }
                else if (item is AppointmentItem)
                {
                    inspector = (item as AppointmentItem).GetInspector;
                }

                if (inspector != null)
                {
                    // The item's editor is a Word document, and its current selection holds the
                    // text the user highlighted.
                    Document wordDoc =  (Document)inspector.WordEditor;
                    IHTMLDocument2 doc = new HTMLDocument();
                    // Writing the trimmed selection into an empty HTML document and reading
                    // body.outerText turns any markup in it into plain text; if body is null the
                    // result is null.
                    doc.write(wordDoc.Application.Selection.Text.Trim());

                    string htmlString = doc.body?.outerText;

                    // Text must be at least two characters long; a null, empty or one-character
                    // result shows the Selection is empty message.
                    if (!string.IsNullOrEmpty(htmlString)&&htmlString.Length>1)
                    {
                        string description = string.Empty;
                        // Text over 256 characters is split: the first 256 become the task title,
                        // and the rest goes into the description only if the user answers Yes. For
                        // example, 300 characters give a 256-character title and, on Yes, a
                        // 44-character description that starts at index 256; on No the description
                        // stays empty and those 44 are dropped.
                        if (htmlString.Length > 256)
                        {
                            var result = System.Windows.Forms.MessageBox.Show(@"This email has more than 256 characters. Planner task description will have 1st 256 characters only. Do you want to copy rest of the email in Task description?", "Information",
                                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question);
                            if (result == DialogResult.Yes)
                            {
                                description = htmlString.Substring(256);
                            }
                            htmlString = htmlString.Substring(0, 256);
                        }

                        // The source item is passed along with the text, and the add-task window
                        // opens modally as in CreateTask.
                        var task = new UcAddTask(htmlString, description, _addIn.MappedOutlookAccount, item);
                        var frm = Common.GetWindow("Add task", 450, 600, true, System.Windows.Media.Brushes.White, false, false, _addIn.Application);
                        frm.Content = task;
                        frm.Resources = task.Resources;
                        frm.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show("Selection is empty", Properties.Resources.MessageHeader_Information, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show("Please select some text from email body before clicking this button", Properties.Resources.MessageHeader_Information, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

        }

        public void Sync(IRibbonControl control)
        {
            // The flag is set before SyncNow starts so the invalidations below pick up the busy
            // image and label.
            IsSyncInProgress = true;
            // SyncNow is async void and returns at its first await, so the three invalidations
            // that follow run while the sync is still going on.
            SyncNow();
            _ribbon.InvalidateControl("Sync");
            _ribbon.InvalidateControl("signout");
            _ribbon.InvalidateControl("signin");
        }

        private async void SyncNow()
        {
            // The sync runs on a thread-pool thread, and the code after the await resumes on the
            // captured context. It resets the flag and invalidates the same controls so the normal
            // image, label and sign-in state come back.
            await Task.Run(() => Consent.Sync.SyncPlanner(_addIn));
            IsSyncInProgress = false;
            _ribbon.InvalidateControl("Sync");
            _ribbon.InvalidateControl("signout");
            _ribbon.InvalidateControl("signin");
        }

        public string GetSyncStatus(IRibbonControl control)
        {
            // The ampersand sets the keyboard access key in the idle label; the busy label has
            // none.
            var text = "&Synchronize";
            if (IsSyncInProgress)
            {
                text = "Synchronizing... Please wait!";
            }
            return text;
        }


        public void SignOut(IRibbonControl control)
        {
            // The mapped account is cleared before the API sign-out, and the whole ribbon is
            // invalidated so GetStatus re-enables sign-in and disables the other controls.
            _addIn.MappedOutlookAccount = null;
            TaskApi.SignOut();
            _ribbon?.Invalidate();

        }

        public void Signin(IRibbonControl control)
        {
            // Any earlier mapping is cleared first, so a failed or unlicensed sign-in leaves no
            // account mapped.
            _addIn.MappedOutlookAccount = null;
            Account userAccount;
            // With a single Outlook account it is used directly. With several, a picker is shown,
            // and cancelling it falls back to the first account.
            if (_addIn.Application.Session.Accounts.Count == 1)
            {
                userAccount = _addIn.Application.Session.Accounts[1];
            }
            else
            {
                SelectOutlookAccount accountSelector = new SelectOutlookAccount();
                accountSelector.Initialize(_application);
                userAccount = accountSelector.ShowDialog() == true ? accountSelector.SelectedAccount : _addIn.Application.Session.Accounts[1];
            }

            TaskApi.SignIn();

            // Sign-in failure ends the process here with a message, before any license check or
            // account mapping.
            if (!TaskApi.IsSignedIn())
            {
                MessageBox.Show("Failed to log-in!", "Sign in", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }


            // The license check uses the email from the web settings filled by sign-in; on failure
            // those settings are cleared and the user is told planner access is missing.
            if (!ProductSetting.IsLicensedUser(TaskApi.WebSetting.Email))
            {
                TaskApi.WebSetting = null;
                MessageBox.Show("Your account does not have necessary permissions to access planner or planner is not enabled in your account. Please check with your IT administrator!", "Login failed!", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only after both checks pass is the chosen account saved, mapped and given its event
            // handlers, and only then is the ribbon refreshed so the signed-in controls turn on.
            ProductSetting.AccountName = userAccount.SmtpAddress;
            _addIn.MappedOutlookAccount = userAccount;
            _addIn.InitializeEvents();
            _ribbon.Invalidate();


            // Plans are loaded in the background without being awaited, so Signin returns at once
            // and any error in that load does not reach this handler.
            Task.Run(() => TaskApi.GetAllPlans(true));
        }


        public void ManagePlans(IRibbonControl control)
        {
            var frm = new ManagePlannerHub();
            frm.Show();
        }

        public bool IsSyncToAppointment(IRibbonControl control)
        {
            return ProductSetting.SyncToAppointment;
        }

        public bool IsSyncToReminder(IRibbonControl control)
        {
            return ProductSetting.SyncToTaskReminder;
        }

        public string GetSelectedReminderType(IRibbonControl control)
        {
            // Maps the stored setting to a dropdown item id: end gives Opt2, and any other value,
            // start included, gives Opt1. SetReminderType does the reverse.
            if (ProductSetting.RemindWithStartOrDueDate.Equals("end", StringComparison.OrdinalIgnoreCase))
            {
                return "Opt2";
            }

            return "Opt1";
        }

        /// <summary>
        /// Maps stored day counts to dropdown indices. Values 15, 30, 60 and 90 map to indices 11
        /// through 14; any other count is used as its own index, so 5 days selects index 5.
        /// SetRemindBeforeDays inverts this, so index 12 stores 30.
        /// </summary>
        public int GetSelectedRemindBeforeDays(IRibbonControl control)
        {
            var remind = ProductSetting.RemindNDaysBefore;
            switch (remind.ToString())
            {
                case "15":
                    return 11;
                case "30":
                    return 12;
                case "60":
                    return 13;
                case "90":
                    return 14;
            }
            return ProductSetting.RemindNDaysBefore;
        }

        public string GetReminderTime(IRibbonControl control)
        {
            // Maps the stored time text to a dropdown item id, from id12AM to id11PM; text that
            // matches no case is returned unchanged as the id. SetReminderTime uses the same pairs
            // in reverse.
            switch (ProductSetting.ReminderTime)
            {
                case "12:00 midnight":
                    return "id12AM";
                case "1:00 am":
                    return "id1AM";
                case "2:00 am":
                    return "id2AM";
                case "3:00 am":
                    return "id3AM";
                case "4:00 am":
                    return "id4AM";
                case "5:00 am":
                    return "id5AM";
                case "6:00 am":
                    return "id6AM";
                case "7:00 am":
                    return "id7AM";
                case "8:00 am":
                    return "id8AM";
                case "9:00 am":
                    return "id9AM";
                case "10:00 am":
                    return "id10AM";
                case "11:00 am":
                    return "id11AM";
                case "12:00 noon":
                    return "id12PM";
                case "1:00 pm":
                    return "id1PM";
                case "2:00 pm":
                    return "id2PM";
                case "3:00 pm":
                    return "id3PM";
                case "4:00 pm":
                    return "id4PM";
                case "5:00 pm":
                    return "id5PM";
                case "6:00 pm":
                    return "id6PM";
                case "7:00 pm":
                    return "id7PM";
                case "8:00 pm":
                    return "id8PM";
                case "9:00 pm":
                    return "id9PM";
                case "10:00 pm":
                    return "id10PM";
                case "11:00 pm":
                    return "id11PM";
            }

            return ProductSetting.ReminderTime;
        }

        public void AddAppointment(IRibbonControl control, bool isPressed)
        {
            // Checkbox callback; the pressed state is stored straight into the setting that
            // IsSyncToAppointment reads back.
            ProductSetting.SyncToAppointment = isPressed;
        }

        public void AddReminder(IRibbonControl control, bool isPressed)
        {
            // After the flag changes, the three reminder dropdowns are invalidated so the ribbon
            // asks again for their callbacks' values; GetReminderStatus combines this flag with
            // sign-in state.
            ProductSetting.SyncToTaskReminder = isPressed;
            _ribbon.InvalidateControl("SetReminderTimeDD");
            _ribbon.InvalidateControl("SetRemindNDaysBeforeDD");
            _ribbon.InvalidateControl("SetReminderTypeDD");
        }

        public void SetReminderType(IRibbonControl control, string selectedId, int selectedIndex)
        {
            try
            {
                // Ids other than Opt1 and Opt2 leave the setting unchanged; any exception from
                // storing the setting is logged and shown in an error box.
                switch (selectedId)
                {
                    case "Opt1":
                        ProductSetting.RemindWithStartOrDueDate = "start";
                        break;
                    case "Opt2":
                        ProductSetting.RemindWithStartOrDueDate = "end";
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                MessageBox.Show(ex.Message, @"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SetRemindBeforeDays(IRibbonControl control, string selectedId, int selectedIndex)
        {
            // The index, not the item id, picks the value. Indices 11 to 14 become 15, 30, 60 and
            // 90 days, and any other index is stored as that many days.
            switch (selectedIndex.ToString())
            {
                case "11":
                    ProductSetting.RemindNDaysBefore = 15;
                    break;
                case "12":
                    ProductSetting.RemindNDaysBefore = 30;
                    break;
                case "13":
                    ProductSetting.RemindNDaysBefore = 60;
                    break;
                case "14":
                    ProductSetting.RemindNDaysBefore = 90;
                    break;
                default:
                    ProductSetting.RemindNDaysBefore = selectedIndex;
                    break;
            }
        }

        public void SetReminderTime(IRibbonControl control, string selectedId, int selectedIndex)
        {
            // An id that matches no case leaves ReminderTime unchanged.
            switch (selectedId)
            {
                case "id12AM":
                    ProductSetting.ReminderTime = "12:00 midnight";
                    break;
                case "id1AM":
                    ProductSetting.ReminderTime = "1:00 am";
                    break;
                case "id2AM":
                    ProductSetting.ReminderTime = "2:00 am";
                    break;
                case "id3AM":
                    ProductSetting.ReminderTime = "3:00 am";
                    break;
                case "id4AM":
                    ProductSetting.ReminderTime = "4:00 am";
                    break;
                case "id5AM":
                    ProductSetting.ReminderTime = "5:00 am";
                    break;
                case "id6AM":
                    ProductSetting.ReminderTime = "6:00 am";
                    break;
                case "id7AM":
                    ProductSetting.ReminderTime = "7:00 am";
                    break;
                case "id8AM":
                    ProductSetting.ReminderTime = "8:00 am";
                    break;
                case "id9AM":
                    ProductSetting.ReminderTime = "9:00 am";
                    break;
                case "id10AM":
                    ProductSetting.ReminderTime = "10:00 am";
                    break;
                case "id11AM":
                    ProductSetting.ReminderTime = "11:00 am";
                    break;
                case "id12PM":
                    ProductSetting.ReminderTime = "12:00 noon";
                    break;
                case "id1PM":
                    ProductSetting.ReminderTime = "1:00 pm";
                    break;
                case "id2PM":
                    ProductSetting.ReminderTime = "2:00 pm";
                    break;
                case "id3PM":
                    ProductSetting.ReminderTime = "3:00 pm";
                    break;
                case "id4PM":
                    ProductSetting.ReminderTime = "4:00 pm";
                    break;
                case "id5PM":
                    ProductSetting.ReminderTime = "5:00 pm";
                    break;
                case "id6PM":
                    ProductSetting.ReminderTime = "6:00 pm";
                    break;
                case "id7PM":
                    ProductSetting.ReminderTime = "7:00 pm";
                    break;
                case "id8PM":
                    ProductSetting.ReminderTime = "8:00 pm";
                    break;
                case "id9PM":
                    ProductSetting.ReminderTime = "9:00 pm";
                    break;
                case "id10PM":
                    ProductSetting.ReminderTime = "10:00 pm";
                    break;
                case "id11PM":
                    ProductSetting.ReminderTime = "11:00 pm";
                    break;
            }
        }

        public bool GetReminderStatus(IRibbonControl control)
        {
            // The reminder controls are enabled only when the user is signed in and reminder sync
            // is turned on.
            return GetStatus(control) && ProductSetting.SyncToTaskReminder;
        }

        public void Support(IRibbonControl control)
        {
            // Opens the support page in the default browser through the shell.
            System.Diagnostics.Process.Start("https://helpdesk.example/hc/en-us/requests/new");
        }

        public void Feedback(IRibbonControl control)
        {
            // Builds a new high-importance feedback email with subject and recipient filled in;
            // Display(false) opens it non-modally for the user to finish and send.
            MailItem mailItem = (MailItem)ThisAddIn.AddIn.Application.CreateItem(OlItemType.olMailItem);
            mailItem.Subject = "[Feedback] My Planner Basic";
            mailItem.To = "feedback@helpdesk.example";
            mailItem.Importance = OlImportance.olImportanceHigh;
            mailItem.Display(false);
        }

        public bool GetStatus(IRibbonControl control)
        {
            // Support and Feedback are always enabled, sign-in is enabled only when signed out,
            // and every other control only when signed in.
            switch (control.Id)
            {
                case "Support":
                case "Feedback":
                    return true;
                case "signin":
                    return !TaskApi.IsSignedIn();
                default:
                    return TaskApi.IsSignedIn();
            }
        }

        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            // Outlook passes the ribbon here once it loads; this is what makes the invalidations
            // elsewhere possible.
            _ribbon = ribbonUI;
        }

        public bool GetLicenseMessageVisibility(IRibbonControl control)
        {
            // Fetches the license status and caches it in _licenseMessage; the label is visible
            // only when that text is not empty.
            _licenseMessage = ProductSetting.GetLicenseStatus();
            if (string.IsNullOrEmpty(_licenseMessage))
            {
                return false;
            }

            return true;
        }

        public string GetLicenseMessage(IRibbonControl control)
        {
            // Returns the text cached by the last GetLicenseMessageVisibility call, so it depends
            // on that callback having run first.
            return _licenseMessage;
        }

        private static string GetResourceText(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            // Manifest resource names are compared case-insensitively, and the first match is read
            // in full as text; if nothing matches, the loop ends and null is returned.
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (StreamReader resourceReader = new StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }

            }
            return null;
        }
    }
}
