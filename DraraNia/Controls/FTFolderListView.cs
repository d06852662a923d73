using System.Windows.Forms;
using JaldaRel.Client.Controls;

namespace DraraNia.Controls
{
    /// <summary>
    /// The main window's folder list: one FTListViewItem per subscription item, whose ItemData is
    /// the folder id, with the status and progress bar in the progress column.
    /// </summary>
    public class FTFolderListView : FTListView
    {
        private int synchFolderID = 0;
        /// <summary>
        /// Id of the folder being synchronized.
        /// </summary>
        [System.ComponentModel.Category("Data")]
        public int SynchFolderID
        {
            get { return this.synchFolderID; }
            set { this.synchFolderID = value; }
        }

        /// <summary>
        /// The item whose ItemData is the folder id, or null.
        /// </summary>
        public FTListViewItem GetItem(int folderID)
        {
            foreach (ListViewItem listItem in this.Items)
            {
                FTListViewItem item = listItem as FTListViewItem;
                if (item != null && item.ItemData is int && (int)item.ItemData == folderID)
                {
                    return item;
                }
            }
            return null;
        }

        public void SetProgress(int folderID, string status)
        {
            FTListViewItem item = GetItem(folderID);
            if (item != null)
            {
                item.SetProgress(status);
            }
        }

        public void SetProgress(int folderID, string status, int count, int total)
        {
            FTListViewItem item = GetItem(folderID);
            if (item != null)
            {
                item.SetProgress(status, count, total);
            }
        }

        /// <summary>
        /// Blanks the status of every folder.
        /// </summary>
        public void ClearStatuses()
        {
            foreach (ListViewItem listItem in this.Items)
            {
                FTListViewItem item = listItem as FTListViewItem;
                if (item != null)
                {
                    item.SetProgress("");
                }
            }
        }
    }
}
