/*
 * Collects the settings for a database connection and checks them against a server, with slow
 * network work run on two BackgroundWorkers. The server search fills the servers field and the
 * connection test fills the databases field on a worker thread. Each worker's completion handler then
 * rebuilds a combo box from that field on the UI thread. Before either worker starts,
 * ControlEnable(false) locks the inputs, and the completion handler unlocks them again.
 * EnableFinishButton is re-run on every text change to decide whether Finish may be pressed, and
 * pressing it only shows a message and closes the form with Cancel.
 */
namespace DraraNia {
    using JaldaRel.Log;
    using DraraNia.Properties;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Data.Sql;
    using System.Data.SqlClient;
    using System.Drawing;
    using System.Security.Principal;
    using System.Text;
    using System.Windows.Forms;

    public class FormNoConfigDB : Form
    {
        /// <summary>
        /// Built on the UI thread just before backgroundWorkerTest starts, and read by
        /// TestConnection on the worker thread.
        /// </summary>
        private string ConnectionString = "";
        /// <summary>
        /// Written by the server-search worker and read by its completion handler. It stays null
        /// when the search throws.
        /// </summary>
        private string[] servers;
        /// <summary>
        /// Server text taken when a test starts, so the failure message names the server that was
        /// actually tried.
        /// </summary>
        private string ServerName = "";
        /// <summary>
        /// Database schema table from the last connection test, null when it failed, read by
        /// backgroundWorkerTest_RunWorkerCompleted to fill the database list.
        /// </summary>
        private DataTable databases;
        private IContainer components;
        private Panel panel1;
        private Button buttonFinish;
        private Button buttonBack;
        private Button buttonCancel;
        private Button buttonHelp;
        private Label labelTop1;
        private Label labelDBName;
        private Label labelPass;
        private Label labelUser;
        private ComboBox comboBoxAuthentication;
        private Label labelAuthentication;
        private ComboBox comboBoxIP;
        private Label labelIP;
        private ComboBox comboBoxType;
        private Label labelType;
        private Button buttonTest;
        private ComboBox comboBoxDBName;
        private TextBox textBoxPass;
        private TextBox textBoxUser;
        private BackgroundWorker backgroundWorkerFillServers;
        private BackgroundWorker backgroundWorkerTest;
        private TabControl tabControl1;
        private PictureBox pictureBox1;

