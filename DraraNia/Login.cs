/*
 * Asks for the user name, password and domain that a subscription's server needs. The caller
 * fills UserName and the Subscription line, reads the answers after OK, and itself saves them
 * when RememberMe is ticked.
 */
namespace DraraNia {
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// A fixed-size dialog where OK and Cancel set DialogResult and are also AcceptButton and
    /// CancelButton, so Enter returns OK and Escape returns Cancel from ShowDialog without any
    /// click handlers.
    /// </summary>
    public class Login : Form
    {
        private IContainer components;
        private Label labelSubscription;
        private Label labelUserName;
        private TextBox textBoxUserName;
        private Label labelPassword;
        private TextBox textBoxPassword;
        private Label labelDomain;
        private TextBox textBoxDomain;
        private CheckBox checkBoxRememberMe;
        private Button buttonOK;
        private Button buttonCancel;

        public Login()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Reads and writes the text box itself, so a name set before showing appears prefilled and
        /// the user's edits are what is read back after OK.
        /// </summary>
        public string UserName
        {
            get { return this.textBoxUserName.Text; }
            set { this.textBoxUserName.Text = value; }
        }

        /// <summary>
        /// Password and Domain are read-only and nothing here fills them, so a new dialog always
        /// opens with both boxes empty.
        /// </summary>
        public string Password
        {
            get { return this.textBoxPassword.Text; }
        }

        public string Domain
        {
            get { return this.textBoxDomain.Text; }
        }

        /// <summary>
        /// Setting it before showing presets the tick box; reading it after OK gives the user's
        /// choice.
        /// </summary>
        public bool RememberMe
        {
            get { return this.checkBoxRememberMe.Checked; }
            set { this.checkBoxRememberMe.Checked = value; }
        }

        /// <summary>
        /// The line above the inputs that names the subscription.
        /// </summary>
        public string Subscription
        {
            set { this.labelSubscription.Text = value; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The fixed 300-pixel label with AutoEllipsis cuts a long subscription name with an
        /// ellipsis instead of widening the dialog; each &amp; in a caption makes Alt plus that
        /// letter move focus to the control after it in tab order.
        /// </summary>
        private void InitializeComponent()
        {
            this.labelSubscription = new Label();
            this.labelUserName = new Label();
            this.textBoxUserName = new TextBox();
            this.labelPassword = new Label();
            this.textBoxPassword = new TextBox();
            this.labelDomain = new Label();
            this.textBoxDomain = new TextBox();
            this.checkBoxRememberMe = new CheckBox();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            base.SuspendLayout();
            this.labelSubscription.AutoEllipsis = true;
            this.labelSubscription.Location = new Point(12, 12);
            this.labelSubscription.Name = "labelSubscription";
            this.labelSubscription.Size = new Size(300, 20);
            this.labelSubscription.TabIndex = 0;
            this.labelUserName.AutoSize = true;
            this.labelUserName.Location = new Point(12, 45);
            this.labelUserName.Name = "labelUserName";
            this.labelUserName.TabIndex = 1;
            this.labelUserName.Text = "&User name:";
            this.textBoxUserName.Location = new Point(100, 42);
            this.textBoxUserName.Name = "textBoxUserName";
            this.textBoxUserName.Size = new Size(212, 20);
            this.textBoxUserName.TabIndex = 2;
            this.labelPassword.AutoSize = true;
            this.labelPassword.Location = new Point(12, 73);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.TabIndex = 3;
            this.labelPassword.Text = "&Password:";
            this.textBoxPassword.Location = new Point(100, 70);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new Size(212, 20);
            this.textBoxPassword.TabIndex = 4;
            this.labelDomain.AutoSize = true;
            this.labelDomain.Location = new Point(12, 101);
            this.labelDomain.Name = "labelDomain";
            this.labelDomain.TabIndex = 5;
            this.labelDomain.Text = "&Domain:";
            this.textBoxDomain.Location = new Point(100, 98);
            this.textBoxDomain.Name = "textBoxDomain";
            this.textBoxDomain.Size = new Size(212, 20);
            this.textBoxDomain.TabIndex = 6;
            this.checkBoxRememberMe.AutoSize = true;
            this.checkBoxRememberMe.Location = new Point(100, 126);
            this.checkBoxRememberMe.Name = "checkBoxRememberMe";
            this.checkBoxRememberMe.TabIndex = 7;
            this.checkBoxRememberMe.Text = "&Remember me";
            this.checkBoxRememberMe.UseVisualStyleBackColor = true;
            this.buttonOK.DialogResult = DialogResult.OK;
            this.buttonOK.Location = new Point(156, 158);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 25);
            this.buttonOK.TabIndex = 8;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(237, 158);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 25);
            this.buttonCancel.TabIndex = 9;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            base.AcceptButton = this.buttonOK;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.CancelButton = this.buttonCancel;
            base.ClientSize = new Size(324, 195);
            base.Controls.Add(this.buttonCancel);
            base.Controls.Add(this.buttonOK);
            base.Controls.Add(this.checkBoxRememberMe);
            base.Controls.Add(this.textBoxDomain);
            base.Controls.Add(this.labelDomain);
            base.Controls.Add(this.textBoxPassword);
            base.Controls.Add(this.labelPassword);
            base.Controls.Add(this.textBoxUserName);
            base.Controls.Add(this.labelUserName);
            base.Controls.Add(this.labelSubscription);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.MaximizeBox = false;
            base.MinimizeBox = false;
            base.Name = "Login";
            base.ShowIcon = false;
            base.ShowInTaskbar = false;
            base.Text = "DraraNia – Log in";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
