using Microsoft.Office.Interop.Outlook;

namespace PlannerAddIn.Tests
{
    internal static class Outlook
    {
        internal static TaskItem NewTask()
        {
            var app = new Application("anna@example.com");
            var folder = app.Session.Accounts[1].DeliveryStore.GetDefaultFolder(OlDefaultFolders.olFolderTasks);
            return (TaskItem)folder.Items.Add(OlItemType.olTaskItem);
        }
    }
}
