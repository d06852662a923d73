/*
 * Declares the main synchronization window as a Windows Forms form that also implements
 * IFTIpcClient. It holds the controls the designer creates: the menus, the toolbar, the tray icon
 * and its context menus, the folder list view, the status strip and the tray animation timer. It
 * also holds the state fields the synchronization logic works with: the sync agent, the local
 * provider, the subscription set, an exception, flags, row counters, saved sizes and a pending
 * action with its argument. Designer components are collected in one container so that Dispose can
 * release them together before the form itself is torn down.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using JaldaRel.Client.Controls;
using JaldaRel.Client.Images;
using JaldaRel.Client.Synchronization;
using JaldaRel.Configuration;
using JaldaRel.Data;
using JaldaRel.Exceptions;
using JaldaRel.Interfaces.Subscriptions;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using Microsoft.Win32;

namespace DraraNia
{
    public partial class SyncMainForm : Form, JaldaRel.Utils.SystemMonitor.IFTIpcClient
    {
        /// <summary>
        /// Container the designer uses for components that are not controls; it may stay null,
        /// which Dispose checks before releasing it.
        /// </summary>
        private IContainer components;
        private NotifyIcon trayIcon;
        private ContextMenuStrip mnuSyncTray;
        private ToolStripMenuItem mnuOpenDraraNia;
        private ToolStrip toolStrip;
        private ToolStripButton btnSync;
        private ToolStripButton btnStop;
        private MenuStrip mnuMain;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuActions;
        private ToolStripMenuItem mnuHelp;
        private ToolStripSeparator toolStripSeparator4;
        private ToolStripMenuItem mnuClose;
        private ToolStripMenuItem mnuSynchronizeGroupNow;
        private ToolStripMenuItem mnuSynchronizeAllGroups;
        private ToolStripMenuItem mnuDraraNiaHelp;
        private ToolStripMenuItem mnuAboutDraraNia;
        private ToolStripMenuItem mnuWorkOffline;
        /// <summary>
        /// Fully qualified so the name refers to the Windows Forms timer, whose Tick event is
        /// raised on the UI thread that owns the form.
        /// </summary>
        private System.Windows.Forms.Timer timer_TrayAnimation;
        private ToolStripMenuItem mnuExitDraraNia;
        private ToolStripSeparator toolStripSeparator12;
        private ToolTip toolTip1;
        private ToolStripMenuItem mnuCorporateHelp;
        /// <summary>
        /// The DraraNia.Controls namespace is not imported, so this control type is named in full.
        /// </summary>
        private DraraNia.Controls.FTFolderListView folderList;
        private ColumnHeader columnFolder;
        private ColumnHeader columnStatus;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusText;
        private FTOutlookSmallIcons tsSmallIcons1;
        private ToolStripMenuItem mnuCorporateSite;
        private ToolStripSeparator toolStripSeparator14;
        private ToolStripMenuItem mnuSubscriptionSettings;
        private ToolStripMenuItem mnuStopSynchronization;
        private ToolStripSeparator toolStripMenuItem4;
        private ToolStripMenuItem mnuEnableDisableGroup;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton btnClose;
        private ContextMenuStrip mnuFolderList;
        private ToolStripMenuItem mnuSynchronizeFolderNow;
        private ToolStripMenuItem mnuMarkFolderAsSynchronized;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem mnuOpenFolderInOutlook;
        private ToolStripSeparator toolStripMenuItem2;
        private ToolStripMenuItem mnuShowUpdatedItemsInFolderAsUnread;
        private ToolStripButton btnEmpty;
        private HelpProvider helpProvider1;
        private ToolStripMenuItem mnuAdvanced;
        private ToolStripMenuItem mnuReSynchronizeGroup;
        private ToolStripMenuItem mnuSendErrorLog;
        private ToolStripMenuItem mnuSynchronizeFolderX;
        private ToolStripMenuItem folder2ToolStripMenuItem;
        private ToolStripMenuItem folder3ToolStripMenuItem;
        private ToolStripMenuItem mnuReSynchronizeFolderX;
        private ToolStripMenuItem folder2ToolStripMenuItem1;
        private ToolStripMenuItem folder3ToolStripMenuItem1;
        private ToolStripSeparator groupToolStripMenuItem;
        private ToolStripMenuItem mnuSubscriptionSettings2;
        private ToolStripMenuItem mnuEnableDisableFolder;
        private ToolStripMenuItem mnuDisableGroupX;
        private ToolStripMenuItem mnuWorkOffline1;
        private ToolStripMenuItem mnuSynchronizeNow;
        private ToolStripMenuItem mnuSynchronizeFolderX2;
        private ToolStripMenuItem toolStripMenuItem6;
        private ToolStripMenuItem toolStripMenuItem7;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem mnuSynchronizeAll;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripSeparator mnuHelpSeparator2;
        private ToolStripMenuItem mnuAddSubscriptions;
        private ToolStripMenuItem mnuResynchronizeFolderNow;
        private ToolStripMenuItem mnuExit;
        private ToolStripMenuItem group1ToolStripMenuItem;
        private ToolStripMenuItem mnuReSynchronizeG2;
        private ToolStripMenuItem mnuStopSynchronization2;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripMenuItem mnuActivate;
        private Panel panel1;
        private ToolStripMenuItem mnuOptions;
        private ToolStripMenuItem mnuStartWithWindows;
        private ToolStripMenuItem mnuShowFolderList;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripMenuItem reLoginToolStripMenuItem;
        private ToolStripMenuItem mnuReLogin;
        private ToolStripMenuItem group1ToolStripMenuItem1;
        private ToolStripMenuItem mnuLogOptions;
        private ToolStripMenuItem mnuNoLog;
        private ToolStripMenuItem mnuLogErrors;
        private ToolStripMenuItem mnuLogErrorsAndDetails;
        /// <summary>
        /// These reference fields start as null, so anything that uses them has to run after they
        /// are assigned.
        /// </summary>
        private FTSyncAgent syncAgent;
        private FTOutlookSyncProvider localProvider;
        private FTSubscriptions subscriptions;
        /// <summary>
        /// Holds an FTException instance and starts as null.
        /// </summary>
        private FTException exception;
        /// <summary>
        /// Like the other bool fields below, this starts as false until code sets it.
        /// </summary>
        private bool canStartSynchronization;
        private int delayBeforeStart;
        private bool exit;
        private bool firstSynchronization;
        /// <summary>
        /// Both row counters start at zero.
        /// </summary>
        private int currentRowCount;
        private int totalRowCount;
        /// <summary>
        /// Size fields start as 0 by 0, which equals Size.Empty, until they are assigned.
        /// </summary>
        private Size savedFormSize;
        /// <summary>
        /// The action is paired with an untyped argument object, which must be cast back to
        /// whatever type the action expects.
        /// </summary>
        private PendingAction pendingAction;
        private object pendingActionArgs;
        private string configPath;
        private Size restoreSize;
        private bool inReport;
        /// <summary>
        /// Starts as null, like the other string fields.
        /// </summary>
        private string balloonDescription;

        /// <summary>
        /// Standard dispose pattern: disposing is true on an explicit Dispose call and false when
        /// called from the finalizer, when managed objects must not be touched.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The null check covers a form whose designer never created the container.
            if (disposing && components != null)
            {
                // Releases every component registered in the container in one call.
                components.Dispose();
            }
            // Runs whatever the value of disposing, so the base Form still frees its window handle
            // and child controls; it comes last so the container is released first.
            base.Dispose(disposing);
        }
    }
}
