/*
 * Wraps a list of Outlook form regions and gives typed access to three kinds of region: MailForm,
 * PlannerFormRegion and TaskForm. Each property scans the collection in order for its kind.
 */
namespace PlannerAddIn
{
    using System.Collections.Generic;

    using Microsoft.Office.Tools.Outlook;

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal sealed class WindowFormRegionCollection : FormRegionCollectionBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WindowFormRegionCollection"/> class.
        /// </summary>
        /// <param name="list">
        /// The list.
        /// </param>
        public WindowFormRegionCollection(IList<IFormRegion> list)
            : base(list)
        {
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets MailForm.
        /// </summary>
        internal MailForm MailForm
        {
            get
            {
                // The match is on the exact runtime type, so a subclass of MailForm is skipped.
                // The first match is returned, and null means no such region is open.
                foreach (IFormRegion formRegion in this)
                {
                    if (formRegion.GetType() == typeof(MailForm))
                    {
                        return (MailForm)formRegion;
                    }
                }

                return null;
            }
        }

        /// <summary>
        ///     Gets PlannerFormRegion.
        /// </summary>
        internal PlannerFormRegion PlannerFormRegion
        {
            get
            {
                // Same exact-type scan as MailForm; with two PlannerFormRegion instances, only the
                // first is reachable.
                foreach (IFormRegion formRegion in this)
                {
                    if (formRegion.GetType() == typeof(PlannerFormRegion))
                    {
                        return (PlannerFormRegion)formRegion;
                    }
                }

                return null;
            }
        }

        /// <summary>
        ///     Gets TaskForm.
        /// </summary>
        internal TaskForm TaskForm
        {
            get
            {
                // Same exact-type scan; callers must handle null when no TaskForm region is in the
                // collection.
                foreach (IFormRegion formRegion in this)
                {
                    if (formRegion.GetType() == typeof(TaskForm))
                    {
                        return (TaskForm)formRegion;
                    }
                }

                return null;
            }
        }

        #endregion
    }
}
