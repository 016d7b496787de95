using Microsoft.Office.Interop.Outlook;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlannerAddIn.Tests
{
    internal static class Outlook
    {
        internal static TaskItem NewTask()
        {
            return (TaskItem)NewItem(OlDefaultFolders.olFolderTasks, OlItemType.olTaskItem);
        }

        internal static AppointmentItem NewAppointment()
        {
            return (AppointmentItem)NewItem(OlDefaultFolders.olFolderCalendar, OlItemType.olAppointmentItem);
        }

        private static object NewItem(OlDefaultFolders folder, OlItemType type)
        {
            var app = new Application("anna@example.com");
            return app.Session.Accounts[1].DeliveryStore.GetDefaultFolder(folder).Items.Add(type);
        }
    }
}
