using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

using System.Drawing.Imaging;
using System.Threading;
using Microsoft.Win32;

using JaldaRel.Configuration;
using JaldaRel.InternetService;
using JaldaRel.Log;
using JaldaRel.Client.Images;

using JaldaRel.Exceptions;

namespace DraraNia
{
    /// <summary>
    /// Startwindow with all functions
    /// </summary>
    public partial class SyncMainForm : Form, JaldaRel.Utils.SystemMonitor.IFTIpcClient
    {

        #region Windows Form Designer generated code
        /// <summary>
        /// Diese Methode ist für die Windows.Forms-Designerunterstützung erforderlich.
        /// Der Inhalt der Methode kann nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SyncMainForm));
            this.trayIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.mnuSyncTray = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuWorkOffline1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuSynchronizeNow = new System.Windows.Forms.ToolStripMenuItem();
            this.group1ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSynchronizeAll = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStopSynchronization2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuOpenDraraNia = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuExitDraraNia = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSynchronizeFolderX2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMain = new System.Windows.Forms.MenuStrip();
            this.mnuFile = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuWorkOffline = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSubscriptionSettings = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuClose = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuExit = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuActions = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSynchronizeGroupNow = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSynchronizeFolderX = new System.Windows.Forms.ToolStripMenuItem();
            this.folder2ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.folder3ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSynchronizeAllGroups = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStopSynchronization = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuEnableDisableGroup = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuDisableGroupX = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAdvanced = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuReSynchronizeGroup = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuReSynchronizeG2 = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuReLogin = new System.Windows.Forms.ToolStripMenuItem();
            this.group1ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAddSubscriptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuStartWithWindows = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuLogOptions = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuNoLog = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuLogErrors = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuLogErrorsAndDetails = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuShowFolderList = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuDraraNiaHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuCorporateSite = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuCorporateHelp = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuSendErrorLog = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuHelpSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuActivate = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuAboutDraraNia = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuReSynchronizeFolderX = new System.Windows.Forms.ToolStripMenuItem();
            this.folder2ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.folder3ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.timer_TrayAnimation = new System.Windows.Forms.Timer(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.mnuFolderList = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuSynchronizeFolderNow = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuResynchronizeFolderNow = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuOpenFolderInOutlook = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuEnableDisableFolder = new System.Windows.Forms.ToolStripMenuItem();
            this.mnuMarkFolderAsSynchronized = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.mnuShowUpdatedItemsInFolderAsUnread = new System.Windows.Forms.ToolStripMenuItem();
            this.groupToolStripMenuItem = new System.Windows.Forms.ToolStripSeparator();
            this.mnuSubscriptionSettings2 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.reLoginToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusText = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStrip = new System.Windows.Forms.ToolStrip();
            this.btnSync = new System.Windows.Forms.ToolStripButton();
            this.btnStop = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.btnEmpty = new System.Windows.Forms.ToolStripButton();
            this.btnClose = new System.Windows.Forms.ToolStripButton();
            this.panel1 = new System.Windows.Forms.Panel();
            this.folderList = new DraraNia.Controls.FTFolderListView();
            this.columnFolder = new System.Windows.Forms.ColumnHeader();
            this.columnStatus = new System.Windows.Forms.ColumnHeader();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.tsSmallIcons1 = new JaldaRel.Client.Images.FTOutlookSmallIcons(this.components);
            this.mnuSyncTray.SuspendLayout();
            this.mnuMain.SuspendLayout();
            this.mnuFolderList.SuspendLayout();
            this.statusStrip.SuspendLayout();
            this.toolStrip.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // trayIcon
            // 
            this.trayIcon.ContextMenuStrip = this.mnuSyncTray;
            resources.ApplyResources(this.trayIcon, "trayIcon");
            this.trayIcon.BalloonTipClicked += new System.EventHandler(this.trayIcon_BalloonTipClicked);
            this.trayIcon.DoubleClick += new System.EventHandler(this.trayIcon_DoubleClick);
            this.trayIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.trayIcon_MouseClick);
            // 
            // mnuSyncTray
            // 
            this.mnuSyncTray.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuWorkOffline1,
            this.toolStripSeparator3,
            this.mnuSynchronizeNow,
            this.mnuSynchronizeAll,
            this.mnuStopSynchronization2,
            this.toolStripSeparator1,
            this.mnuOpenDraraNia,
            this.toolStripSeparator12,
            this.mnuExitDraraNia});
            this.mnuSyncTray.Name = "oshTrayMenu";
            this.helpProvider1.SetShowHelp(this.mnuSyncTray, ((bool)(resources.GetObject("mnuSyncTray.ShowHelp"))));
            resources.ApplyResources(this.mnuSyncTray, "mnuSyncTray");
            // 
            // mnuWorkOffline1
            // 
            this.mnuWorkOffline1.Checked = true;
            this.mnuWorkOffline1.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mnuWorkOffline1.Name = "mnuWorkOffline1";
            resources.ApplyResources(this.mnuWorkOffline1, "mnuWorkOffline1");
            this.mnuWorkOffline1.Click += new System.EventHandler(this.mnuWorkOffline_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            // 
            // mnuSynchronizeNow
            // 
            this.mnuSynchronizeNow.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.group1ToolStripMenuItem});
            this.mnuSynchronizeNow.Name = "mnuSynchronizeNow";
            resources.ApplyResources(this.mnuSynchronizeNow, "mnuSynchronizeNow");
            this.mnuSynchronizeNow.DropDownOpening += new System.EventHandler(this.mnuSynchronizeGroupNow_DropDownOpening);
            // 
            // group1ToolStripMenuItem
            // 
            this.group1ToolStripMenuItem.Name = "group1ToolStripMenuItem";
            resources.ApplyResources(this.group1ToolStripMenuItem, "group1ToolStripMenuItem");
            // 
            // mnuSynchronizeAll
            // 
            this.mnuSynchronizeAll.Name = "mnuSynchronizeAll";
            resources.ApplyResources(this.mnuSynchronizeAll, "mnuSynchronizeAll");
            this.mnuSynchronizeAll.Click += new System.EventHandler(this.mnuSynchronizeAllGroups_Click);
            // 
            // mnuStopSynchronization2
            // 
            this.mnuStopSynchronization2.Name = "mnuStopSynchronization2";
            resources.ApplyResources(this.mnuStopSynchronization2, "mnuStopSynchronization2");
            this.mnuStopSynchronization2.Click += new System.EventHandler(this.mnuStopSynchronization_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // mnuOpenDraraNia
            // 
            resources.ApplyResources(this.mnuOpenDraraNia, "mnuOpenDraraNia");
            this.mnuOpenDraraNia.Name = "mnuOpenDraraNia";
            this.mnuOpenDraraNia.Click += new System.EventHandler(this.mnuOpenDraraNia_Click);
            // 
            // toolStripSeparator12
            // 
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            resources.ApplyResources(this.toolStripSeparator12, "toolStripSeparator12");
            // 
            // mnuExitDraraNia
            // 
            this.mnuExitDraraNia.Name = "mnuExitDraraNia";
            resources.ApplyResources(this.mnuExitDraraNia, "mnuExitDraraNia");
            this.mnuExitDraraNia.Click += new System.EventHandler(this.mnuExitDraraNia_Click);
            // 
            // mnuSynchronizeFolderX2
            // 
            this.mnuSynchronizeFolderX2.Name = "mnuSynchronizeFolderX2";
            resources.ApplyResources(this.mnuSynchronizeFolderX2, "mnuSynchronizeFolderX2");
            // 
            // toolStripMenuItem6
            // 
            this.toolStripMenuItem6.Name = "toolStripMenuItem6";
            resources.ApplyResources(this.toolStripMenuItem6, "toolStripMenuItem6");
            // 
            // toolStripMenuItem7
            // 
            this.toolStripMenuItem7.Name = "toolStripMenuItem7";
            resources.ApplyResources(this.toolStripMenuItem7, "toolStripMenuItem7");
            // 
            // mnuMain
            // 
            this.mnuMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuFile,
            this.mnuActions,
            this.mnuOptions,
            this.mnuHelp});
            resources.ApplyResources(this.mnuMain, "mnuMain");
            this.mnuMain.Name = "mnuMain";
            this.helpProvider1.SetShowHelp(this.mnuMain, ((bool)(resources.GetObject("mnuMain.ShowHelp"))));
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuWorkOffline,
            this.mnuSubscriptionSettings,
            this.toolStripSeparator4,
            this.mnuClose,
            this.mnuExit});
            this.mnuFile.Name = "mnuFile";
            resources.ApplyResources(this.mnuFile, "mnuFile");
            // 
            // mnuWorkOffline
            // 
            this.mnuWorkOffline.Checked = true;
            this.mnuWorkOffline.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mnuWorkOffline.Name = "mnuWorkOffline";
            resources.ApplyResources(this.mnuWorkOffline, "mnuWorkOffline");
            this.mnuWorkOffline.Click += new System.EventHandler(this.mnuWorkOffline_Click);
            // 
            // mnuSubscriptionSettings
            // 
            this.mnuSubscriptionSettings.Name = "mnuSubscriptionSettings";
            resources.ApplyResources(this.mnuSubscriptionSettings, "mnuSubscriptionSettings");
            this.mnuSubscriptionSettings.Click += new System.EventHandler(this.mnuSubscriptionSettings_Click);
            // 
            // toolStripSeparator4
            // 
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
            // 
            // mnuClose
            // 
            this.mnuClose.Name = "mnuClose";
            resources.ApplyResources(this.mnuClose, "mnuClose");
            this.mnuClose.Click += new System.EventHandler(this.mnuClose_Click);
            // 
            // mnuExit
            // 
            this.mnuExit.Name = "mnuExit";
            resources.ApplyResources(this.mnuExit, "mnuExit");
            this.mnuExit.Click += new System.EventHandler(this.mnuExitDraraNia_Click);
            // 
            // mnuActions
            // 
            this.mnuActions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuSynchronizeGroupNow,
            this.mnuSynchronizeAllGroups,
            this.mnuStopSynchronization,
            this.toolStripMenuItem4,
            this.mnuEnableDisableGroup,
            this.mnuAdvanced});
            this.mnuActions.Name = "mnuActions";
            resources.ApplyResources(this.mnuActions, "mnuActions");
            // 
            // mnuSynchronizeGroupNow
            // 
            this.mnuSynchronizeGroupNow.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuSynchronizeFolderX,
            this.folder2ToolStripMenuItem,
            this.folder3ToolStripMenuItem});
            this.mnuSynchronizeGroupNow.Name = "mnuSynchronizeGroupNow";
            resources.ApplyResources(this.mnuSynchronizeGroupNow, "mnuSynchronizeGroupNow");
            this.mnuSynchronizeGroupNow.DropDownOpening += new System.EventHandler(this.mnuSynchronizeGroupNow_DropDownOpening);
            // 
            // mnuSynchronizeFolderX
            // 
            this.mnuSynchronizeFolderX.Name = "mnuSynchronizeFolderX";
            resources.ApplyResources(this.mnuSynchronizeFolderX, "mnuSynchronizeFolderX");
            // 
            // folder2ToolStripMenuItem
            // 
            this.folder2ToolStripMenuItem.Name = "folder2ToolStripMenuItem";
            resources.ApplyResources(this.folder2ToolStripMenuItem, "folder2ToolStripMenuItem");
            // 
            // folder3ToolStripMenuItem
            // 
            this.folder3ToolStripMenuItem.Name = "folder3ToolStripMenuItem";
            resources.ApplyResources(this.folder3ToolStripMenuItem, "folder3ToolStripMenuItem");
            // 
            // mnuSynchronizeAllGroups
            // 
            this.mnuSynchronizeAllGroups.Name = "mnuSynchronizeAllGroups";
            resources.ApplyResources(this.mnuSynchronizeAllGroups, "mnuSynchronizeAllGroups");
            this.mnuSynchronizeAllGroups.Click += new System.EventHandler(this.mnuSynchronizeAllGroups_Click);
            // 
            // mnuStopSynchronization
            // 
            this.mnuStopSynchronization.Name = "mnuStopSynchronization";
            resources.ApplyResources(this.mnuStopSynchronization, "mnuStopSynchronization");
            this.mnuStopSynchronization.Click += new System.EventHandler(this.mnuStopSynchronization_Click);
            // 
            // toolStripMenuItem4
            // 
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            resources.ApplyResources(this.toolStripMenuItem4, "toolStripMenuItem4");
            // 
            // mnuEnableDisableGroup
            // 
            this.mnuEnableDisableGroup.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuDisableGroupX});
            this.mnuEnableDisableGroup.Name = "mnuEnableDisableGroup";
            resources.ApplyResources(this.mnuEnableDisableGroup, "mnuEnableDisableGroup");
            this.mnuEnableDisableGroup.DropDownOpening += new System.EventHandler(this.mnuEnableDisableGroup_DropDownOpening);
            // 
            // mnuDisableGroupX
            // 
            this.mnuDisableGroupX.Name = "mnuDisableGroupX";
            resources.ApplyResources(this.mnuDisableGroupX, "mnuDisableGroupX");
            // 
            // mnuAdvanced
            // 
            this.mnuAdvanced.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuReSynchronizeGroup,
            this.mnuReLogin,
            this.mnuAddSubscriptions});
            this.mnuAdvanced.Name = "mnuAdvanced";
            resources.ApplyResources(this.mnuAdvanced, "mnuAdvanced");
            // 
            // mnuReSynchronizeGroup
            // 
            this.mnuReSynchronizeGroup.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuReSynchronizeG2});
            this.mnuReSynchronizeGroup.Name = "mnuReSynchronizeGroup";
            resources.ApplyResources(this.mnuReSynchronizeGroup, "mnuReSynchronizeGroup");
            this.mnuReSynchronizeGroup.DropDownOpening += new System.EventHandler(this.mnuReSynchronizeGroup_DropDownOpening);
            // 
            // mnuReSynchronizeG2
            // 
            this.mnuReSynchronizeG2.Name = "mnuReSynchronizeG2";
            resources.ApplyResources(this.mnuReSynchronizeG2, "mnuReSynchronizeG2");
            // 
            // mnuReLogin
            // 
            this.mnuReLogin.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.group1ToolStripMenuItem1});
            this.mnuReLogin.Name = "mnuReLogin";
            resources.ApplyResources(this.mnuReLogin, "mnuReLogin");
            this.mnuReLogin.DropDownOpening += new System.EventHandler(this.mnuReLogin_DropDownOpening);
            this.mnuReLogin.Click += new System.EventHandler(this.mnuReLogin_Click);
            // 
            // group1ToolStripMenuItem1
            // 
            this.group1ToolStripMenuItem1.Name = "group1ToolStripMenuItem1";
            resources.ApplyResources(this.group1ToolStripMenuItem1, "group1ToolStripMenuItem1");
            // 
            // mnuAddSubscriptions
            // 
            this.mnuAddSubscriptions.Name = "mnuAddSubscriptions";
            resources.ApplyResources(this.mnuAddSubscriptions, "mnuAddSubscriptions");
            this.mnuAddSubscriptions.Click += new System.EventHandler(this.mnuAddSubscriptions_Click);
            // 
            // mnuOptions
            // 
            this.mnuOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuStartWithWindows,
            this.mnuLogOptions,
            this.mnuShowFolderList});
            this.mnuOptions.Name = "mnuOptions";
            resources.ApplyResources(this.mnuOptions, "mnuOptions");
            // 
            // mnuStartWithWindows
            // 
            this.mnuStartWithWindows.Name = "mnuStartWithWindows";
            resources.ApplyResources(this.mnuStartWithWindows, "mnuStartWithWindows");
            this.mnuStartWithWindows.Click += new System.EventHandler(this.mnuStartWithWindows_Click);
            // 
            // mnuLogOptions
            // 
            this.mnuLogOptions.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuNoLog,
            this.mnuLogErrors,
            this.mnuLogErrorsAndDetails});
            this.mnuLogOptions.Name = "mnuLogOptions";
            resources.ApplyResources(this.mnuLogOptions, "mnuLogOptions");
            this.mnuLogOptions.DropDownOpening += new System.EventHandler(this.mnuLogOptions_DropDownOpening);
            // 
            // mnuNoLog
            // 
            this.mnuNoLog.Name = "mnuNoLog";
            resources.ApplyResources(this.mnuNoLog, "mnuNoLog");
            this.mnuNoLog.Click += new System.EventHandler(this.mnuNoLog_Click);
            // 
            // mnuLogErrors
            // 
            this.mnuLogErrors.Name = "mnuLogErrors";
            resources.ApplyResources(this.mnuLogErrors, "mnuLogErrors");
            this.mnuLogErrors.Click += new System.EventHandler(this.mnuLogErrors_Click);
            // 
            // mnuLogErrorsAndDetails
            // 
            this.mnuLogErrorsAndDetails.Name = "mnuLogErrorsAndDetails";
            resources.ApplyResources(this.mnuLogErrorsAndDetails, "mnuLogErrorsAndDetails");
            this.mnuLogErrorsAndDetails.Click += new System.EventHandler(this.mnuLogErrorsAndDetails_Click);
            // 
            // mnuShowFolderList
            // 
            this.mnuShowFolderList.Checked = true;
            this.mnuShowFolderList.CheckOnClick = true;
            this.mnuShowFolderList.CheckState = System.Windows.Forms.CheckState.Checked;
            this.mnuShowFolderList.Name = "mnuShowFolderList";
            resources.ApplyResources(this.mnuShowFolderList, "mnuShowFolderList");
            this.mnuShowFolderList.Click += new System.EventHandler(this.mnuShowFolderList_Click);
            // 
            // mnuHelp
            // 
            this.mnuHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuDraraNiaHelp,
            this.toolStripSeparator14,
            this.mnuCorporateSite,
            this.mnuCorporateHelp,
            this.mnuSendErrorLog,
            this.mnuHelpSeparator2,
            this.mnuActivate,
            this.mnuAboutDraraNia});
            this.mnuHelp.Name = "mnuHelp";
            resources.ApplyResources(this.mnuHelp, "mnuHelp");
            // 
            // mnuDraraNiaHelp
            // 
            this.mnuDraraNiaHelp.Name = "mnuDraraNiaHelp";
            resources.ApplyResources(this.mnuDraraNiaHelp, "mnuDraraNiaHelp");
            this.mnuDraraNiaHelp.Click += new System.EventHandler(this.mnuDraraNiaHelp_Click);
            // 
            // toolStripSeparator14
            // 
            this.toolStripSeparator14.Name = "toolStripSeparator14";
            resources.ApplyResources(this.toolStripSeparator14, "toolStripSeparator14");
            // 
            // mnuCorporateSite
            // 
            this.mnuCorporateSite.Name = "mnuCorporateSite";
            resources.ApplyResources(this.mnuCorporateSite, "mnuCorporateSite");
            this.mnuCorporateSite.Click += new System.EventHandler(this.mnuCorporateSite_Click);
            // 
            // mnuCorporateHelp
            // 
            this.mnuCorporateHelp.Name = "mnuCorporateHelp";
            resources.ApplyResources(this.mnuCorporateHelp, "mnuCorporateHelp");
            this.mnuCorporateHelp.Click += new System.EventHandler(this.mnuCorporateHelp_Click);
            // 
            // mnuSendErrorLog
            // 
            this.mnuSendErrorLog.Name = "mnuSendErrorLog";
            resources.ApplyResources(this.mnuSendErrorLog, "mnuSendErrorLog");
            this.mnuSendErrorLog.Click += new System.EventHandler(this.mnuSendErrorLog_Click);
            // 
            // mnuHelpSeparator2
            // 
            this.mnuHelpSeparator2.Name = "mnuHelpSeparator2";
            resources.ApplyResources(this.mnuHelpSeparator2, "mnuHelpSeparator2");
            // 
            // mnuActivate
            // 
            this.mnuActivate.Name = "mnuActivate";
            resources.ApplyResources(this.mnuActivate, "mnuActivate");
            this.mnuActivate.Click += new System.EventHandler(this.mnuActivate_Click);
            // 
            // mnuAboutDraraNia
            // 
            this.mnuAboutDraraNia.Name = "mnuAboutDraraNia";
            resources.ApplyResources(this.mnuAboutDraraNia, "mnuAboutDraraNia");
            this.mnuAboutDraraNia.Click += new System.EventHandler(this.mnuAboutDraraNia_Click);
            // 
            // mnuReSynchronizeFolderX
            // 
            this.mnuReSynchronizeFolderX.Name = "mnuReSynchronizeFolderX";
            resources.ApplyResources(this.mnuReSynchronizeFolderX, "mnuReSynchronizeFolderX");
            // 
            // folder2ToolStripMenuItem1
            // 
            this.folder2ToolStripMenuItem1.Name = "folder2ToolStripMenuItem1";
            resources.ApplyResources(this.folder2ToolStripMenuItem1, "folder2ToolStripMenuItem1");
            // 
            // folder3ToolStripMenuItem1
            // 
            this.folder3ToolStripMenuItem1.Name = "folder3ToolStripMenuItem1";
            resources.ApplyResources(this.folder3ToolStripMenuItem1, "folder3ToolStripMenuItem1");
            // 
            // timer_TrayAnimation
            // 
            this.timer_TrayAnimation.Interval = 500;
            this.timer_TrayAnimation.Tick += new System.EventHandler(this.timer_TrayAnimation_Tick);
            // 
            // mnuFolderList
            // 
            this.mnuFolderList.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuSynchronizeFolderNow,
            this.mnuResynchronizeFolderNow,
            this.toolStripSeparator5,
            this.mnuOpenFolderInOutlook,
            this.toolStripMenuItem2,
            this.mnuEnableDisableFolder,
            this.mnuMarkFolderAsSynchronized,
            this.toolStripMenuItem1,
            this.mnuShowUpdatedItemsInFolderAsUnread,
            this.groupToolStripMenuItem,
            this.mnuSubscriptionSettings2,
            this.toolStripSeparator6,
            this.reLoginToolStripMenuItem});
            this.mnuFolderList.Name = "mnuFolderList";
            this.helpProvider1.SetShowHelp(this.mnuFolderList, ((bool)(resources.GetObject("mnuFolderList.ShowHelp"))));
            resources.ApplyResources(this.mnuFolderList, "mnuFolderList");
            this.mnuFolderList.Opening += new System.ComponentModel.CancelEventHandler(this.mnuFolderList_Opening);
            // 
            // mnuSynchronizeFolderNow
            // 
            this.mnuSynchronizeFolderNow.Name = "mnuSynchronizeFolderNow";
            resources.ApplyResources(this.mnuSynchronizeFolderNow, "mnuSynchronizeFolderNow");
            this.mnuSynchronizeFolderNow.Click += new System.EventHandler(this.mnuSynchronizeFolderNow_Click);
            // 
            // mnuResynchronizeFolderNow
            // 
            this.mnuResynchronizeFolderNow.Name = "mnuResynchronizeFolderNow";
            resources.ApplyResources(this.mnuResynchronizeFolderNow, "mnuResynchronizeFolderNow");
            this.mnuResynchronizeFolderNow.Click += new System.EventHandler(this.mnuReSynchronizeFolderNow_Click);
            // 
            // toolStripSeparator5
            // 
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            resources.ApplyResources(this.toolStripSeparator5, "toolStripSeparator5");
            // 
            // mnuOpenFolderInOutlook
            // 
            this.mnuOpenFolderInOutlook.Name = "mnuOpenFolderInOutlook";
            resources.ApplyResources(this.mnuOpenFolderInOutlook, "mnuOpenFolderInOutlook");
            this.mnuOpenFolderInOutlook.Click += new System.EventHandler(this.mnuOpenFolderInOutlook_Click);
            // 
            // toolStripMenuItem2
            // 
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            // 
            // mnuEnableDisableFolder
            // 
            this.mnuEnableDisableFolder.Name = "mnuEnableDisableFolder";
            resources.ApplyResources(this.mnuEnableDisableFolder, "mnuEnableDisableFolder");
            this.mnuEnableDisableFolder.Click += new System.EventHandler(this.mnuEnableDisableFolder_Click);
            // 
            // mnuMarkFolderAsSynchronized
            // 
            this.mnuMarkFolderAsSynchronized.Name = "mnuMarkFolderAsSynchronized";
            resources.ApplyResources(this.mnuMarkFolderAsSynchronized, "mnuMarkFolderAsSynchronized");
            this.mnuMarkFolderAsSynchronized.Click += new System.EventHandler(this.mnuMarkFolderAsSynchronized_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            // 
            // mnuShowUpdatedItemsInFolderAsUnread
            // 
            this.mnuShowUpdatedItemsInFolderAsUnread.Name = "mnuShowUpdatedItemsInFolderAsUnread";
            resources.ApplyResources(this.mnuShowUpdatedItemsInFolderAsUnread, "mnuShowUpdatedItemsInFolderAsUnread");
            this.mnuShowUpdatedItemsInFolderAsUnread.Click += new System.EventHandler(this.mnuShowUpdatedItemsInFolderAsUnread_Click);
            // 
            // groupToolStripMenuItem
            // 
            this.groupToolStripMenuItem.Name = "groupToolStripMenuItem";
            resources.ApplyResources(this.groupToolStripMenuItem, "groupToolStripMenuItem");
            // 
            // mnuSubscriptionSettings2
            // 
            this.mnuSubscriptionSettings2.Name = "mnuSubscriptionSettings2";
            resources.ApplyResources(this.mnuSubscriptionSettings2, "mnuSubscriptionSettings2");
            this.mnuSubscriptionSettings2.Click += new System.EventHandler(this.mnuSubscriptionSettings_Click);
            // 
            // toolStripSeparator6
            // 
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            resources.ApplyResources(this.toolStripSeparator6, "toolStripSeparator6");
            // 
            // reLoginToolStripMenuItem
            // 
            this.reLoginToolStripMenuItem.Name = "reLoginToolStripMenuItem";
            resources.ApplyResources(this.reLoginToolStripMenuItem, "reLoginToolStripMenuItem");
            this.reLoginToolStripMenuItem.Click += new System.EventHandler(this.reLoginToolStripMenuItem_Click);
            // 
            // statusStrip
            // 
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusText});
            resources.ApplyResources(this.statusStrip, "statusStrip");
            this.statusStrip.Name = "statusStrip";
            this.helpProvider1.SetShowHelp(this.statusStrip, ((bool)(resources.GetObject("statusStrip.ShowHelp"))));
            // 
            // statusText
            // 
            this.statusText.Name = "statusText";
            resources.ApplyResources(this.statusText, "statusText");
            // 
            // toolStrip
            // 
            resources.ApplyResources(this.toolStrip, "toolStrip");
            this.toolStrip.BackgroundImage = global::DraraNia.Properties.Resources.DraraNia_Horizontal;
            this.toolStrip.GripMargin = new System.Windows.Forms.Padding(4);
            this.toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.btnSync,
            this.btnStop,
            this.toolStripSeparator2,
            this.btnEmpty,
            this.btnClose});
            this.toolStrip.Name = "toolStrip";
            this.toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.helpProvider1.SetShowHelp(this.toolStrip, ((bool)(resources.GetObject("toolStrip.ShowHelp"))));
            // 
            // btnSync
            // 
            resources.ApplyResources(this.btnSync, "btnSync");
            this.btnSync.Image = global::DraraNia.Properties.Resources.Sync;
            this.btnSync.Margin = new System.Windows.Forms.Padding(0);
            this.btnSync.Name = "btnSync";
            this.btnSync.Click += new System.EventHandler(this.btnSync_Click);
            // 
            // btnStop
            // 
            resources.ApplyResources(this.btnStop, "btnStop");
            this.btnStop.Image = global::DraraNia.Properties.Resources.Close;
            this.btnStop.Margin = new System.Windows.Forms.Padding(0);
            this.btnStop.Name = "btnStop";
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            // 
            // btnEmpty
            // 
            resources.ApplyResources(this.btnEmpty, "btnEmpty");
            this.btnEmpty.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.btnEmpty.Name = "btnEmpty";
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Image = global::DraraNia.Properties.Resources.Stop;
            this.btnClose.Name = "btnClose";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.folderList);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            this.helpProvider1.SetShowHelp(this.panel1, ((bool)(resources.GetObject("panel1.ShowHelp"))));
            // 
            // folderList
            // 
            this.folderList.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.folderList.CausesValidation = false;
            this.folderList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnFolder,
            this.columnStatus});
            this.folderList.ContextMenuStrip = this.mnuFolderList;
            resources.ApplyResources(this.folderList, "folderList");
            this.folderList.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            ((System.Windows.Forms.ListViewGroup)(resources.GetObject("folderList.Groups"))),
            ((System.Windows.Forms.ListViewGroup)(resources.GetObject("folderList.Groups1")))});
            this.folderList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.folderList.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("folderList.Items"))),
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("folderList.Items1"))),
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("folderList.Items2"))),
            ((System.Windows.Forms.ListViewItem)(resources.GetObject("folderList.Items3")))});
            this.folderList.MultiSelect = false;
            this.folderList.Name = "folderList";
            this.folderList.OwnerDraw = true;
            this.folderList.ProgressBarColumnIndex = 1;
            this.helpProvider1.SetShowHelp(this.folderList, ((bool)(resources.GetObject("folderList.ShowHelp"))));
            this.folderList.ShowItemToolTips = true;
            this.folderList.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.folderList.SynchFolderID = 0;
            this.folderList.UseCompatibleStateImageBehavior = false;
            this.folderList.View = System.Windows.Forms.View.Details;
            this.folderList.ItemActivate += new System.EventHandler(this.folderList_ItemActivate);
            this.folderList.SelectedIndexChanged += new System.EventHandler(this.folderList_SelectedIndexChanged);
            this.folderList.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.folderList_ItemSelectionChanged);
            // 
            // columnFolder
            // 
            resources.ApplyResources(this.columnFolder, "columnFolder");
            // 
            // columnStatus
            // 
            resources.ApplyResources(this.columnStatus, "columnStatus");
            // 
            // SyncMainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.toolStrip);
            this.Controls.Add(this.mnuMain);
            this.DoubleBuffered = true;
            this.HelpButton = true;
            this.KeyPreview = true;
            this.MainMenuStrip = this.mnuMain;
            this.Name = "SyncMainForm";
            this.helpProvider1.SetShowHelp(this, ((bool)(resources.GetObject("$this.ShowHelp"))));
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Deactivate += new System.EventHandler(this.Form_Deactivate);
            this.Load += new System.EventHandler(this.Form_Load);
            this.Shown += new System.EventHandler(this.Form_Shown);
            this.Activated += new System.EventHandler(this.Form_Activated);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form_FormClosing);
            this.Resize += new System.EventHandler(this.Form_Resize);
            this.mnuSyncTray.ResumeLayout(false);
            this.mnuMain.ResumeLayout(false);
            this.mnuMain.PerformLayout();
            this.mnuFolderList.ResumeLayout(false);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            this.toolStrip.ResumeLayout(false);
            this.toolStrip.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

    }
}
