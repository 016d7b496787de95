namespace PlannerAddIn
{
    /// <summary>
    /// Plain property bag. Every value, including DateReceived, is held as a string.
    /// </summary>
    public class EmailRedirectInfo
    {
        public string Data { get; set; }
        public string ActionBy { get; set; }
        public string Id { get; set; }
        public string TaskId { get; set; }
        public string GroupId { get; set; }
        public string FlatFilePath { get; set; }
        public string Subject { get; set; }
        public string DateReceived { get; set; }
    }
}
