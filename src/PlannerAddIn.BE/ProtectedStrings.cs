using System.Collections.Generic;
using System.Configuration;

namespace PlannerAddIn.BE
{
    internal static class ProtectedStrings
    {
        const int LicenseUrlId = 22026;

        static readonly Dictionary<int, string> Strings = new Dictionary<int, string>
        {
            { 21370, @"HKEY_CURRENT_USER\Software\PlannerAddIn" },
            { 21478, "SyncToAppointment" },
            { 21516, "False" },
            { 21530, "True" },
            { 21542, "SyncToTaskReminder" },
            { 21582, "RemindWithStartOrDueDate" },
            { 3480, "end" },
            { 21634, @"%LOCALAPPDATA%\PlannerAddIn\" },
            { 21746, "RemindNDaysBeforeDueDate" },
            { 21798, "ReminderTime" },
            { 6380, "9:00 am" },
            { 21826, "AccountName" },
            { 21852, "License" },
            { 21870, "License : " },
            { 21894, ", EmailId : " },
            { 21922, "Email" },
            { 21936, "StartDate" },
            { 21958, "EndDate" },
            { 16350, "application/json" },
            { 16386, "User-Agent" },
            { 16410, "NWebsec/2.2" },
            { 21976, "X-Application" },
            { 22006, "PlannerAddIn" },
            { 28684, "Your license will expire in {0} days." },
            { 5540, "Your license is missing or has expired. Please contact support." },
            { 28762, "UserDefinedField_Id" },
            { 28804, "PlannerTaskId" },
            { 28834, "UserDefinedField_Plan" },
            { 15378, "PlannerPlan" },
            { 28880, "UserDefinedField_Bucket" },
            { 1204, "PlannerBucket" },
            { 28930, "UserDefinedField_Checksum" },
            { 28984, "PlannerChecksum" },
            { 29004, "UserDefinedField_TaskWrapper" },
            { 29064, "PlannerTaskWrapper" },
            { 29090, "AttachEmailAsAttachmentInTask" },
            { 29152, "ShowCompletedTasks" },
        };

        internal static string Get(int id)
        {
            if (id == LicenseUrlId)
            {
                return ConfigurationManager.AppSettings["LicenseUrl"];
            }
            string value;
            return Strings.TryGetValue(id, out value) ? value : null;
        }
    }
}
