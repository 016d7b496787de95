namespace PlannerAddIn
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    ///     Link Details window to capture attachment details.
    /// </summary>
    public partial class LinkDetails : Form
    {
        #region Fields

        /// <summary>
        /// Stays null until a successful save; the constructor arguments fill only the text boxes,
        /// not these fields.
        /// </summary>
        private string address;

        private string displayText;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LinkDetails"/> class.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="displayText">
        /// The display text.
        /// </param>
        public LinkDetails(string address = "", string displayText = "")
        {
            // Must run first, since the text boxes below do not exist until it creates them.
            InitializeComponent();
            this.tbAddress.Text = address;
            this.tbDisplayText.Text = displayText;
        }

        #endregion

        #region Public Properties

        /// <summary>
        ///     Gets or sets Address.
        /// </summary>
        public string Address
        {
            get
            {
                return this.address;
            }

            set
            {
                this.address = value;
            }
        }

        /// <summary>
        ///     Gets or sets DisplayText.
        /// </summary>
        public string DisplayText
        {
            get
            {
                return this.displayText;
            }

            set
            {
                this.displayText = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The button save click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void btnSave_Click(object sender, EventArgs e)
        {
            // Both fields are required; null or empty input keeps the form open with a message.
            if (!string.IsNullOrEmpty(this.tbAddress.Text) && !string.IsNullOrEmpty(this.tbDisplayText.Text))
            {
                if (this.tbAddress.Text.StartsWith("https://") || this.tbAddress.Text.StartsWith("http://"))
                {
                    this.Address = this.tbAddress.Text;
                }
                else
                {
                    this.Address = "https://" + this.tbAddress.Text;
                }

                this.DisplayText = this.tbDisplayText.Text;
                // Setting the result closes the modal form and reports OK to the caller.
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                MessageBox.Show("Mandatory fields are missing.", "Link", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        #endregion
    }
}
