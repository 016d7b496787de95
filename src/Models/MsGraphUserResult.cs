using Newtonsoft.Json;

namespace PlannerAddIn.Models
{
    /// <summary>
    /// Model representing a user which is a subset of schema - https://docs.microsoft.com/en-us/graph/api/resources/user?view=graph-rest-1.0
    /// </summary>
    public class MsGraphUserResult
    {
        public string DisplayName { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        [JsonProperty("id")]
        public string AzureObjectId { get; set; }
    }
}
