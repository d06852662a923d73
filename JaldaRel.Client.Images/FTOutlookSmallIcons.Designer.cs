namespace JaldaRel.Client.Images
{
    using System.ComponentModel;
    using System.Windows.Forms;

    /// <summary>
    /// Outlook 16x16 icons.
    /// </summary>
    public class FTOutlookSmallIcons : Component
    {
        #region Member Variables

        private IContainer components;
        private ImageList imageList1;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the image list.
        /// </summary>
        /// <value>The image list.</value>
        public ImageList ImageList
        {
            get
            {
                return this.imageList1;
            }

            set
            {
                this.imageList1 = value;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FTOutlookSmallIcons"/> class.
        /// </summary>
        public FTOutlookSmallIcons()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FTOutlookSmallIcons"/> class.
        /// </summary>
        /// <param name="container">The IContainer object containing a collection of Windows Forms components.</param>
        public FTOutlookSmallIcons(IContainer container)
        {
            // Required for Windows.Forms Class Composition Designer support
            container.Add(this);

            this.InitializeComponent();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the index of the image.
        /// </summary>
        /// <param name="messageClass">The message class.</param>
        /// <returns>The image index. If there is not a corresponding icons returs 7.</returns>
        public static int GetImageIndex(string messageClass)
        {
            switch (messageClass)
            {
                case "IPF.Contact":
                case "IPM.Contact":
                    return 2;
                case "IPF.Appointment":
                case "IPM.Appointment":
                    return 1;
                case "IPF.Journal":
                case "IPM.Journal":
                    return 4;
                case "IPF.Post":
                case "IPM.Post":
                    return 0;
                case "IPF.StickyNote":
                case "IPM.StickyNote":
                    return 5;
                case "IPF.Task":
                case "IPM.Task":
                    return 3;
                default:
                    return 7;
            }
        }

        /// <summary>
        /// Realese unmanaged unmanaged resources.
        /// </summary>
        /// <param name="disposing">True or False to relase managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FTOutlookSmallIcons));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "inbox.ico");
            this.imageList1.Images.SetKeyName(1, "calendar.ico");
            this.imageList1.Images.SetKeyName(2, "contacts.ico");
            this.imageList1.Images.SetKeyName(3, "tasks.ico");
            this.imageList1.Images.SetKeyName(4, "journal.ico");
            this.imageList1.Images.SetKeyName(5, "notes.ico");
            this.imageList1.Images.SetKeyName(6, "sent_items.ico");
            this.imageList1.Images.SetKeyName(7, "folder.ico");
            this.imageList1.Images.SetKeyName(8, "deleted_items.ico");
            this.imageList1.Images.SetKeyName(9, "pst.bmp");
            this.imageList1.Images.SetKeyName(10, "drafts.ico");
            this.imageList1.Images.SetKeyName(11, "junkEmail.ico");
            this.imageList1.Images.SetKeyName(12, "inbox_shared.ico");
            this.imageList1.Images.SetKeyName(13, "outbox.ico");
            this.imageList1.Images.SetKeyName(14, "search_folders.ico");
            this.imageList1.Images.SetKeyName(15, "calendar_shared.ico");
            this.imageList1.Images.SetKeyName(16, "contacts_shared.ico");
            this.imageList1.Images.SetKeyName(17, "deleted_items_shared.bmp");
            this.imageList1.Images.SetKeyName(18, "drafts_shared.ico");
            this.imageList1.Images.SetKeyName(19, "folder_shared.ico");
            this.imageList1.Images.SetKeyName(20, "journal_shared.bmp");
            this.imageList1.Images.SetKeyName(21, "junkEmail_shared.bmp");
            this.imageList1.Images.SetKeyName(22, "notes_shared.bmp");
            this.imageList1.Images.SetKeyName(23, "outbox_shared.bmp");
            this.imageList1.Images.SetKeyName(24, "search_folders_shared.bmp");
            this.imageList1.Images.SetKeyName(25, "sent_items_shared.ico");
            this.imageList1.Images.SetKeyName(26, "tasks_shared.ico");
            this.imageList1.Images.SetKeyName(27, "sharedUse.bmp");
        }

        #endregion
    }
}
