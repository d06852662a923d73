/*
 * The About box: the program's name and version, and the client id of the local cache database
 * that the caller passes in through ClientID before showing it.
 */
namespace DraraNia {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// OK is both AcceptButton and CancelButton, so Enter and Escape close the box with
    /// DialogResult.OK.
    /// </summary>
    public class SyncAbout : Form
    {
        private IContainer components;
        private PictureBox pictureBox1;
        private Label labelProduct;
        private Label labelVersion;
        private Label labelClientID;
        private TextBox textBoxClientID;
        private Button buttonOK;

        public SyncAbout()
        {
            this.InitializeComponent();
            this.labelVersion.Text = "Version " + typeof(SyncAbout).Assembly.GetName().Version;
        }

        /// <summary>
        /// The local provider's client id, shown read-only so it can be copied.
        /// </summary>
        public string ClientID
        {
            set { this.textBoxClientID.Text = value; }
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
            this.pictureBox1 = new PictureBox();
            this.labelProduct = new Label();
            this.labelVersion = new Label();
            this.labelClientID = new Label();
            this.textBoxClientID = new TextBox();
            this.buttonOK = new Button();
            ((ISupportInitialize) this.pictureBox1).BeginInit();
            base.SuspendLayout();
            this.pictureBox1.Image = Properties.Resources.DraraNia_Vertical;
            this.pictureBox1.Location = new Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(100, 160);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabStop = false;
            this.labelProduct.AutoSize = true;
            this.labelProduct.Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Bold);
            this.labelProduct.Location = new Point(116, 16);
            this.labelProduct.Name = "labelProduct";
            this.labelProduct.TabIndex = 0;
            this.labelProduct.Text = "DraraNia";
            this.labelVersion.AutoSize = true;
            this.labelVersion.Location = new Point(118, 46);
            this.labelVersion.Name = "labelVersion";
            this.labelVersion.TabIndex = 1;
            this.labelClientID.AutoSize = true;
            this.labelClientID.Location = new Point(118, 74);
            this.labelClientID.Name = "labelClientID";
            this.labelClientID.TabIndex = 2;
            this.labelClientID.Text = "Client ID:";
            this.textBoxClientID.Location = new Point(118, 92);
            this.textBoxClientID.Name = "textBoxClientID";
            this.textBoxClientID.ReadOnly = true;
            this.textBoxClientID.Size = new Size(250, 20);
            this.textBoxClientID.TabIndex = 3;
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(293, 128);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 25);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            base.AcceptButton = this.buttonOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonOK;
            base.ClientSize = new Size(384, 164);
            base.Controls.Add(this.buttonOK);
            base.Controls.Add(this.textBoxClientID);
            base.Controls.Add(this.labelClientID);
            base.Controls.Add(this.labelVersion);
            base.Controls.Add(this.labelProduct);
            base.Controls.Add(this.pictureBox1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "SyncAbout";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            base.Text = "About DraraNia";
            ((ISupportInitialize) this.pictureBox1).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
