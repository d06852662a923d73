<%@ WebService Language="C#" Class="DraraNia.WebServices.Synchronization.FTDbServerSyncProviderService" %>
// Stand-in for the synchronisation web service (client class DraraNia.FTDbServerSyncProviderService): each call
// takes the subscription item the client sends (its connection by name, from web.config) and hands the call to the
// project's FTDbServerSyncProvider over the server database, converting the Sync Services objects from and to the
// wire form the client class uses (the session's parameters travel as CustomParameters).
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Web.Services;
using JaldaRel.Subscriptions;
using Server = JaldaRel.Server.Synchronization;
using Sync = Microsoft.Synchronization.Data;

namespace DraraNia.WebServices.Synchronization
{
	[WebService(Namespace = "urn:DraraNia")]
	public class FTDbServerSyncProviderService : WebService
	{
		[WebMethod]
		public object AuthenticateUser(string password, FTSubscriptionItem item)
		{
			using (Server.FTDbServerSyncProvider provider = new Server.FTDbServerSyncProvider(item))
				return provider.AuthenticateUser(password);
		}

		[WebMethod]
		public SyncSchema GetSchema(string[] tableNames, SyncSession syncSession, FTSubscriptionItem item)
		{
			using (Server.FTDbServerSyncProvider provider = new Server.FTDbServerSyncProvider(item))
				return new SyncSchema { SchemaDataSet = provider.GetSchema(new Collection<string>(tableNames), ToSession(syncSession)).SchemaDataSet };
		}

		[WebMethod]
		public FTSyncContext GetChanges(SyncGroupMetadata groupMetadata, ref SyncSession syncSession, FTSubscriptionItem item)
		{
			Sync.SyncSession session = ToSession(syncSession);
			using (Server.FTDbServerSyncProvider provider = new Server.FTDbServerSyncProvider(item))
			{
				Server.FTSyncContext context = (Server.FTSyncContext)provider.GetChanges(ToGroupMetadata(groupMetadata), session);
				syncSession = FromSession(session);
				FTSyncContext result = FromContext(context, new FTSyncContext());
				result.RowCount = context.RowCount;
				return result;
			}
		}

		[WebMethod]
		public SyncContext ApplyChanges(SyncGroupMetadata groupMetadata, DataSet dataSet, ref SyncSession syncSession, FTSubscriptionItem item)
		{
			Sync.SyncSession session = ToSession(syncSession);
			using (Server.FTDbServerSyncProvider provider = new Server.FTDbServerSyncProvider(item))
			{
				Sync.SyncContext context = provider.ApplyChanges(ToGroupMetadata(groupMetadata), dataSet, session);
				syncSession = FromSession(session);
				return FromContext(context, new SyncContext());
			}
		}

		[WebMethod]
		public SyncServerInfo GetServerInfo(SyncSession syncSession, FTSubscriptionItem item)
		{
			using (Server.FTDbServerSyncProvider provider = new Server.FTDbServerSyncProvider(item))
			{
				Sync.SyncServerInfo info = provider.GetServerInfo(ToSession(syncSession));
				SyncServerInfo result = new SyncServerInfo();
				result.TableNames = new string[info.TableNames.Count];
				info.TableNames.CopyTo(result.TableNames, 0);
				return result;
			}
		}

		private static Sync.SyncAnchor ToAnchor(SyncAnchor anchor)
		{
			return anchor == null ? null : new Sync.SyncAnchor { Anchor = anchor.Anchor };
		}

		private static SyncAnchor FromAnchor(Sync.SyncAnchor anchor)
		{
			return anchor == null ? null : new SyncAnchor { Anchor = anchor.Anchor };
		}

		private static Sync.SyncSession ToSession(SyncSession syncSession)
		{
			Sync.SyncSession session = new Sync.SyncSession();
			if (syncSession == null)
				return session;
			session.ClientId = syncSession.ClientId;
			session.OriginatorId = syncSession.OriginatorId;
			if (syncSession.CustomParameters != null)
				foreach (SyncParameter parameter in syncSession.CustomParameters)
					session.SyncParameters.Add(parameter.Name, parameter.Value);
			return session;
		}

		private static SyncSession FromSession(Sync.SyncSession session)
		{
			SyncSession result = new SyncSession { ClientId = session.ClientId, OriginatorId = session.OriginatorId };
			result.CustomParameters = new SyncParameter[session.SyncParameters.Count];
			for (int i = 0; i < result.CustomParameters.Length; i++)
				result.CustomParameters[i] = new SyncParameter { Name = session.SyncParameters[i].Name, Value = session.SyncParameters[i].Value is DBNull ? null : session.SyncParameters[i].Value };
			return result;
		}

