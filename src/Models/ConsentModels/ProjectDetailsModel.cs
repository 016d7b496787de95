using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlannerAddIn.Consent
{
        /// <summary>
        /// SharedWith and Categories have no initializer, so both are null until assigned or filled
        /// from JSON; check before iterating or adding.
        /// </summary>
        public class ProjectDetails
        {
        /// <summary>
        /// The users from whom consent has been taken
        /// </summary>
        public List<String> SharedWith { get; set; }

        /// <summary>
        /// Unique Id of the project
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Last time UI loaded
        /// </summary>
        public DateTime? LastReadTime { get; set; }
        /// <summary>
        /// Required for OCC and Versioning 
        /// </summary>
        public int Version { get; set; }

        public List<String> Categories { get; set; }

    }
}
