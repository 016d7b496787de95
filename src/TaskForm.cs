namespace PlannerAddIn
{
    using System;
    using System.Windows.Forms;
    using System.Windows.Forms.Integration;

    using Microsoft.Office.Tools.Outlook;

    /// <summary>
    ///     Form region of an Outlook task: its Planner task.
    /// </summary>
    internal class TaskForm : FormRegionBase
    {
        #region Fields

        private readonly UcTask view;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskForm"/> class.
        /// </summary>
        /// <param name="formRegion">
        /// The Outlook form region.
        /// </param>
        public TaskForm(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            : base(Globals.Factory, formRegion)
        {
            // The Save button is shown in this form region.
            this.view = new UcTask();
            this.view.btnSave.Visibility = System.Windows.Visibility.Visible;
            // ElementHost hosts the WPF view inside the WinForms form region, filling it.
            this.Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = this.view });
            this.FormRegionShowing += this.TaskForm_FormRegionShowing;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The view is given the item each time the region is shown, not in the constructor.
        /// </summary>
        private void TaskForm_FormRegionShowing(object sender, EventArgs e)
        {
            this.view.Initialize(this.OutlookItem);
        }

        #endregion

        #region Form Region Factory

        /// <summary>
        /// The region is created only for items of the Planner task message class, and the name
        /// must match the one the region is registered under.
        /// </summary>
        [FormRegionMessageClass(MessageClassString.TaskMessageClass)]
        [FormRegionName("PlannerAddIn.TaskForm")]
        public class TaskFormFactory : IFormRegionFactory
        {
            public IFormRegion CreateFormRegion(Microsoft.Office.Interop.Outlook.FormRegion formRegion)
            {
                return new TaskForm(formRegion);
            }
        }

        #endregion
    }
}
