/*
 * Runs a Sync Framework synchronization on a BackgroundWorker thread, forwarding the inner
 * SyncAgent's progress and state events with this agent as sender. At construction, every
 * subscription item's schedule is registered with an FTScheduler. When a schedule fires and the
 * agent is online, the tick becomes an FTSyncParameters request, and StartSynchronization turns
 * that into RunWorkerAsync. OnDoWork stops the scheduler and runs the DoWork handlers; it calls
 * Synchronize only if they produced a result and a remote provider is set. The shared syncState
 * field records progress, and OnRunWorkerCompleted maps its interim states to final ones and
 * reschedules the current schedule.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.ComponentModel;
using Microsoft.Synchronization;
using Microsoft.Synchronization.Data;
using Microsoft.Synchronization.Data.SqlServerCe;

using JaldaRel.Subscriptions;
using JaldaRel.Scheduling;
using JaldaRel.Exceptions;
using JaldaRel.Utils.SystemMonitor;

using Timer = System.Timers.Timer;
using ElapsedEventArgs = System.Timers.ElapsedEventArgs;

namespace JaldaRel.Client.Synchronization
{
    public class FTSyncAgent : BackgroundWorker
    {
        /// <summary>
        /// Starts true, so Scheduler_TimeElapsed ignores every tick until a caller sets Offline to
        /// false.
        /// </summary>
        private bool                offline = true;
        private AutoResetEvent      resetEvent;
        private FTSyncState         syncState;
        private FTException         exception;
        private FTSubscriptions     subscriptions;
        private FTScheduler         scheduler;
        /// <summary>
        /// Holds the argument of the most recent run, set at the start of each OnDoWork call.
        /// </summary>
        private object              argument;
        private SyncAgent           syncAgent;

        public object               Argument { get { return this.argument; } }

        public bool Offline
        {
            get { return this.offline; }
            set { this.offline = value; }
        }

        public SyncConfiguration Configuration
        {
            get { return this.syncAgent.Configuration; }
        }

        public SyncParameterCollection SyncParameters
        {
            get { return this.syncAgent.Configuration.SyncParameters; }
        }

        public SyncTableCollection SyncTables
        {
            get { return this.syncAgent.Configuration.SyncTables; }
        }

        public SyncProvider LocalProvider
        {
            get { return this.syncAgent.LocalProvider; }
            set { this.syncAgent.LocalProvider = value; }
        }

        public SyncProvider RemoteProvider
        {
            get { return this.syncAgent.RemoteProvider; }
            set { this.syncAgent.RemoteProvider = value; }
        }

        public SyncStatistics SyncStatistics
        {
            get { return this.syncAgent.SyncStatistics; }
        }

        public FTSyncState FTSyncState
        {
            get { return this.syncState; }
            set { this.syncState = value; }
        }

        public FTException FTException
        {
            get { return this.exception; }
            set { this.exception = value; }
        }
        
        #region Event
        event EventHandler<SessionProgressEventArgs> sessionProgress;

        /// <summary>
        /// Add and remove lock the agent so that subscribers on different threads do not lose each
        /// other's changes to the backing delegate.
        /// </summary>
        public event EventHandler<SessionProgressEventArgs> SessionProgress
        {
            add { lock (this) sessionProgress += value; }
            remove { lock (this) sessionProgress -= value; }
        }


        event EventHandler<SessionStateChangedEventArgs> sessionStateChanged;

        public event EventHandler<SessionStateChangedEventArgs> SessionStateChanged
        {
            add { lock (this) sessionStateChanged += value; }
            remove { lock (this) sessionStateChanged -= value; }
        }
        #endregion


        /// <summary>
        /// Providers are not set here, so Synchronize is skipped until RemoteProvider is assigned.
        /// The scheduler gets one schedule per subscription item, built from the subscriptions
        /// passed in.
        /// </summary>
        public FTSyncAgent(FTSubscriptions subscriptions)
        {
            this.subscriptions = subscriptions;
            
            this.syncAgent = new SyncAgent();
            this.syncAgent.SessionProgress += new EventHandler<SessionProgressEventArgs>(SyncAgent_SessionProgress);
            this.syncAgent.StateChanged += new EventHandler<SessionStateChangedEventArgs>(SyncAgent_StateChanged);

            this.resetEvent = new AutoResetEvent(false);
            this.WorkerReportsProgress = true;
            this.WorkerSupportsCancellation = true;

            this.scheduler = new FTScheduler();
            this.scheduler.TimeElapsed += new EventHandler<ElapsedEventArgs>(Scheduler_TimeElapsed);
            this.ConfigureScheduler();
        }

        public FTSyncAgent(FTSubscriptions subscriptions, SyncProvider localProvider, SyncProvider remoteProvider) : this(subscriptions)
        {
            this.LocalProvider = localProvider;
            this.RemoteProvider = remoteProvider;
        }

        /// <summary>
        /// The sender is expected to be the FTScheduler whose ScheduledObject is the subscription
        /// item due to run. If the item or its subscription is disabled, the schedule is advanced
        /// and a request without an item is sent, which makes StartSynchronization only restart the
        /// scheduler. Otherwise the item's FolderID and the item itself go into a Scheduled request
        /// that starts the worker.
        /// </summary>
        private void Scheduler_TimeElapsed(object sender, ElapsedEventArgs e)
        {
            if (this.offline) return;

            FTScheduler scheduler = sender as FTScheduler;
            FTSubscriptionItem subItem = scheduler.ScheduledObject as FTSubscriptionItem;
            
            FTSyncParameters parameters;
            if (!subItem.Subscription.Enabled || !subItem.Enabled)
            {
                this.scheduler.CurrentSchedule.Executed = true;
                this.scheduler.SetNextStartTime(this.scheduler.CurrentSchedule, DateTime.Now);

                parameters = new FTSyncParameters(0, FTSyncOption.Scheduled);
            }
            else
            {
                parameters = new FTSyncParameters(subItem.FolderID, FTSyncOption.Scheduled);
                parameters.SubscriptionItem = subItem;
            }
            this.StartSynchronization(parameters);
        }

        /// <summary>
        /// After disposal syncAgent is null, so Reset does nothing from then on.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (this.scheduler != null) this.scheduler.Stop();
            this.resetEvent.Close();

            if (this.syncAgent != null)
            {
                this.syncAgent.Dispose();
                this.syncAgent = null;
            }
        }

        /// <summary>
        /// Re-raises with this agent as sender; the handler is copied to a local so a concurrent
        /// unsubscribe cannot null it between the check and the call.
        /// </summary>
        private void SyncAgent_StateChanged(object sender, SessionStateChangedEventArgs e)
        {
            EventHandler<SessionStateChangedEventArgs> handler = this.sessionStateChanged;
            if (handler != null)
                handler(this, e);
        }

        private void SyncAgent_SessionProgress(object sender, SessionProgressEventArgs e)
        {
            EventHandler<SessionProgressEventArgs> handler = this.sessionProgress;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Empties the parameters and tables and drops the last error, so the next run's DoWork
        /// handlers configure everything from scratch.
        /// </summary>
        public void Reset()
        {
            if (this.syncAgent != null)
            {
                this.syncAgent.Configuration.SyncParameters.Clear();
                this.syncAgent.Configuration.SyncTables.Clear();
                this.exception = null;
            }
        }

        /// <summary>
        /// With no subscriptions nothing is registered. Each item is passed as the scheduled object
        /// that Scheduler_TimeElapsed reads back when its schedule fires.
        /// </summary>
        private void ConfigureScheduler()
        {
            if (this.scheduler == null) return;
            if (this.subscriptions == null || this.subscriptions.Count == 0) return;

            foreach (FTSubscription sub in this.subscriptions.Values)
            {
                foreach (FTSubscriptionItem subItem in sub.SubItems)
                {
                    this.scheduler.AddSchedule(subItem.Schedule, subItem);
                }
            }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Per-run state is reset first, so a run that exits early reports state No with no
            // exception.
            this.exception = null;
            this.syncState = FTSyncState.No;
            this.argument = e.Argument;

            if (e.Argument != null)
            {
                FTSyncParameters parameters = e.Argument as FTSyncParameters;
                if (parameters != null)
                {
                    // A scheduled request without an enabled item returns before the scheduler is
                    // stopped or any handler runs, leaving e.Result null and the run a no-op.
                    if (parameters.SyncOption == FTSyncOption.Scheduled)
                    {
                        if (parameters.SubscriptionItem == null || !parameters.SubscriptionItem.Enabled)
                            return;
                    }
                }
            }

            // Stopped so that no new tick arrives while this run is in progress.
            if (this.scheduler != null) this.scheduler.Stop();
            base.OnDoWork(e);

            // A cancel set by handlers keeps Stopping or Stopped, so completion can report
            // Stopped. Failed is preserved, and any other state becomes Cancelled.
            if (e.Cancel)
            {
                if (this.FTSyncState == FTSyncState.Stopping || this.FTSyncState == FTSyncState.Stopped)
                {
                    return;
                }

                this.syncState = this.syncState == FTSyncState.Failed ? FTSyncState.Failed : FTSyncState.Cancelled;
                return;
            }

            // only the folder the DoWork handlers prepared (their result) is synchronized
            if (this.syncAgent.RemoteProvider == null || e.Result == null) return;

            try
            {
                // Set before Synchronize so that a run finishing without error is turned into
                // Succeeded by OnRunWorkerCompleted.
                this.syncState = FTSyncState.Running;
                this.syncAgent.Synchronize();
            }
            catch (System.Net.WebException exc)
            {
                e.Cancel = true;
                this.exception = new FTException(exc.Message, exc);
                this.syncState = FTSyncState.Failed;
                return;
            }
            catch (Exception exc)
            {
                e.Cancel = true;
                this.exception = new FTException("Synchronization Failed.", exc);
                this.syncState = this.syncState == FTSyncState.Cancelling || this.syncState == FTSyncState.Stopping ? this.syncState : FTSyncState.Failed;
                return;
            }
            finally
            {
                try
                {
                    // The second collection picks up objects released by finalizers run after the
                    // first; any exception here is swallowed so it cannot replace the run's
                    // outcome.
                    GC.Collect(); GC.WaitForPendingFinalizers();
                    GC.Collect(); GC.WaitForPendingFinalizers();
                }
                catch { }
            }

            // A cancel requested while Synchronize was still running marks the run cancelled even
            // though it finished.
            if (this.CancellationPending) e.Cancel = true;
        }

        protected override void OnProgressChanged(ProgressChangedEventArgs e)
        {
            base.OnProgressChanged(e);
        }

        /// <summary>
        /// Runs after OnDoWork and before the RunWorkerCompleted event, so subscribers see only
        /// final states. Example: a normal run leaves Running and not cancelled, which becomes
        /// Succeeded. After StopSynchronization, Stopping survives the cancel check and becomes
        /// Stopped.
        /// </summary>
        protected override void OnRunWorkerCompleted(RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled && this.syncState != FTSyncState.Failed && this.syncState != FTSyncState.Stopping)
            {
                this.syncState = FTSyncState.Cancelled;
            }

            switch (this.syncState)
            {
                case FTSyncState.Cancelling:
                    this.syncState = FTSyncState.Cancelled; break;
                case FTSyncState.Stopping:
                    this.syncState = FTSyncState.Stopped; break;
                case FTSyncState.Running:
                    this.syncState = FTSyncState.Succeeded; break;
                case FTSyncState.No:
                case FTSyncState.Cancelled:
                case FTSyncState.Failed:
                case FTSyncState.Stopped:
                case FTSyncState.Succeeded:
                    break;
                default:                    
                    if (e.Cancelled)
                    {
                        this.syncState = this.syncState == FTSyncState.Failed ? FTSyncState.Failed : FTSyncState.Cancelled;
                    }
                    else
                    {
                        this.syncState = FTSyncState.Succeeded;
                    }
                    break;
            }

            // Whatever the outcome, the current schedule is marked executed and its next start is
            // computed from now.
            if (this.scheduler != null && this.scheduler.CurrentSchedule != null)
            {
                this.scheduler.CurrentSchedule.Executed = true;
                this.scheduler.SetNextStartTime(this.scheduler.CurrentSchedule, DateTime.Now);
            }

            base.OnRunWorkerCompleted(e);
        }

        /// <summary>
        /// Ignored while a run is in progress. Non-scheduled options start the worker directly. A
        /// scheduled request runs directly when the agent is offline or has no scheduler, and
        /// OnDoWork then filters it. Without an item, the request only restarts the scheduler. With
        /// a disabled item, it advances that schedule and restarts the scheduler without running.
        /// </summary>
        public void StartSynchronization(FTSyncParameters parameters)
        {
            if (this.IsBusy) return;

            switch (parameters.SyncOption)
            {
                case FTSyncOption.Scheduled:
                    if (this.IsBusy || this.offline || this.scheduler == null) goto default;
                    if (parameters != null && parameters.SubscriptionItem == null)
                    {
                        this.scheduler.Start();
                        break;
                    }
                    if (!parameters.SubscriptionItem.Enabled)
                    {
                        this.scheduler.CurrentSchedule.Executed = true;
                        this.scheduler.SetNextStartTime(this.scheduler.CurrentSchedule, DateTime.Now);
                        this.scheduler.Start();
                        return;
                    }

                    goto default;
                default:
                    if (!this.IsBusy) this.RunWorkerAsync(parameters);
                    break;
            }
        }

        /// <summary>
        /// Stopping is set before CancelAsync so that OnDoWork and OnRunWorkerCompleted end in
        /// Stopped instead of Cancelled. The scheduler is stopped here and not restarted.
        /// </summary>
        public void StopSynchronization()
        {
            if (this.scheduler != null) this.scheduler.Stop();

            if (this.IsBusy)
            {
                this.syncState = FTSyncState.Stopping;

                // The Outlook provider is told to stop as well, because CancelAsync only sets
                // CancellationPending.
                if (this.LocalProvider is FTOutlookSyncProvider)
                {
                    (this.LocalProvider as FTOutlookSyncProvider).StopSynchronization();
                }

                this.CancelAsync();
                Thread.Sleep(0);
            }
            else
            {
                this.syncState = FTSyncState.Stopped;
            }
        }

        /// <summary>
        /// A null command is ignored. A name already in the collection keeps its earlier value, so
        /// repeated calls never overwrite existing parameters.
        /// </summary>
        public void AddSyncParameters(DbCommand command)
        {
            if (command == null) return;

            SyncParameterCollection dictParams = this.syncAgent.Configuration.SyncParameters;

            // 检查当前活动的执行参数是否在同步参数列表中存在，如果不存在则将其加入
            foreach (DbParameter cmdParam in command.Parameters)
            {
                if(!dictParams.Contains(cmdParam.ParameterName))
                {
                    dictParams.Add(cmdParam.ParameterName, cmdParam.Value);
                }
            }
        }
    }
}
