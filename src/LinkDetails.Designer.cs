namespace PlannerAddIn
{
    public partial class LinkDetails
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Button btnSave;

        private System.Windows.Forms.TextBox tbDisplayText;

        private System.Windows.Forms.Label lbDisplayText;

        private System.Windows.Forms.TextBox tbAddress;

        private System.Windows.Forms.Label lbAddress;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LinkDetails));
            this.tbDisplayText = new System.Windows.Forms.TextBox();
            this.lbDisplayText = new System.Windows.Forms.Label();
            this.tbAddress = new System.Windows.Forms.TextBox();
            this.lbAddress = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // tbDisplayText
            // 
            this.tbDisplayText.Location = new System.Drawing.Point(12, 77);
            this.tbDisplayText.Name = "tbDisplayText";
            this.tbDisplayText.Size = new System.Drawing.Size(264, 20);
            this.tbDisplayText.TabIndex = 8;
            // 
            // lbDisplayText
            // 
            this.lbDisplayText.AutoSize = true;
            this.lbDisplayText.Location = new System.Drawing.Point(9, 59);
            this.lbDisplayText.Name = "lbDisplayText";
            this.lbDisplayText.Size = new System.Drawing.Size(75, 13);
            this.lbDisplayText.TabIndex = 7;
            this.lbDisplayText.Text = "Text to display";
            // 
            // tbAddress
            // 
            this.tbAddress.Location = new System.Drawing.Point(12, 25);
            this.tbAddress.Name = "tbAddress";
            this.tbAddress.Size = new System.Drawing.Size(264, 20);
            this.tbAddress.TabIndex = 6;
            // 
            // lbAddress
            // 
            this.lbAddress.AutoSize = true;
            this.lbAddress.Location = new System.Drawing.Point(9, 8);
            this.lbAddress.Name = "lbAddress";
            this.lbAddress.Size = new System.Drawing.Size(45, 13);
            this.lbAddress.TabIndex = 5;
            this.lbAddress.Text = "Address";
            // 
            // btnSave
            // 
            this.btnSave.Image = (System.Drawing.Image)resources.GetObject("btnSave.Image");
            this.btnSave.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnSave.Location = new System.Drawing.Point(213, 106);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(63, 23);
            this.btnSave.TabIndex = 9;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // LinkDetails
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(285, 136);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.tbDisplayText);
            this.Controls.Add(this.lbDisplayText);
            this.Controls.Add(this.tbAddress);
            this.Controls.Add(this.lbAddress);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "LinkDetails";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Link Details";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
