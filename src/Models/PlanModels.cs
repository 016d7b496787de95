/*
 * Data holders for plans, their buckets and roster members, unified groups, and the sign-in state
 * of the web back end. They carry no logic. Instances are filled and read elsewhere, and
 * BucketsWrapper and PlanSharePointDetails bundle several of them into one result.
 */
using System.Collections.Generic;
using System.Net;

namespace PlannerAddIn.Consent
{
    /// <summary>
    /// Model representing a plan of a unified group
    /// </summary>
    public class Plan
    {
        public string PlanId { get; set; }
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Null until assigned, because the property has no initializer.
        /// </summary>
        public List<BucketWrapper> Buckets { get; set; }
        public List<UserDetails> RosterMembers { get; set; }
    }

    public class BucketWrapper
    {
        /// <summary>
        /// The lowercase names are kept exactly as written, so anything that maps by property name
        /// uses id, name and orderHint verbatim.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string orderHint { get; set; }
    }

    public class BucketsWrapper
    {
        public List<BucketWrapper> Buckets { get; set; }
        /// <summary>
        /// Group here resolves to PlannerAddIn.Group, declared at the end of this file in the
        /// enclosing namespace.
        /// </summary>
        public IEnumerable<Group> Groups { get; set; }
        /// <summary>
        /// The lists above can still be null when this flag is false, because nothing here fills
        /// them.
        /// </summary>
        public bool Success { get; set; }
    }

    public class Groups
    {
        public List<Group> groups { get; set; }
    }

    public class ResolveGroupInput
    {
        public List<string> groupIds { get; set; }
    }

    public class PlanSharePointDetails
    {
        public Plan PlanDetail { get; set; }
        public UnifiedGroup SharePointDetail { get; set; }
    }

    public class UserDetails
    {
        public string Id { get; set; }
        public string UserId { get; set; }
        public string ObjectID { get; set; }
        public string ExternalId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayText { get; set; }
        public string Email { get; set; }
    }

    /// <summary>
    /// Sign-in state of the web back end
    /// </summary>
    public class WebSetting
    {
        public string UrlPrefix { get; set; }
        /// <summary>
        /// Cookies for the web back end and for SharePoint are kept in separate collections.
        /// </summary>
        public CookieCollection CookieCollection { get; set; }
        public CookieCollection SharePointCookieCollection { get; set; }
        /// <summary>
        /// Request verification token
        /// </summary>
        public string Name { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Three states: null means no choice has been stored, while true or false is an explicit
        /// setting.
        /// </summary>
        public bool? AddRecipients { get; set; }
    }
}

namespace PlannerAddIn
{
    /// <summary>
    /// Model representing a unified group
    /// </summary>
    public class Group
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
