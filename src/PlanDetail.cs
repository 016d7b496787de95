/*
 * Bundles one plan with its bucket wrappers, its users and the ProjectDetails kept under
 * Categories. Each member sits behind a plain get/set with no validation or change notification.
 */
using PlannerAddIn.Consent;
using System.Collections.Generic;

namespace PlannerAddIn
{
   public class PlanDetail
    {
        private Plan _plan;
        /// <summary>
        /// PlanW reads and writes _plan directly, and null is accepted.
        /// </summary>
        public Plan PlanW
        {
            get
            { return this._plan; }
            set
            {
                    this._plan = value;
                
            }
        }

        private List<BucketWrapper> _buckets;

        public List<BucketWrapper> Buckets
        {
            get { return _buckets; }
            set { _buckets = value; }
        }

        private List<UserDetails> _users;

        public List<UserDetails> Users
        {
            get { return _users; }
            set { _users = value; }
        }

        private ProjectDetails _categories;

        /// <summary>
        /// Categories holds a single ProjectDetails object, unlike Buckets and Users, which are
        /// lists.
        /// </summary>
        public ProjectDetails Categories
        {
            get { return _categories; }
            set { _categories = value; }
        }


    }
}
