using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlServerCe;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;

namespace JaldaRel.Client.Synchronization
{
	/// <summary>
	/// Event arguments for getting schema information from the database.
	/// </summary>
	public class FTGettingSchemaEventArgs : EventArgs
	{
		private Collection<string> tableNames;
		private SyncSchema syncSchema;
		private SyncSession syncSession;

		public Collection<string> TableNames
		{
			get { return this.tableNames; }
		}

		public SyncSchema Schema
		{
			get { return this.syncSchema; }
			set { this.syncSchema = value; }
		}

		public SyncSession Session
		{
			get { return this.syncSession; }
		}

		/// <param name="tableNames">List of tables to get schema for.</param>
		/// <param name="syncSession">Contains information about the current session.</param>
		public FTGettingSchemaEventArgs(Collection<string> tableNames, SyncSession syncSession)
		{
			this.tableNames = tableNames;
			this.syncSession = syncSession;
		} 
	}

	/// <summary>
	/// Вспомогательный класс, описывающий аргументы события ChangeTrackingProgress.
	/// </summary>
	public class FTChangeTrackingEventArgs : CancelEventArgs
	{
		public int RowIndex;

		public int RowCount;

		public FTSubscriptionItem SubscriptionItem;

		public FTChangeTrackingStage TrackingStage;

		public FTChangeTrackingEventArgs(int rowIndex, int rowCount,
			FTSubscriptionItem subscriptionItem, FTChangeTrackingStage trackingStage)
		{
			this.RowIndex = rowIndex;
			this.RowCount = rowCount;
			this.SubscriptionItem = subscriptionItem;
			this.TrackingStage = trackingStage;
		} // ctor
	}
}
