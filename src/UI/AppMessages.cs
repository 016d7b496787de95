namespace PlannerAddIn.UI
{
    public static class AppMessages
    {
        public const string EmailsLabel = "Emails";
        public const string TasksLabel = "Tasks";
        public const string CreateTasksFromEmailsTitle = "Create Planner tasks from emails";
        public const string CreateTasksFromTasksTitle = "Create Planner tasks from Outlook tasks";
        public const string CreateTasks = "Creating tasks...";
        public const string UploadingCompleted = "Uploading completed.";
        public const string UploadedTask = "Uploaded task: {0}";
        public const string UpdatedTaskDetail = "Updated task details: {0}";
        public const string FailedToUploadTask = "Failed to upload task: {0}";
        public const string FailedToUploadTaskException = "Failed to upload task {0}: {1}";
    }

    public static class PlannerAddInResources
    {
        public const string CreateTasksButtonContent = "Create tasks";
    }

    public static class TaskCategories
    {
        public const string NPCategory1 = "category1";
        public const string NPCategory2 = "category2";
        public const string NPCategory3 = "category3";
        public const string NPCategory4 = "category4";
        public const string NPCategory5 = "category5";
        public const string NPCategory6 = "category6";
        public const string NPCategory1ID = "0";
        public const string NPCategory2ID = "1";
        public const string NPCategory3ID = "2";
        public const string NPCategory4ID = "3";
        public const string NPCategory5ID = "4";
        public const string NPCategory6ID = "5";
    }
}
