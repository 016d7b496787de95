namespace PlannerAddIn
{
    using System;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;

    using Microsoft.Office.Tools.Outlook;

    /// <summary>
    ///     Form region of a mail: the Planner tasks linked to it.
    /// </summary>
    internal class MailForm : FormRegionBase
    {
        #region Fields

        private readonly UcLinkedTasks view;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MailForm"/> class.
        /// </summary>
        /// <param name="formRegion">
        /// The Outlook form region.
        /// </param>
        public MailForm(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            : base(Globals.Factory, formRegion)
        {
            this.view = new UcLinkedTasks();
            // The WPF view is hosted in an ElementHost that fills the Windows Forms region.
            this.Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = this.view });
            this.FormRegionShowing += this.MailForm_FormRegionShowing;
        }

        #endregion

        #region Methods

        private void MailForm_FormRegionShowing(object sender, EventArgs e)
        {
            // The view is initialized each time the region is shown, with the item the region is
            // showing.
            this.view.Initialize(this.OutlookItem);
        }

        #endregion

        #region Form Region Factory

        /// <summary>
        /// Outlook builds this region only for items whose message class is IPM.Note.Planner.
        /// </summary>
        [FormRegionMessageClass("IPM.Note.Planner")]
        [FormRegionName("PlannerAddIn.MailForm")]
        public class MailFormFactory : IFormRegionFactory
        {
            public IFormRegion CreateFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            {
                return new MailForm(formRegion);
            }
        }

        #endregion
    }
}
