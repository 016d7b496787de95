/*
 * Holds plain data for a group and the URLs of its workloads: fixed properties for the site, its
 * fallback and conversations, plus a list of any other workloads given by name and URL.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PlannerAddIn.Consent
{
    /// <summary>
    /// Model representing Unified Groups created for other Collaborative Workloads
    /// </summary>
    public class UnifiedGroup
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string MailAddress { get; set; }
        public string SharepointSiteWorkLoadUrl { get; set; }
        public string SharepointWorkloadFallbackUrl { get; set; }
        public string ExchangeConversationsWorkLoadUrl { get; set; }
        public List<WorkLoad> OtherWorkLoads { get; set; }
        public UnifiedGroup()
        {
            // Starting with an empty list lets callers add workloads without a null check; the
            // public setter can still replace it with null.
            OtherWorkLoads = new List<WorkLoad>();
        }
    }
    public class WorkLoad
    {
        public string WorkLoadName { get; set; }
        public string WorkLoadUrl { get; set; }
    }
}
