/*
 * Lists the offered subscriptions with the Outlook folders each one synchronizes, and the licence
 * agreement of the one selected, for the user to accept. OK installs the ticked subscriptions'
 * subscription and mapping files from the offered configuration folder into the program's own
 * configuration folder (nothing to copy when they are the same) and records the agreement under
 * HKCU\{AppRegistryPath}\Subscriptions, value {name} = 1, where CheckUserAgreements reads it (0 for
 * those left unticked). Each row starts ticked as its agreement stands.
 * OK with nothing ticked returns No; Cancel returns Cancel.
 */
namespace DraraNia {
    using JaldaRel.Configuration;
    using JaldaRel.Log;
    using JaldaRel.Subscriptions;
    using Microsoft.Win32;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    public class FormPrivacyFolders : Form
    {
        /// <summary>
        /// Folder holding the offered Subscriptions and Mappings folders.
        /// </summary>
        private string configFolder;
        private IContainer components;
        private Label labelTop1;
        private ListView listViewSubscriptions;
        private ColumnHeader columnSubscription;
        private ColumnHeader columnFolders;
        private Label labelAgreement;
        private TextBox textBoxAgreement;
        private Button buttonOK;
        private Button buttonCancel;

        public FormPrivacyFolders(string configFolder, FTSubscriptions subscriptions)
        {
            this.InitializeComponent();
            this.configFolder = configFolder;
            // Each subscription gets one row, in the order Values yields them.
            foreach (FTSubscription subscription in subscriptions.Values)
            {
                StringBuilder folders = new StringBuilder();
                foreach (FTSubscriptionItem item in subscription.SubItems)
                {
                    // The separator goes before every item but the first, so "Contacts" and
                    // "Calendar" give "Contacts, Calendar", and no items leave the column empty.
                    if (folders.Length > 0)
                    {
                        folders.Append(", ");
                    }
                    folders.Append(item.DisplayText);
                }
                // The first column shows the description, or the name when the description is null
                // or empty.
                ListViewItem listItem = new ListViewItem(new string[] { string.IsNullOrEmpty(subscription.Description) ? subscription.Name : subscription.Description, folders.ToString() });
                // Tag keeps the subscription so that the selection and OK handlers get it back.
                listItem.Tag = subscription;
                // A row is ticked only when the registry value is exactly the integer 1.
                listItem.Checked = IsAgreed(subscription.Name);
                this.listViewSubscriptions.Items.Add(listItem);
            }
        }

        private void listViewSubscriptions_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The box is cleared first, so it stays empty when nothing is selected.
            this.textBoxAgreement.Text = "";
            if (this.listViewSubscriptions.SelectedItems.Count > 0)
            {
                FTSubscription subscription = (FTSubscription) this.listViewSubscriptions.SelectedItems[0].Tag;
                // The agreement text is shown, or laFile when laText is empty.
                this.textBoxAgreement.Text = string.IsNullOrEmpty(subscription.laText) ? subscription.laFile : subscription.laText;
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            int accepted = 0;
            try
            {
                // Rows are handled in list order. An exception stops the loop, but rows already
                // installed and recorded stay that way, and the dialog stays open.
                foreach (ListViewItem listItem in this.listViewSubscriptions.Items)
                {
                    if (listItem.Checked)
                    {
                        this.Install((FTSubscription) listItem.Tag);
                        accepted++;
                    }
                    else
                    {
                        // Unticked subscriptions are recorded as 0, overwriting an earlier 1.
                        Agree(((FTSubscription) listItem.Tag).Name, 0);
                    }
                }
            }
            catch (Exception exception)
            {
                FTLog.Error(exception.Message, this.Name, "buttonOK_Click()");
                MessageBox.Show(this, exception.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // OK with no ticked row returns No rather than OK.
            base.DialogResult = (accepted > 0) ? DialogResult.OK : DialogResult.No;
        }

        private void Install(FTSubscription subscription)
        {
            // The subscription file is copied under its own file name into the program's
            // subscriptions path.
            CopyFile(subscription.FileName, FTSettings.GetSubscriptionsPath(Path.GetFileName(subscription.FileName)));
            foreach (FTSubscriptionItem item in subscription.SubItems)
            {
                // Each item needs its own mapping, and its attachment's mapping as well when it
                // has an attachment.
                this.InstallMapping(item.MappingName);
                if (item.Attachment != null)
                {
                    this.InstallMapping(item.Attachment.MappingName);
                }
            }
            // Agreement is recorded only after every copy for the subscription succeeded, so a
            // failed copy leaves the old value in place.
            Agree(subscription.Name, 1);
        }

        private static void Agree(string name, int agreed)
        {
            // CreateSubKey opens the key for writing or creates it, and using closes it again.
            using (RegistryKey subkey = Registry.CurrentUser.CreateSubKey(FTSettings.AppRegistryPath + "\\Subscriptions"))
            {
                subkey.SetValue(name, agreed);
            }
        }

        /// <summary>
        /// Whether the agreement to the subscription is recorded, as CheckUserAgreements reads it.
        /// </summary>
        public static bool IsAgreed(string name)
        {
            using (RegistryKey subkey = Registry.CurrentUser.OpenSubKey(FTSettings.AppRegistryPath + "\\Subscriptions"))
            {
                // GetValue returns a boxed int for a DWORD value. A missing key or value, or a
                // string "1", compares unequal and so counts as not agreed.
                return subkey != null && Equals(subkey.GetValue(name), 1);
            }
        }

        /// <summary>
        /// Mappings are found by file name anywhere under the offered Mappings folder, as
        /// LoadLocalMapping finds them under the program's own.
        /// </summary>
        private void InstallMapping(string mappingName)
        {
            string mappings = Path.Combine(this.configFolder, "Mappings");
            // A subscription item without a mapping name, or an offered configuration without a
            // Mappings folder, is skipped silently.
            if (string.IsNullOrEmpty(mappingName) || !Directory.Exists(mappings))
            {
                return;
            }
            // The extension test ignores case, so "Contacts" becomes "Contacts.xml" and
            // "contacts.XML" is kept as it is.
            string fileName = mappingName.ToLower().EndsWith(".xml") ? mappingName : (mappingName + ".xml");
            // All subfolders are searched, and when several files match, the first one returned is
            // taken.
            string[] files = Directory.GetFiles(mappings, fileName, SearchOption.AllDirectories);
            // When no file matches, nothing is copied and no error is raised.
            if (files.Length > 0)
            {
                CopyFile(files[0], FTSettings.GetMappingsPath(Path.GetFileName(files[0])));
            }
        }

        private static void CopyFile(string source, string target)
        {
            // Source and target are compared as full paths, ignoring case, because File.Copy onto
            // the same file throws. This is the case when the offered folder is the program's own.
            if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The target folder is created when it is missing, and the copy then overwrites any
            // existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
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
            this.listViewSubscriptions = new ListView();
            this.columnSubscription = new ColumnHeader();
            this.columnFolders = new ColumnHeader();
            this.labelAgreement = new Label();
            this.textBoxAgreement = new TextBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            base.SuspendLayout();
            this.labelTop1.Location = new Point(12, 12);
            this.labelTop1.Name = "labelTop1";
            this.labelTop1.Size = new Size(476, 32);
            this.labelTop1.TabIndex = 0;
            this.labelTop1.Text = "These subscriptions synchronize the Outlook folders shown with a server. Tick the ones you agree to.";
            this.listViewSubscriptions.CheckBoxes = true;
            this.listViewSubscriptions.Columns.AddRange(new ColumnHeader[] { this.columnSubscription, this.columnFolders });
            this.listViewSubscriptions.FullRowSelect = true;
            this.listViewSubscriptions.HideSelection = false;
            this.listViewSubscriptions.Location = new Point(12, 50);
            this.listViewSubscriptions.MultiSelect = false;
            this.listViewSubscriptions.Name = "listViewSubscriptions";
            this.listViewSubscriptions.Size = new Size(476, 140);
            this.listViewSubscriptions.TabIndex = 1;
            this.listViewSubscriptions.UseCompatibleStateImageBehavior = false;
            this.listViewSubscriptions.View = View.Details;
            this.listViewSubscriptions.SelectedIndexChanged += new EventHandler(this.listViewSubscriptions_SelectedIndexChanged);
            this.columnSubscription.Text = "Subscription";
            this.columnSubscription.Width = 170;
            this.columnFolders.Text = "Outlook folders";
            this.columnFolders.Width = 280;
            this.labelAgreement.AutoSize = true;
            this.labelAgreement.Location = new Point(12, 200);
            this.labelAgreement.Name = "labelAgreement";
            this.labelAgreement.TabIndex = 2;
            this.labelAgreement.Text = "Licence agreement:";
            this.textBoxAgreement.Location = new Point(12, 218);
            this.textBoxAgreement.Multiline = true;
            this.textBoxAgreement.Name = "textBoxAgreement";
            this.textBoxAgreement.ReadOnly = true;
            this.textBoxAgreement.ScrollBars = ScrollBars.Vertical;
            this.textBoxAgreement.Size = new Size(476, 96);
            this.textBoxAgreement.TabIndex = 3;
            this.buttonOK.Location = new Point(332, 323);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 25);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(413, 323);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 25);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            base.AcceptButton = this.buttonOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonCancel;
            base.ClientSize = new Size(500, 360);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.buttonOK);
            base.Controls.Add(this.textBoxAgreement);
            base.Controls.Add(this.labelAgreement);
            base.Controls.Add(this.listViewSubscriptions);
            base.Controls.Add(this.labelTop1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "FormPrivacyFolders";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.StartPosition = FormStartPosition.CenterParent;
            base.Text = "DraraNia – Subscriptions and folders";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
