// Stands in for Outlook's task, appointment and mail items (Microsoft.Office.Interop.Outlook): TaskItem, AppointmentItem,
// MailItem/_MailItem and AddressEntry, kept in memory. An item belongs to the folder it was added to; Save() stores it there
// (raising the folder's ItemChange event when it was already stored) and Delete() removes it.
using System;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
    public abstract class OutlookItem
    {
        private Inspector _inspector;

        internal OutlookItem(MAPIFolder folder, string messageClass)
        {
            Folder = folder;
            MessageClass = messageClass;
        }

        internal MAPIFolder Folder { get; set; }

        public string EntryID { get; private set; } = string.Empty;

        public string MessageClass { get; set; }

        public string Subject { get; set; } = string.Empty;

        public string Body { get; set; } = string.Empty;

        public string Categories { get; set; }

        public DateTime LastModificationTime { get; private set; } = DateTime.Now;

        public UserProperties UserProperties { get; } = new UserProperties();

        public Attachments Attachments { get; } = new Attachments();

        public Inspector GetInspector => _inspector ?? (_inspector = new Inspector(this));

        public void Save()
        {
            if (EntryID.Length == 0)
            {
                EntryID = Guid.NewGuid().ToString("N").ToUpperInvariant();
            }
            LastModificationTime = DateTime.Now;
            Folder.Items.Save(this);
        }

        public void Delete()
        {
            // The item is only dropped from its folder, whereas Outlook moves a deleted item to
            // Deleted Items.
            Folder.Items.Remove(this);
        }

        public void Display(object Modal = null)
        {
            // Modal is ignored here, while Outlook shows the window modally when Modal is true.
            Folder.Application.Display(GetInspector);
        }
    }

    public class TaskItem : OutlookItem
    {
        private static readonly DateTime None = new DateTime(4501, 1, 1);
        private int _percentComplete;
        private OlTaskStatus _status;

        internal TaskItem(MAPIFolder folder) : base(folder, "IPM.Task")
        {
        }

        public DateTime StartDate { get; set; } = None;

        public DateTime DueDate { get; set; } = None;

        public DateTime DateCompleted { get; set; } = None;

        public DateTime ReminderTime { get; set; } = None;

        public bool ReminderSet { get; set; }

        public int PercentComplete
        {
            get => _percentComplete;
            set
            {
                _percentComplete = value;
                _status = value == 0 ? OlTaskStatus.olTaskNotStarted
                    : value == 100 ? OlTaskStatus.olTaskComplete
                    : OlTaskStatus.olTaskInProgress;
            }
        }

        public OlTaskStatus Status => _status;
    }

    public class AppointmentItem : OutlookItem
    {
        internal AppointmentItem(MAPIFolder folder) : base(folder, "IPM.Appointment")
        {
            var now = DateTime.Now;
            Start = now.Date.AddMinutes((now.Hour * 60 + now.Minute) / 30 * 30 + 30);
            End = Start.AddMinutes(30);
        }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public bool AllDayEvent { get; set; }

        public bool ReminderSet { get; set; } = true;

        public int ReminderMinutesBeforeStart { get; set; } = 15;

        public OlBusyStatus BusyStatus { get; set; }
    }

    public interface _MailItem
    {
        void SaveAs(string Path, object Type = null);
    }

    public class MailItem : OutlookItem, _MailItem
    {
        internal MailItem(MAPIFolder folder) : base(folder, "IPM.Note")
        {
        }

        public string To { get; set; } = string.Empty;

        public string HTMLBody { get; set; } = string.Empty;

        public OlBodyFormat BodyFormat { get; set; }

        public OlImportance Importance { get; set; } = OlImportance.olImportanceNormal;

        public Account SendUsingAccount { get; set; }

        public string SenderEmailAddress { get; set; } = string.Empty;

        public string SenderEmailType => "SMTP";

        public AddressEntry Sender => new AddressEntry(SenderEmailAddress);

        public DateTime ReceivedTime { get; } = DateTime.Now;

        public OlDownloadState DownloadState { get; } = OlDownloadState.olFullItem;

        public OlRemoteStatus MarkForDownload { get; set; }

        public ItemProperties ItemProperties => new ItemProperties(this);

        public PropertyAccessor PropertyAccessor { get; } = new PropertyAccessor();

        public void SaveAs(string Path, object Type = null)
        {
            // Type is ignored and a plain-text header and body are always written, where Outlook
            // saves in the format that Type names.
            var text = new StringBuilder()
                .AppendLine("From: " + SenderEmailAddress)
                .AppendLine("To: " + To)
                .AppendLine("Subject: " + Subject)
                .AppendLine("Date: " + ReceivedTime.ToUniversalTime().ToString("R"))
                .AppendLine()
                .Append(Body);
            File.WriteAllText(Path, text.ToString());
        }

        public void Send()
        {
            // Nothing is transmitted: the item is moved into the sending account's Sent Items
            // folder, and an Internet message id is built from its new EntryID.
            var account = SendUsingAccount ?? Folder.Application.Session.Accounts[1];
            SenderEmailAddress = account.SmtpAddress;
            Delete();
            Folder = account.DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderSentMail);
            Save();
            PropertyAccessor.Values[PropertyAccessor.InternetMessageId] = "<" + EntryID + "@" + account.SmtpAddress.Split('@')[1] + ">";
        }
    }

    public class AddressEntry
    {
        internal AddressEntry(string address)
        {
            Address = address;
        }

        public string Address { get; }

        // Only SMTP entries are kept here, and Outlook gives no Exchange user for those.
        public ExchangeUser GetExchangeUser()
        {
            return null;
        }
    }

    public class ExchangeUser
    {
        public string PrimarySmtpAddress { get; set; }
    }

    public class PropertyAccessor
    {
        internal const string InternetMessageId = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

        internal readonly System.Collections.Generic.Dictionary<string, object> Values = new System.Collections.Generic.Dictionary<string, object>();

        public object GetProperty(string SchemaName)
        {
            // A property that was never set gives null here, whereas Outlook raises an error for
            // it.
            return Values.TryGetValue(SchemaName, out var value) ? value : null;
        }
    }
}
