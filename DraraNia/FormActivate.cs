/*
 * Activates a licence on this computer: the user picks the licence file received for it, and
 * Activate copies it into the License folder of the configuration, where the licence checks
 * look for it. Whether it is valid is for those checks to decide.
 */
namespace JaldaRel.InternetService {
    using JaldaRel.Configuration;
    using JaldaRel.Log;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    /// <summary>
    /// The dialog closes with OK only once the licence file has been copied; Cancel or Escape
    /// closes it with Cancel.
    /// </summary>
    public class FormActivate : Form
    {
        private IContainer components;
        private Label labelTop1;
        private Label labelFile;
        private TextBox textBoxFile;
        private Button buttonBrowse;
        private Button buttonActivate;
        private Button buttonCancel;
        private OpenFileDialog openFileDialog1;

        public FormActivate()
        {
            this.InitializeComponent();
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                this.textBoxFile.Text = this.openFileDialog1.FileName;
            }
        }

        private void buttonActivate_Click(object sender, EventArgs e)
        {
            try
            {
                // The target folder is License under the configuration folder, and CreateDirectory
                // does nothing when it already exists.
                string folder = Path.Combine(FTSettings.AppConfigurationFolder, "License");
                Directory.CreateDirectory(folder);
                // The copy keeps the file's own name and overwrites an earlier copy of that name,
                // e.g. D:\mail\a.2dblic becomes {config}\License\a.2dblic.
                File.Copy(this.textBoxFile.Text, Path.Combine(folder, Path.GetFileName(this.textBoxFile.Text)), true);
                // Setting DialogResult closes the modal dialog, and that line is reached only
                // after the copy succeeded.
                base.DialogResult = DialogResult.OK;
            }
            catch (Exception exception)
            {
                // On any failure, such as an unreadable source or a locked target, the error is
                // logged and shown, and the dialog stays open so another file can be chosen.
                FTLog.Error(exception.Message, this.Name, "buttonActivate_Click()");
                MessageBox.Show(this, exception.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void textBoxFile_TextChanged(object sender, EventArgs e)
        {
            // Activate starts disabled and is enabled only while the text names an existing file.
            this.buttonActivate.Enabled = File.Exists(this.textBoxFile.Text);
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
            this.labelTop1 = new Label();
            this.labelFile = new Label();
            this.textBoxFile = new TextBox();
            this.buttonBrowse = new Button();
            this.buttonActivate = new Button();
            this.buttonCancel = new Button();
            this.openFileDialog1 = new OpenFileDialog();
            base.SuspendLayout();
            this.labelTop1.Location = new Point(12, 12);
            this.labelTop1.Name = "labelTop1";
            this.labelTop1.Size = new Size(400, 32);
            this.labelTop1.TabIndex = 0;
            this.labelTop1.Text = "Choose the licence file you received to activate DraraNia on this computer.";
            this.labelFile.AutoSize = true;
            this.labelFile.Location = new Point(12, 55);
            this.labelFile.Name = "labelFile";
            this.labelFile.TabIndex = 1;
            this.labelFile.Text = "&Licence file:";
            this.textBoxFile.Location = new Point(90, 52);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.Size = new Size(286, 20);
            this.textBoxFile.TabIndex = 2;
            this.textBoxFile.TextChanged += new EventHandler(this.textBoxFile_TextChanged);
            this.buttonBrowse.Location = new Point(382, 50);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new Size(30, 23);
            this.buttonBrowse.TabIndex = 3;
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            this.buttonActivate.Enabled = false;
            this.buttonActivate.Location = new Point(256, 90);
            this.buttonActivate.Name = "buttonActivate";
            this.buttonActivate.Size = new Size(75, 25);
            this.buttonActivate.TabIndex = 4;
            this.buttonActivate.Text = "&Activate";
            this.buttonActivate.UseVisualStyleBackColor = true;
            this.buttonActivate.Click += new EventHandler(this.buttonActivate_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(337, 90);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 25);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.openFileDialog1.Filter = "Licence files (*.2dblic)|*.2dblic|All files (*.*)|*.*";
            base.AcceptButton = this.buttonActivate;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonCancel;
            base.ClientSize = new Size(424, 127);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.buttonActivate);
            base.Controls.Add(this.buttonBrowse);
            base.Controls.Add(this.textBoxFile);
            base.Controls.Add(this.labelFile);
            base.Controls.Add(this.labelTop1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "FormActivate";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            base.Text = "DraraNia – Activate a licence";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
