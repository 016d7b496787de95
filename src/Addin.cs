using System;
using System.IO;
using System.Reflection;
using Microsoft.Office.Interop.Outlook;
using PlannerAddIn.Consent;

namespace PlannerAddIn
{
    internal static class Addin
    {
        internal static class UserSetting
        {
            /// <summary>
            /// Per-user data lives under LocalApplicationData in a folder named after this
            /// assembly, so renaming the assembly moves the folder.
            /// </summary>
            internal static string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Assembly.GetExecutingAssembly().GetName().Name);

            internal static string AttachmentPath => Path.Combine(AppFolder, "Attachments");

            internal static string UserName => TaskApi.WebSetting?.DisplayName;

            /// <summary>
            /// A new instance is built on every read; id is null while TaskApi.WebSetting is null.
            /// </summary>
            internal static SignedInUser User => new SignedInUser { id = TaskApi.WebSetting?.Email };
        }

        internal class SignedInUser
        {
            internal string id { get; set; }
        }

        internal static class Integration
        {
            internal static class Outlook
            {
                internal static bool Is365OrGreater
                {
                    get
                    {
                        string version = ThisAddIn.AddIn?.Application?.Version;
                        // Only the major part is read: "16.0.x" gives 16. A null or unparseable
                        // version gives false.
                        return int.TryParse(version?.Split('.')[0], out int major) && major >= 16;
                    }
                }
            }
        }

        internal static string GetSenderSmtpAddress(MailItem mailItem)
        {
            return GetSenderSmtpAddress(mailItem.SenderEmailAddress, mailItem.SenderEmailType, mailItem.Sender);
        }

        internal static string GetSenderSmtpAddress(string originatorEmail, string senderEmailType, AddressEntry sender)
        {
            // For "EX" senders the sender address is not an SMTP address, so the Exchange user's
            // primary SMTP address is used when it resolves; otherwise the raw address is
            // returned.
            if (senderEmailType == "EX" && sender != null)
            {
                ExchangeUser exchangeUser = sender.GetExchangeUser();
                if (exchangeUser != null)
                {
                    return exchangeUser.PrimarySmtpAddress;
                }
            }
            return originatorEmail;
        }
    }
}
