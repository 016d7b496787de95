using Microsoft.Office.Interop.Outlook;

namespace PlannerAddIn
{
    internal static class Omnihelper
    {
        private const string PR_INTERNET_MESSAGE_ID = "http://schemas.microsoft.com/mapi/proptag/0x1035001F";

        internal static string GenerateOutlookContentWebLink(MailItem mailItem)
        {
            return "outlook:" + mailItem.EntryID;
        }

        internal static string GetInternetMessageId(this MailItem mailItem)
        {
            // The as cast yields null instead of throwing when the property value is not a string.
            return mailItem.PropertyAccessor.GetProperty(PR_INTERNET_MESSAGE_ID) as string;
        }
    }
}
