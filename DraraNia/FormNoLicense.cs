/*
 * Tells the user that no valid licence was found for a subscription. OK goes on with the run
 * (the caller then treats it as a trial), Cancel leaves it refused.
 */
namespace JaldaRel.Forms {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    public class FormNoLicense : Form
    {
        private IContainer components;
        private PictureBox pictureBoxIcon;
        private Label labelMessage;
        /// <summary>
        /// Both buttons carry a DialogResult, so clicking either closes the dialog without a
        /// handler. Enter acts as OK and Escape as Cancel.
        /// </summary>
        private Button buttonOK;
        private Button buttonCancel;

        /// <param name="subscriptionDescription">Description of the subscription that has no licence; may be empty.</param>
        public FormNoLicense(string subscriptionDescription)
        {
            this.InitializeComponent();
            // Only the label text is the format string, so braces in the description are inserted
            // as plain text. An empty description leaves the sentence without a name.
            this.labelMessage.Text = string.Format(this.labelMessage.Text, subscriptionDescription);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pictureBoxIcon = new PictureBox();
            this.labelMessage = new Label();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            ((ISupportInitialize) this.pictureBoxIcon).BeginInit();
            base.SuspendLayout();
            this.pictureBoxIcon.Image = SystemIcons.Warning.ToBitmap();
            this.pictureBoxIcon.Location = new Point(12, 12);
            this.pictureBoxIcon.Name = "pictureBoxIcon";
            this.pictureBoxIcon.Size = new Size(32, 32);
            this.pictureBoxIcon.TabStop = false;
            this.labelMessage.Location = new Point(56, 12);
            this.labelMessage.Name = "labelMessage";
            this.labelMessage.Size = new Size(300, 80);
            this.labelMessage.TabIndex = 0;
            this.labelMessage.Text = "No valid licence was found for the subscription {0}.\r\n\r\nPress OK to go on synchronizing as a trial, or Cancel to stop.";
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(200, 104);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 25);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(281, 104);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 25);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            base.AcceptButton = this.buttonOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonCancel;
            base.ClientSize = new Size(368, 141);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.buttonOK);
            base.Controls.Add(this.labelMessage);
            base.Controls.Add(this.pictureBoxIcon);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "FormNoLicense";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            base.Text = "DraraNia – No licence";
            ((ISupportInitialize) this.pictureBoxIcon).EndInit();
            base.ResumeLayout(false);
        }
    }
}