		private static Sync.SyncGroupMetadata ToGroupMetadata(SyncGroupMetadata groupMetadata)
		{
			Sync.SyncGroupMetadata result = new Sync.SyncGroupMetadata { GroupName = groupMetadata.GroupName, BatchCount = groupMetadata.BatchCount };
			result.MaxAnchor = ToAnchor(groupMetadata.MaxAnchor);
			result.NewAnchor = ToAnchor(groupMetadata.NewAnchor);
			foreach (SyncTableMetadata table in groupMetadata.TablesMetadata)
				result.TablesMetadata.Add(new Sync.SyncTableMetadata { TableName = table.TableName, SyncDirection = table.SyncDirection,
					LastReceivedAnchor = ToAnchor(table.LastReceivedAnchor), LastSentAnchor = ToAnchor(table.LastSentAnchor) });
			return result;
		}

		private static T FromContext<T>(Sync.SyncContext context, T result) where T : SyncContext
		{
			result.BatchCount = context.BatchCount;
			result.DataSet = context.DataSet;
			result.MaxAnchor = FromAnchor(context.MaxAnchor);
			result.NewAnchor = FromAnchor(context.NewAnchor);
			result.OriginatorId = context.OriginatorId;
			result.GroupProgress = new SyncGroupProgress { GroupName = context.GroupProgress.GroupName };
			result.GroupProgress.TablesProgress = new SyncTableProgress[context.GroupProgress.TablesProgress.Count];
			for (int i = 0; i < result.GroupProgress.TablesProgress.Length; i++)
			{
				Sync.SyncTableProgress table = context.GroupProgress.TablesProgress[i];
				SyncTableProgress progress = new SyncTableProgress { TableName = table.TableName, Inserts = table.Inserts, Updates = table.Updates,
					Deletes = table.Deletes, ChangesApplied = table.ChangesApplied, ChangesFailed = table.ChangesFailed };
				progress.Conflicts = new SyncConflict[table.Conflicts.Count];
				for (int j = 0; j < progress.Conflicts.Length; j++)
				{
					Sync.SyncConflict conflict = table.Conflicts[j];
					progress.Conflicts[j] = new SyncConflict { ClientChange = conflict.ClientChange, ServerChange = conflict.ServerChange,
						ConflictType = conflict.ConflictType, ErrorMessage = conflict.ErrorMessage, SyncStage = conflict.SyncStage };
				}
				result.GroupProgress.TablesProgress[i] = progress;
			}
			return result;
		}
	}

	// The Sync Services objects as they travel.
	public class SyncGroupMetadata
	{
		public int BatchCount;
		public string GroupName;
		public SyncAnchor MaxAnchor;
		public SyncAnchor NewAnchor;
		public SyncTableMetadata[] TablesMetadata;
	}

	public class SyncTableMetadata
	{
		public SyncAnchor LastReceivedAnchor;
		public SyncAnchor LastSentAnchor;
		public Sync.SyncDirection SyncDirection;
		public string TableName;
	}

	public class SyncAnchor
	{
		public byte[] Anchor;
	}

	public class SyncSession
	{
		public Guid ClientId;
		public int OriginatorId;
		public SyncParameter[] CustomParameters;
	}

	public class SyncParameter
	{
		public string Name;
		public object Value;
	}

	[System.Xml.Serialization.XmlInclude(typeof(FTSyncContext))]
	public class SyncContext
	{
		public int BatchCount;
		public DataSet DataSet;
		public SyncGroupProgress GroupProgress;
		public SyncAnchor MaxAnchor;
		public SyncAnchor NewAnchor;
		public int OriginatorId;
	}

	public class FTSyncContext : SyncContext
	{
		public int RowCount;
	}

	public class SyncGroupProgress
	{
		public string GroupName;
		public SyncTableProgress[] TablesProgress;
	}

	public class SyncTableProgress
	{
		public int ChangesApplied;
		public int ChangesFailed;
		public int Deletes;
		public int Inserts;
		public int Updates;
		public string TableName;
		public SyncConflict[] Conflicts;
	}

	public class SyncConflict
	{
		public DataTable ClientChange;
		public DataTable ServerChange;
		public Sync.ConflictType ConflictType;
		public string ErrorMessage;
		public Microsoft.Synchronization.SyncStage SyncStage;
	}

	public class SyncSchema
	{
		public DataSet SchemaDataSet;
	}

	public class SyncServerInfo
	{
		public string[] TableNames;
	}
}
