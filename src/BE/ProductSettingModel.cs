/*
 * Defines the data shapes the add-in passes around: two plan records sent to and read from JSON
 * under spaced keys such as "Plan Title", a file result of bytes plus extension, a checklist row
 * with change-checked setters, containers for Collaboration sequences, and read-only task helpers.
 * The types do not call one another. Only IpoMTask reaches outside this file, building its pattern
 * through UtilityPPS3 each time it is read. No state is shared and no call order is required.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace PlannerAddIn.BE
{
    public class SaveResponseOfFile
    {
        public string Extension { get; set; }
        public byte[] FileContent { get; set; }
    }

    /// <summary>
    /// OptIn means only members carrying JsonProperty are written or read, so a new property added
    /// without the attribute is silently left out of the JSON; each PropertyName is the exact key,
    /// spaces included.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class ManagePlannerHub
    {
        [JsonProperty(PropertyName = "HTML Body")]
        public string HtmlBody { get; set; }

        [JsonProperty(PropertyName = "Plan EndDate")]
        public string PlanEndDate { get; set; }

        [JsonProperty(PropertyName = "PlanId")]
        public string PlanId { get; set; }

        [JsonProperty(PropertyName = "Plan StartDate")]
        public string PlanStartDate { get; set; }

        [JsonProperty(PropertyName = "Plan Title")]
        public string PlanTitle { get; set; }
    }

    /// <summary>
    /// Uses the same keys as ManagePlannerHub plus "Bucket Name"; the two classes share no base
    /// type, so a key renamed in one must be changed in the other by hand.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class ManagePlannerProperty
    {
        [JsonProperty(PropertyName = "Bucket Name")]
        public string BucketName { get; set; }

        [JsonProperty(PropertyName = "HTML Body")]
        public string HtmlBody { get; set; }

        [JsonProperty(PropertyName = "Plan EndDate")]
        public string PlanEndDate { get; set; }

        [JsonProperty(PropertyName = "PlanId")]
        public string PlanId { get; set; }

        [JsonProperty(PropertyName = "Plan StartDate")]
        public string PlanStartDate { get; set; }

        [JsonProperty(PropertyName = "Plan Title")]
        public string PlanTitle { get; set; }
    }

    /// <summary>
    /// Each setter compares against its backing field and calls OnPropertyChanged with the
    /// property's name only when the value differs, so assigning the same value twice produces a
    /// single call.
    /// </summary>
    public class CheckPPS3 : INotifyPropertyChanged
    {
        private string _checkItemName;

        private bool _selectFlag;

        public string checkItemName
        {
            get { return _checkItemName; }
            set
            {
                // String inequality here is ordinal, so "a" to "A" counts as a change.
                if (_checkItemName != value)
                {
                    _checkItemName = value;
                    OnPropertyChanged(nameof(checkItemName));
                }
            }
        }

        public bool selectFlag
        {
            get { return _selectFlag; }
            set
            {
                if (_selectFlag != value)
                {
                    _selectFlag = value;
                    OnPropertyChanged(nameof(selectFlag));
                }
            }
        }

#pragma warning disable CS0067 // The event 'CheckPPS3.PropertyChanged' is never used

        public event PropertyChangedEventHandler PropertyChanged;

#pragma warning restore CS0067 // The event 'CheckPPS3.PropertyChanged' is never used

        protected virtual void OnPropertyChanged(string propertyName)
        {
        }
    }

    public class CheckPPS3Item
    {
        public string Item { get; set; }
    }

    public class CustomField
    {
        public string Id { get; }

        public string Value { get; }
    }

    public class DisplayMapping
    {
        public string FieldInActivity { get; }

        public string FieldInTask { get; }
    }

    #region Helper
    public class PlannerCollaborationsHelper
    {
        public IEnumerable<Collaboration> CollaborationsAll { get; set; }
    }
    #endregion

    public class TaskApprovalInfo
    {
        public int count { get; set; }
        public string nextApprovalPerson { get; set; }
    }

    public class TaskLinkServerJson
    {
        public IEnumerable<Collaboration> Collaborations { get; set; }
    }

    public class TaskWrapperHelper
    {
        #region ===== Constants =====

        /// <summary>
        /// Matched without regard to case or the user's culture in GetProjectPath.
        /// </summary>
        private const string STRUCTURE_TYPE = "PMStructureType";

        #endregion ===== Constants =====

        #region ===== Properties =====

        public string PercentComplete { get; }

        public string PlanId { get; }

        public string StartOn
        {
            get
            {
                return null;
            }
        }

        public string StructureType { get; }

        public string TaskDueDate { get; }

        public string Title { get; }
        #endregion ===== Properties =====
        #region ===== Public methods =====
        /// <summary>
        /// For StructureType "pmstructuretype" and Title "Alpha" this returns "Project: Alpha"; any
        /// other structure type returns Title unchanged.
        /// </summary>
        public string GetProjectPath()
        {
            return StructureType.Equals(STRUCTURE_TYPE, StringComparison.InvariantCultureIgnoreCase) ? "Project: " + Title : Title;
        }

        /// <summary>
        /// Exact ordinal match on the text "100"; values such as "100.0" or " 100" count as not
        /// completed.
        /// </summary>
        public bool IsCompleted()
        {
            return PercentComplete.Equals("100");
        }

        /// <summary>
        /// The result depends only on StartOn being non-null.
        /// </summary>
        public bool IsStartDateValid()
        {
            return null != StartOn;
        }
        #endregion ===== Public methods =====
    }

    public class IpoMTask
    {
        public string Id { get; set; }

        /// <summary>
        /// JsonIgnore keeps the computed pattern out of serialized output; the getter rebuilds it
        /// from Id through UtilityPPS3.JiraRegex on every read, so a caller that needs it
        /// repeatedly should hold its own copy.
        /// </summary>
        [JsonIgnore]
        public Regex Regex
        {
            get
            {
                return UtilityPPS3.JiraRegex(Id);
            }
        }
    }
}
