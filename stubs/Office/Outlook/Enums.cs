// Stands in for the enumerations of the Outlook object model (Microsoft.Office.Interop.Outlook), with their real values.
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1,
        olTaskItem = 3
    }

    public enum OlDefaultFolders
    {
        olFolderSentMail = 5,
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderTasks = 13,
        olFolderDrafts = 16
    }

    public enum OlTaskStatus
    {
        olTaskNotStarted = 0,
        olTaskInProgress = 1,
        olTaskComplete = 2
    }

    public enum OlBusyStatus
    {
        olFree = 0
    }

    public enum OlImportance
    {
        olImportanceNormal = 1,
        olImportanceHigh = 2
    }

    public enum OlUserPropertyType
    {
        olText = 1
    }

    public enum OlSaveAsType
    {
        olMSG = 3
    }

    public enum OlBodyFormat
    {
        olFormatHTML = 2
    }

    public enum OlDownloadState
    {
        olHeaderOnly = 0,
        olFullItem = 1
    }

    public enum OlRemoteStatus
    {
        olMarkedForDownload = 2
    }

    public enum OlAttachmentType
    {
        olByValue = 1
    }

    /// <summary>
    /// Value 0, which is Outlook's olCategoryColorNone, has no member here, yet a category added
    /// without a color gets it.
    /// </summary>
    public enum OlCategoryColor
    {
        olCategoryColorOrange = 2,
        olCategoryColorOlive = 7,
        olCategoryColorBlue = 8,
        olCategoryColorMaroon = 10,
        olCategoryColorSteel = 11,
        olCategoryColorDarkOrange = 17,
        olCategoryColorDarkTeal = 21
    }
}
