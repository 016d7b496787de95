using System;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace PlannerAddIn.Consent
{   
    public class CurrentUserDetails
    {
        /// <summary>
        /// Users email ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Last time UI of plans loaded
        /// </summary>
        public DateTime? LastReadTime { get; set; }
        /// <summary>
        /// Required for OCC and Versioning
        /// </summary>
        public int Version { get; set; }

        public UserPlanDetails Data { get; set; }

        /// <summary>
        /// Declared as object, so after deserialization this need not be the List&lt;string&gt; set
        /// in the constructor; check the runtime type before casting.
        /// </summary>
        public object SecondaryEmails { get; set; }

        public CurrentUserDetails()
        {
   
        // Created up front so preferences can be read or set without a null check and start with
        // the default grouping.
        Data = new UserPlanDetails();
        SecondaryEmails = new List<string>();

        }
    }

    /// <summary>
    /// User details for tracking add-in
    /// </summary>
    public class UserPlanDetails
    {
        /// <summary>
        /// Grouping preference in Plan
        /// </summary>
        public string GroupByPivotBoard{ get; set; }
        /// <summary>
        /// Whether user has plans
        /// </summary>
        public string HadPlan { get; set; }
        /// <summary>
        /// Whether the landing page flow has been seen before by the user
        /// 
        /// </summary>
        public string HasVisitedBefore { get; set; } 
       /// <summary>
     /// Email of the user
     /// </summary>
        public string PrimaryEmail { get; set; }

        public UserPlanDetails()
        {
            GroupByPivotBoard = "Categories";
        }
    }
}
