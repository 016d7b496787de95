namespace PlannerAddIn
{
    public static class MessageClassString
    {
        /// <summary>
        /// TaskFormFactory binds to TaskMessageClass, and the add-in's item-change handlers upload
        /// only items of these two classes. Changing a value leaves existing items unmatched.
        /// </summary>
        public const string TaskMessageClass = "IPM.TaskItem.Planner";
        public const string AppointmentMessageClass = "IPM.Appointment.Planner";
    }

    public static class PlannerUtility
    {
        /// <summary>
        /// These values are the Outlook category names that the add-in creates at startup if
        /// missing. Renaming one creates a new category next to the old one. The last key is
        /// "Completed", not a numbered category.
        /// </summary>
        public const string PlannerCategoryRed = "Category1";
        public const string PlannerCategoryPurple = "Category2";
        public const string PlannerCategoryOrange = "Category3";
        public const string PlannerCategoryYellow = "Category4";
        public const string PlannerCategoryTeal = "Category5";
        public const string PlannerCategoryBlue = "Category6";
        public const string PlannerCategorySteel = "Completed";
    }

    public static class UIConstants
    {
        public const string NotSavedTaskTitle = "Unsaved changes";
        public const string NotSavedTaskMessage = "Do you want to save your changes?";
        public const string PleaseWaitButton = "Please wait";
        public const string SavingTaskLoader = "Saving the task...";
        public const string SaveSuccessful = "Saved successfully.";
        public const string Error = "Error";
        public const string DisplayName = "DisplayName";
        public const string NotMigratedToPlanner = "This task is not linked to Planner.";
    }

    public static class Resource
    {
        public const string WAITING_TEXT = "Please wait...";
        public const string WAIT_MOMENT = "Attaching the mail to the selected tasks...";
        public const string PROCESS_COMPLETED = "Process completed.";
        public const string TITLE = "Error";
        public const string CHECK_ASSIGNTASK = "Please select at least one task.";
        public const string Information = "Information";
        public const string SHAREPOINT_UNAUTHORIZED = "SharePoint sign-in failed or access is denied.";
    }

    public static class Constants
    {
        public const string Semicolon = ";";
        /// <summary>
        /// Ends with a colon and space because the error text is appended after it.
        /// </summary>
        public const string AnErrorOccurred = "An error occurred: ";
        public const string AnErrorOccurredWhileGettingPlanner = "An error occurred while getting plans: ";
        public const string AnErrorOccurredWhileGettingBucket = "An error occurred while getting buckets: ";
        public const string AnErrorOccurredWhileGettingTaskDetails = "An error occurred while getting task details: ";
        public const string Error = "Error";
        public const string Confirm = "Confirm";
        public const string ConfirmationPopupHeader = "Confirmation";
        public const string DoYouWantToSaveYourChanges = "Do you want to save your changes?";
        public const string ChildTaskDeleteMessage = "This task has linked sub-tasks. Remove the link anyway?";
        public const string GroupTasksHolder = "This is a group header, not a Planner task.";
        public const string PlanId = "PlanId";
        public const string Id = "id";
        /// <summary>
        /// "DisplayName", the same value as UIConstants.DisplayName, even though the constant is
        /// named Title.
        /// </summary>
        public const string Title = "DisplayName";
        public const string Name = "name";
        public const string SelectAssignee = "Select assignee";
        public const string BoldAssignedBy = "Assigned by";
        public const string BoldCreatedBy = "Created by";
        public const string Unassigned = "Unassigned";
        public const string ChecklistGuid = "5e1c1a3c-5b8e-4f0e-9a59-2b1b0c6f7d11";
        public const string TestPlan = "test-plan";
        public const string TestTaskID = "test-task";
        /// <summary>
        /// These have a space before the number ("Category 1"), unlike the Outlook category keys in
        /// PlannerUtility ("Category1"). They are not interchangeable.
        /// </summary>
        public const string Category1 = "Category 1";
        public const string Category2 = "Category 2";
        public const string Category3 = "Category 3";
        public const string Category4 = "Category 4";
        public const string Category5 = "Category 5";
        public const string Category6 = "Category 6";
        public const string Category7 = "Category 7";
        public const string Category8 = "Category 8";
        public const string Category9 = "Category 9";
        public const string Category10 = "Category 10";
        public const string Category11 = "Category 11";
        public const string Category12 = "Category 12";
        public const string Category13 = "Category 13";
        public const string Category14 = "Category 14";
        public const string Category15 = "Category 15";
        public const string Category16 = "Category 16";
        public const string Category17 = "Category 17";
        public const string Category18 = "Category 18";
        public const string Category19 = "Category 19";
        public const string Category20 = "Category 20";
        public const string Category21 = "Category 21";
        public const string Category22 = "Category 22";
        public const string Category23 = "Category 23";
        public const string Category24 = "Category 24";
        public const string Category25 = "Category 25";
    }
}

namespace PlannerAddIn.Consent
{
    public static class Messages
    {
        public const string PlannerNotLoaded = "Could not connect to Planner. Please sign in and try again.";
        public const string OrganizationWithValidLicense = "Your account does not have a valid license for this add-in.";
        public const string licenseMessageHeader = "License";
        /// <summary>
        /// {0} is a format placeholder for the plan name, so any literal braces added to these
        /// texts must be doubled.
        /// </summary>
        public const string No_SP_For_Group = "The plan \"{0}\" is not connected to a SharePoint site.";
        public const string No_Notebook_For_group = "No OneNote notebook was found for the plan \"{0}\".";
    }
}

namespace PlannerAddIn.BE
{
    public static class HoverMessages
    {
        public const string Save = "Save";
    }
}