        public FormNoConfigDB()
        {
            this.InitializeComponent();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private void buttonHelp_Click(object sender, EventArgs e)
        {
            try
            {
                Help.ShowHelp(this, "Help\\DraraNia.chm");
            }
            catch (Exception exception)
            {
                FTLog.Error(exception.Message, this.Name, "buttonHelp_Click()");
            }
        }

        /// <summary>
        /// Setting the authentication SelectedIndex from -1 to 0 raises SelectedIndexChanged, which
        /// disables the user and password boxes. Selecting index 0 of comboBoxIP picks the local
        /// entry rather than the refresh entry, so no server search starts on load.
        /// </summary>
        private void FormNoConfigDB_Load(object sender, EventArgs e)
        {
            this.comboBoxIP.Items.Clear();
            this.comboBoxIP.Items.Add(Resources.comboBoxIPLocal);
            this.comboBoxIP.Items.Add(Resources.comboBoxIPRefresh);
            this.comboBoxDBName.Items.Clear();
            this.comboBoxDBName.Items.Add(Resources.comboBoxDBRefresh);
            if (this.comboBoxType.Items.Count > 0)
            {
                this.comboBoxType.SelectedIndex = 0;
            }
            if (this.comboBoxAuthentication.Items.Count > 0)
            {
                this.comboBoxAuthentication.SelectedIndex = 0;
            }
            if (this.comboBoxIP.Items.Count > 0)
            {
                this.comboBoxIP.SelectedIndex = 0;
            }
            this.CheckDomain();
        }

        /// <summary>
        /// Shows the signed-in Windows account name in the user box. With Windows sign-in this text
        /// is for display only, because buttonTest_Click then sets IntegratedSecurity and ignores
        /// the user box.
        /// </summary>
        private void CheckDomain()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    this.textBoxUser.Text = identity.Name;
                }
            }
            catch (Exception exception)
            {
                FTLog.Error(exception.Message, this.Name, "CheckDomain()");
            }
        }

        /// <summary>
        /// Index 0 is Windows sign-in, the same test the connection builders use to choose
        /// IntegratedSecurity. Any other index enables the credential boxes and fills in "sa" as
        /// the user.
        /// </summary>
        private void comboBoxAuthentication_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.comboBoxAuthentication.SelectedIndex == 0)
            {
                this.textBoxUser.Enabled = false;
                this.textBoxPass.Enabled = false;
                this.CheckDomain();
            }
            else
            {
                this.textBoxUser.Enabled = true;
                this.textBoxUser.Text = "sa";
                this.textBoxPass.Enabled = true;
            }
        }

        /// <summary>
        /// The connection string must be complete before RunWorkerAsync, because the worker reads
        /// the field. Argument 1 asks TestConnection to report success as well as failure.
        /// </summary>
        private void buttonTest_Click(object sender, EventArgs e)
        {
            this.ConnectionString = "";
            base.Cursor = Cursors.WaitCursor;
            this.ControlEnable(false);
            this.ServerName = this.comboBoxIP.Text;
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = this.ServerName;
            if (this.comboBoxAuthentication.SelectedIndex == 0)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = this.textBoxUser.Text;
                builder.Password = this.textBoxPass.Text;
            }
            this.ConnectionString = builder.ConnectionString;
            this.backgroundWorkerTest.RunWorkerAsync(1);
        }

        /// <summary>
        /// Besides blocking input, disabling buttonTest and both combo boxes stops a second
        /// RunWorkerAsync on a worker that is still busy, which BackgroundWorker rejects with an
        /// exception. Refresh repaints the form at once, before the worker begins.
        /// </summary>
        private void ControlEnable(bool Value)
        {
            this.buttonTest.Enabled = Value;
            this.comboBoxAuthentication.Enabled = Value;
            this.comboBoxIP.Enabled = Value;
            this.comboBoxDBName.Enabled = Value;
            if (this.comboBoxAuthentication.SelectedIndex == 0)
            {
                this.textBoxUser.Enabled = false;
                this.textBoxPass.Enabled = false;
            }
            else
            {
                this.textBoxUser.Enabled = true;
                this.textBoxPass.Enabled = true;
            }
            this.buttonBack.Enabled = Value;
            if (Value)
            {
                this.EnableFinishButton();
            }
            else
            {
                this.buttonFinish.Enabled = false;
            }
            base.Refresh();
        }

        /// <summary>
        /// Finish is enabled only when a server and a database are both given and the user box is
        /// either filled or disabled. For example, password sign-in with an empty user keeps Finish
        /// off, while Windows sign-in with the same empty box turns it on.
        /// </summary>
        private void EnableFinishButton()
        {
            try
            {
                if ((this.comboBoxIP.Text != "") && (this.comboBoxDBName.Text != ""))
                {
                    if ((this.textBoxUser.Text != "") || !this.textBoxUser.Enabled)
                    {
                        this.buttonFinish.Enabled = true;
                        return;
                    }
                }
                this.buttonFinish.Enabled = false;
            }
            catch (Exception exception)
            {
                FTLog.Error(exception.Message, this.Name, "EnableFinishButton()");
            }
        }

        private void textBoxUser_TextChanged(object sender, EventArgs e)
        {
            this.EnableFinishButton();
        }

        private void comboBoxDBName_TextChanged(object sender, EventArgs e)
        {
            this.EnableFinishButton();
        }

        private void comboBoxIP_TextChanged(object sender, EventArgs e)
        {
            this.EnableFinishButton();
        }

        /// <summary>
        /// Runs on the worker thread. Any failure of SqlServerLocator.GetServers is swallowed and
        /// leaves servers null, which the completion handler treats as no result.
        /// </summary>
        private void FillServers()
        {
            this.servers = null;
            try
            {
                this.servers = SqlServerLocator.GetServers();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picking the refresh entry starts a network search for servers. Picking any other entry
        /// only changes the server text.
        /// </summary>
        private void comboBoxIP_SelectedValueChanged(object sender, EventArgs e)
        {
            if (this.comboBoxIP.SelectedItem.ToString() == Resources.comboBoxIPRefresh)
            {
                try
                {
                    base.Cursor = Cursors.WaitCursor;
                    this.ControlEnable(false);
                    this.backgroundWorkerFillServers.RunWorkerAsync();
                }
                catch (Exception exception)
                {
                    FTLog.Error(exception.Message, this.Name, "comboBoxIP_SelectedValueChanged()");
                }
            }
        }

        private void backgroundWorkerFillServers_DoWork(object sender, DoWorkEventArgs e)
        {
            this.FillServers();
        }

        /// <summary>
        /// With no result, the list falls back to the single local entry. Otherwise the list holds
        /// the found servers followed by the refresh entry. In both cases the finally block selects
        /// the first item and unlocks the form.
        /// </summary>
        private void backgroundWorkerFillServers_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.comboBoxIP.Items.Clear();
                if (this.servers == null)
                {
                    this.comboBoxIP.Items.Add(Resources.comboBoxIPLocal);
                    if (this.comboBoxIP.Items.Count > 0)
                    {
                        this.comboBoxIP.SelectedIndex = 0;
                    }
                }
                else
                {
                    if (this.servers != null)
                    {
                        foreach (string server in this.servers)
                        {
                            this.comboBoxIP.Items.Add(server);
                        }
                    }
                    this.comboBoxIP.Items.Add(Resources.comboBoxIPRefresh);
                }
            }
            catch (Exception exception)
            {
                FTLog.Error(exception.Message, this.Name, "backgroundWorkerFillServers_RunWorkerCompleted()");
            }
            finally
            {
                if (this.comboBoxIP.Items.Count > 0)
                {
                    this.comboBoxIP.SelectedIndex = 0;
                }
                this.ControlEnable(true);
                base.Cursor = Cursors.Default;
            }
        }

        private void backgroundWorkerTest_DoWork(object sender, DoWorkEventArgs e)
        {
            this.TestConnection((int) e.Argument);
        }

        /// <summary>
        /// The list is cleared first, so a failed test leaves only the refresh entry.
        /// </summary>
        private void backgroundWorkerTest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.comboBoxDBName.Items.Clear();
                this.comboBoxDBName.Text = "";
                if (this.databases != null)
                {
                    foreach (DataRow row in this.databases.Rows)
                    {
                        this.comboBoxDBName.Items.Add(row.ItemArray[0].ToString());
                    }
                }
            }
            catch (Exception exception)
            {
                FTLog.Error(exception.Message, this.Name, "backgroundWorkerTest_RunWorkerCompleted()");
            }
            finally
            {
                // Index 0 is selected before the refresh entry is added, so the automatic
                // selection never lands on refresh and never starts another query at once.
                if (this.comboBoxDBName.Items.Count > 0)
                {
                    this.comboBoxDBName.SelectedIndex = 0;
                }
                this.comboBoxDBName.Items.Add(Resources.comboBoxDBRefresh);
                this.ControlEnable(true);
                base.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// The first column of each Databases schema row is later used as the database name. Errors
        /// are logged as information rather than as errors. Message boxes appear only while the
        /// form is visible, and the success box appears only when ShowMessageBox is 1.
        /// </summary>
        private void TestConnection(int ShowMessageBox)
        {
            using (SqlConnection conn = new SqlConnection(this.ConnectionString))
            {
                try
                {
                    this.databases = null;
                    conn.Open();
                    this.databases = conn.GetSchema("Databases");
                    conn.Close();
                    if ((ShowMessageBox == 1) && base.Visible)
                    {
                        MessageBox.Show(Resources.msgConnectionSuccessful, string.Format("DraraNia – {0}", Resources.msgHeaderInfo), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
                catch (Exception exception)
                {
                    FTLog.Information(exception.Message, this.Name, "TestConnection()");
                    if (base.Visible)
                    {
                        MessageBox.Show(string.Format(Resources.msgCannotConnectServer, this.ServerName), string.Format("DraraNia – {0}", Resources.msgHeaderError), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                }
            }
        }

        /// <summary>
        /// Choosing the refresh entry rebuilds the connection string from the current fields, just
        /// as the test button does. It passes 0, so a successful refresh lists the databases
        /// without a success message.
        /// </summary>
        private void comboBoxDBName_SelectedValueChanged(object sender, EventArgs e)
        {
            if (this.comboBoxDBName.SelectedItem.ToString() == Resources.comboBoxDBRefresh)
            {
                try
                {
                    base.Cursor = Cursors.WaitCursor;
                    this.ControlEnable(false);
                    this.ServerName = this.comboBoxIP.Text;
                    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                    builder.DataSource = this.ServerName;
                    if (this.comboBoxAuthentication.SelectedIndex == 0)
                    {
                        builder.IntegratedSecurity = true;
                    }
                    else
                    {
                        builder.UserID = this.textBoxUser.Text;
                        builder.Password = this.textBoxPass.Text;
                    }
                    this.ConnectionString = builder.ConnectionString;
                    this.backgroundWorkerTest.RunWorkerAsync(0);
                }
                catch (Exception exception)
                {
                    FTLog.Error(exception.Message, this.Name, "comboBoxDBName_SelectedValueChanged()");
                }
            }
        }

        /// <summary>
        /// DialogResult Cancel closes the form when it is shown modally, so the caller sees the
        /// same result as pressing Cancel.
        /// </summary>
        private void buttonFinish_Click(object sender, EventArgs e)
        {
            MessageBox.Show(Resources.msgBoxNoFunctionality);
            base.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// components holds designer-created components and is released only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout and text come from the form's resource file. The Back and Cancel buttons close
        /// the dialog through their DialogResult values of No and Cancel, and every handler above
        /// is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FormNoConfigDB));
            this.panel1 = new Panel();
            this.buttonTest = new Button();
            this.comboBoxDBName = new ComboBox();
            this.textBoxPass = new TextBox();
            this.textBoxUser = new TextBox();
            this.labelDBName = new Label();
            this.labelPass = new Label();
            this.labelUser = new Label();
            this.comboBoxAuthentication = new ComboBox();
            this.labelAuthentication = new Label();
            this.comboBoxIP = new ComboBox();
            this.labelIP = new Label();
            this.comboBoxType = new ComboBox();
            this.labelType = new Label();
            this.labelTop1 = new Label();
            this.buttonFinish = new Button();
            this.buttonBack = new Button();
            this.buttonCancel = new Button();
            this.buttonHelp = new Button();
            this.backgroundWorkerFillServers = new BackgroundWorker();
            this.backgroundWorkerTest = new BackgroundWorker();
            this.tabControl1 = new TabControl();
            this.pictureBox1 = new PictureBox();
            this.panel1.SuspendLayout();
            ((ISupportInitialize) this.pictureBox1).BeginInit();
            base.SuspendLayout();
            this.panel1.BackColor = SystemColors.Window;
            this.panel1.Controls.Add(this.buttonTest);
            this.panel1.Controls.Add(this.comboBoxDBName);
            this.panel1.Controls.Add(this.textBoxPass);
            this.panel1.Controls.Add(this.textBoxUser);
            this.panel1.Controls.Add(this.labelDBName);
            this.panel1.Controls.Add(this.labelPass);
            this.panel1.Controls.Add(this.labelUser);
            this.panel1.Controls.Add(this.comboBoxAuthentication);
            this.panel1.Controls.Add(this.labelAuthentication);
            this.panel1.Controls.Add(this.comboBoxIP);
            this.panel1.Controls.Add(this.labelIP);
            this.panel1.Controls.Add(this.comboBoxType);
            this.panel1.Controls.Add(this.labelType);
            this.panel1.Controls.Add(this.labelTop1);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            resources.ApplyResources(this.buttonTest, "buttonTest");
            this.buttonTest.Name = "buttonTest";
            this.buttonTest.UseVisualStyleBackColor = true;
            this.buttonTest.Click += new EventHandler(this.buttonTest_Click);
            this.comboBoxDBName.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxDBName, "comboBoxDBName");
            this.comboBoxDBName.Name = "comboBoxDBName";
            this.comboBoxDBName.SelectedValueChanged += new EventHandler(this.comboBoxDBName_SelectedValueChanged);
            this.comboBoxDBName.TextChanged += new EventHandler(this.comboBoxDBName_TextChanged);
            resources.ApplyResources(this.textBoxPass, "textBoxPass");
            this.textBoxPass.Name = "textBoxPass";
            resources.ApplyResources(this.textBoxUser, "textBoxUser");
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.TextChanged += new EventHandler(this.textBoxUser_TextChanged);
            resources.ApplyResources(this.labelDBName, "labelDBName");
            this.labelDBName.Name = "labelDBName";
            resources.ApplyResources(this.labelPass, "labelPass");
            this.labelPass.Name = "labelPass";
            resources.ApplyResources(this.labelUser, "labelUser");
            this.labelUser.Name = "labelUser";
            this.comboBoxAuthentication.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxAuthentication.FormattingEnabled = true;
            this.comboBoxAuthentication.Items.AddRange(new object[] { resources.GetString("comboBoxAuthentication.Items"), resources.GetString("comboBoxAuthentication.Items1") });
            resources.ApplyResources(this.comboBoxAuthentication, "comboBoxAuthentication");
            this.comboBoxAuthentication.Name = "comboBoxAuthentication";
            this.comboBoxAuthentication.SelectedIndexChanged += new EventHandler(this.comboBoxAuthentication_SelectedIndexChanged);
            resources.ApplyResources(this.labelAuthentication, "labelAuthentication");
            this.labelAuthentication.Name = "labelAuthentication";
            this.comboBoxIP.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxIP, "comboBoxIP");
            this.comboBoxIP.Name = "comboBoxIP";
            this.comboBoxIP.SelectedValueChanged += new EventHandler(this.comboBoxIP_SelectedValueChanged);
            this.comboBoxIP.TextChanged += new EventHandler(this.comboBoxIP_TextChanged);
            resources.ApplyResources(this.labelIP, "labelIP");
            this.labelIP.Name = "labelIP";
            resources.ApplyResources(this.comboBoxType, "comboBoxType");
            this.comboBoxType.FormattingEnabled = true;
            this.comboBoxType.Items.AddRange(new object[] { resources.GetString("comboBoxType.Items") });
            this.comboBoxType.Name = "comboBoxType";
            resources.ApplyResources(this.labelType, "labelType");
            this.labelType.Name = "labelType";
            resources.ApplyResources(this.labelTop1, "labelTop1");
            this.labelTop1.Name = "labelTop1";
            resources.ApplyResources(this.buttonFinish, "buttonFinish");
            this.buttonFinish.Name = "buttonFinish";
            this.buttonFinish.UseVisualStyleBackColor = true;
            this.buttonFinish.Click += new EventHandler(this.buttonFinish_Click);
            this.buttonBack.DialogResult = DialogResult.No;
            resources.ApplyResources(this.buttonBack, "buttonBack");
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.UseVisualStyleBackColor = true;
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            resources.ApplyResources(this.buttonHelp, "buttonHelp");
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new EventHandler(this.buttonHelp_Click);
            this.backgroundWorkerFillServers.DoWork += new DoWorkEventHandler(this.backgroundWorkerFillServers_DoWork);
            this.backgroundWorkerFillServers.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorkerFillServers_RunWorkerCompleted);
            this.backgroundWorkerTest.DoWork += new DoWorkEventHandler(this.backgroundWorkerTest_DoWork);
            this.backgroundWorkerTest.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.backgroundWorkerTest_RunWorkerCompleted);
            resources.ApplyResources(this.tabControl1, "tabControl1");
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.pictureBox1.Image = Resources.DraraNia_Vertical;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            resources.ApplyResources(this, "$this");
            base.AutoScaleMode = AutoScaleMode.Font;
            base.Controls.Add(this.pictureBox1);
            base.Controls.Add(this.buttonHelp);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.buttonBack);
            base.Controls.Add(this.buttonFinish);
            base.Controls.Add(this.panel1);
            base.Controls.Add(this.tabControl1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "FormNoConfigDB";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.Load += new EventHandler(this.FormNoConfigDB_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((ISupportInitialize) this.pictureBox1).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
