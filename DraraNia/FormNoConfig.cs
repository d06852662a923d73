/*
 * First page of the configuration wizard, shown when no subscription exists. It either takes a
 * configuration package (a zip file, an address to download it from, or an unpacked folder) and
 * sets ConfigPath to the folder holding its Subscriptions folder, or opens FormNoConfigDB for a
 * configuration database, whose Back (DialogResult.No) returns to this page. ConfigPath stays
 * empty, never null, while nothing was chosen; the dialog closes with OK or Cancel.
 */
namespace DraraNia {
    using DraraNia.Properties;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    public class FormNoConfig : Form
    {
        private string configPath = string.Empty;
        private IContainer components;
        private PictureBox pictureBox1;
        private Label labelTop1;
        private RadioButton radioButtonFile;
        private TextBox textBoxFile;
        private Button buttonBrowse;
        private RadioButton radioButtonDatabase;
        private Button buttonNext;
        private Button buttonCancel;
        private OpenFileDialog openFileDialog1;

        public FormNoConfig()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Folder that holds the chosen configuration's Subscriptions and Mappings folders.
        /// </summary>
        public string ConfigPath
        {
            get { return this.configPath; }
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            if (this.openFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                this.textBoxFile.Text = this.openFileDialog1.FileName;
                // Browsing ticks the package option, so Next uses the chosen file even when the
                // database option was ticked.
                this.radioButtonFile.Checked = true;
            }
        }

        private void buttonNext_Click(object sender, EventArgs e)
        {
            // In the database branch ConfigPath stays empty. Any result of FormNoConfigDB other
            // than No, OK included, closes this page with Cancel, while No (Back) leaves this page
            // open.
            if (this.radioButtonDatabase.Checked)
            {
                using (FormNoConfigDB dialog = new FormNoConfigDB())
                {
                    if (dialog.ShowDialog(this) != DialogResult.No)
                    {
                        base.DialogResult = DialogResult.Cancel;
                    }
                }
                return;
            }
            string path = this.textBoxFile.Text.Trim();
            // A blank entry makes Next do nothing, with no message.
            if (path == "")
            {
                return;
            }
            // An existing folder is used as it is. Anything else, a zip path or an address, goes
            // through Unpack.
            if (!Directory.Exists(path))
            {
                path = this.Unpack(path);
            }
            // The Subscriptions folder must sit at the top of the chosen or unpacked folder; a zip
            // whose files are nested inside another folder fails this check.
            if ((path != null) && Directory.Exists(Path.Combine(path, "Subscriptions")))
            {
                this.configPath = path;
                base.DialogResult = DialogResult.OK;
            }
            else
            {
                // A null from Unpack and a missing Subscriptions folder show the same message and
                // keep the page open.
                MessageBox.Show(this, Resources.msgNoFileURL, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Unpacks the package, downloading it first when it is not a file here, into a new folder
        /// under the temporary folder. Returns null when either step fails.
        /// </summary>
        private string Unpack(string source)
        {
            ClassFileOperations fileOperations = new ClassFileOperations();
            try
            {
                // A source that is not an existing file is taken as an address and downloaded into
                // a fresh temporary file.
                if (!File.Exists(source))
                {
                    string localFile = Path.GetTempFileName();
                    fileOperations.DownloadFile(source, localFile);
                    source = localFile;
                }
            }
            catch (Exception)
            {
                // A failed download gives null, and buttonNext_Click then shows its message.
                return null;
            }
            // A random name gives each attempt its own folder under the temporary folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            fileOperations.CreateDirectory(folder);
            // A failed unzip also gives null.
            if (!fileOperations.UnzipFile(source, folder))
            {
                return null;
            }
            return folder;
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
            this.labelTop1 = new Label();
            this.radioButtonFile = new RadioButton();
            this.textBoxFile = new TextBox();
            this.buttonBrowse = new Button();
            this.radioButtonDatabase = new RadioButton();
            this.buttonNext = new Button();
            this.buttonCancel = new Button();
            this.openFileDialog1 = new OpenFileDialog();
            ((ISupportInitialize) this.pictureBox1).BeginInit();
            base.SuspendLayout();
            this.pictureBox1.Image = Resources.DraraNia_Vertical;
            this.pictureBox1.Location = new Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(120, 312);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabStop = false;
            this.labelTop1.Location = new Point(132, 12);
            this.labelTop1.Name = "labelTop1";
            this.labelTop1.Size = new Size(356, 56);
            this.labelTop1.TabIndex = 0;
            this.labelTop1.Text = "DraraNia has no subscriptions yet. Choose where its configuration comes from.";
            this.radioButtonFile.AutoSize = true;
            this.radioButtonFile.Checked = true;
            this.radioButtonFile.Location = new Point(135, 80);
            this.radioButtonFile.Name = "radioButtonFile";
            this.radioButtonFile.TabIndex = 1;
            this.radioButtonFile.TabStop = true;
            this.radioButtonFile.Text = "A configuration &package (zip file, address or folder):";
            this.radioButtonFile.UseVisualStyleBackColor = true;
            this.textBoxFile.Location = new Point(153, 104);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.Size = new Size(299, 20);
            this.textBoxFile.TabIndex = 2;
            this.buttonBrowse.Location = new Point(458, 102);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new Size(30, 23);
            this.buttonBrowse.TabIndex = 3;
            this.buttonBrowse.Text = "...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            this.radioButtonDatabase.AutoSize = true;
            this.radioButtonDatabase.Location = new Point(135, 140);
            this.radioButtonDatabase.Name = "radioButtonDatabase";
            this.radioButtonDatabase.TabIndex = 4;
            this.radioButtonDatabase.Text = "A configuration &database";
            this.radioButtonDatabase.UseVisualStyleBackColor = true;
            this.buttonNext.Location = new Point(331, 323);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new Size(75, 25);
            this.buttonNext.TabIndex = 5;
            this.buttonNext.Text = "&Next >";
            this.buttonNext.UseVisualStyleBackColor = true;
            this.buttonNext.Click += new EventHandler(this.buttonNext_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(412, 323);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 25);
            this.buttonCancel.TabIndex = 6;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.openFileDialog1.Filter = "Configuration packages (*.zip)|*.zip|All files (*.*)|*.*";
            base.AcceptButton = this.buttonNext;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonCancel;
            base.ClientSize = new Size(500, 360);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.buttonNext);
            base.Controls.Add(this.radioButtonDatabase);
            base.Controls.Add(this.buttonBrowse);
            base.Controls.Add(this.textBoxFile);
            base.Controls.Add(this.radioButtonFile);
            base.Controls.Add(this.labelTop1);
            base.Controls.Add(this.pictureBox1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "FormNoConfig";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            base.Text = "DraraNia – Configuration";
            ((ISupportInitialize) this.pictureBox1).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
