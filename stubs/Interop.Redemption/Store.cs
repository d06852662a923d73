// Stand-in for Redemption (Outlook Redemption RDO session, stores, folders, items and MAPITable) over a
// store kept on disk where a person can read and change it with ordinary tools:
//   <DRARANIA_OUTLOOK_STORE>/            (default: <application data>/DraraNia/Outlook)
//     Personal Folders/                  the default store; every other subfolder is a store of that name
//       Contacts/                        one folder per Outlook folder (the store folder is the IPM root)
//         .folder.xml                    container class, and which default folder it is
//         <EntryID>.xml                  one XML file per item (see Props.cs)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Redemption
{
	public enum rdoDefaultFolders
	{
		olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9,
		olFolderContacts = 10, olFolderJournal = 11, olFolderNotes = 12, olFolderTasks = 13, olFolderDrafts = 16,
		olPublicFoldersAllPublicFolders = 18, olFolderConflicts = 19, olFolderSyncIssues = 20, olFolderLocalFailures = 21,
		olFolderServerFailures = 22, olFolderJunk = 23, olFolderToDo = 28, olFolderManagedEmail = 29, olFolderSuggestedContacts = 30
	}

	public class RDOSession
	{
		internal string Root;
		public const string DefaultStoreName = "Personal Folders";

		public bool LoggedOn { get { return Root != null; } }

		// no MAPI profile here: the profile is the store folder the setting names
		public void Logon(object profileName, object password, object showDialog, object newSession, object parentWindowHandle, object noMailIntegration)
		{
			string root = Environment.GetEnvironmentVariable("DRARANIA_OUTLOOK_STORE");
			if (string.IsNullOrEmpty(root))
				root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraraNia", "Outlook");
			Directory.CreateDirectory(Path.Combine(root, DefaultStoreName));
			Root = root;
		}

		public void Logoff()
		{
			Root = null;
		}

		public RDOStores Stores
		{
			get
			{
				if (!LoggedOn)
					throw new InvalidOperationException("The session is not logged on.");
				return new RDOStores(this);
			}
		}
	}

	public class RDOSessionClass : RDOSession { }

	public class RDOStores
	{
		private readonly RDOSession session;
		internal RDOStores(RDOSession session) { this.session = session; }

		public RDOStore DefaultStore { get { return this[RDOSession.DefaultStoreName]; } }

		public RDOStore this[string name]
		{
			get
			{
				string dir = Directory.GetDirectories(session.Root).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
				if (dir == null)
					throw new ArgumentException("No store named " + name);
				return new RDOStore(session, dir);
			}
		}
	}

	public class RDOStore
	{
		private readonly RDOSession session;
		private readonly string dir;
		internal RDOStore(RDOSession session, string dir)
		{
			this.session = session;
			this.dir = dir;
		}

		public string Name { get { return Path.GetFileName(dir); } }
		public IRDOFolder IPMRootFolder { get { return new IRDOFolder(session, dir); } }

		private static readonly Dictionary<rdoDefaultFolders, string[]> defaults = new Dictionary<rdoDefaultFolders, string[]> {
			{ rdoDefaultFolders.olFolderDeletedItems, new[] { "Deleted Items", "IPF.Note" } }, { rdoDefaultFolders.olFolderOutbox, new[] { "Outbox", "IPF.Note" } },
			{ rdoDefaultFolders.olFolderSentMail, new[] { "Sent Items", "IPF.Note" } }, { rdoDefaultFolders.olFolderInbox, new[] { "Inbox", "IPF.Note" } },
			{ rdoDefaultFolders.olFolderCalendar, new[] { "Calendar", "IPF.Appointment" } }, { rdoDefaultFolders.olFolderContacts, new[] { "Contacts", "IPF.Contact" } },
			{ rdoDefaultFolders.olFolderJournal, new[] { "Journal", "IPF.Journal" } }, { rdoDefaultFolders.olFolderNotes, new[] { "Notes", "IPF.StickyNote" } },
			{ rdoDefaultFolders.olFolderTasks, new[] { "Tasks", "IPF.Task" } }, { rdoDefaultFolders.olFolderDrafts, new[] { "Drafts", "IPF.Note" } },
			{ rdoDefaultFolders.olFolderConflicts, new[] { "Conflicts", "IPF.Note" } }, { rdoDefaultFolders.olFolderSyncIssues, new[] { "Sync Issues", "IPF.Note" } },
			{ rdoDefaultFolders.olFolderLocalFailures, new[] { "Local Failures", "IPF.Note" } }, { rdoDefaultFolders.olFolderServerFailures, new[] { "Server Failures", "IPF.Note" } },
			{ rdoDefaultFolders.olFolderJunk, new[] { "Junk E-mail", "IPF.Note" } }, { rdoDefaultFolders.olFolderToDo, new[] { "To-Do List", "IPF.Task" } },
			{ rdoDefaultFolders.olFolderManagedEmail, new[] { "Managed Folders", "IPF.Note" } }, { rdoDefaultFolders.olFolderSuggestedContacts, new[] { "Suggested Contacts", "IPF.Contact" } } };

		// the folder marked as this default folder in its .folder.xml, else (made if missing) the one of the usual name
		public IRDOFolder GetDefaultFolder(rdoDefaultFolders folderType)
		{
			string[] d;
			if (!defaults.TryGetValue(folderType, out d))
				throw new NotSupportedException("A personal store has no " + folderType);
			IRDOFolder root = IPMRootFolder;
			IRDOFolder folder = Directory.GetDirectories(dir).Select(s => new IRDOFolder(session, s)).FirstOrDefault(f => f.DefaultFolder == folderType.ToString());
			if (folder != null)
				return folder;
			folder = root.Folders[d[0]] ?? root.Folders.Add(d[0], d[1]);
			folder.DefaultFolder = folderType.ToString();
			folder.Save();
			return folder;
		}
	}

	public class IRDOFolder : _MAPIProp
	{
		internal readonly string Dir;
		internal string DefaultFolder;
		private readonly RDOSession session;

		internal IRDOFolder(RDOSession session, string dir)
		{
			this.session = session;
			Dir = dir;
			string file = Path.Combine(dir, ".folder.xml");
			if (File.Exists(file))
			{
				XElement root = XElement.Load(file);
				DefaultFolder = (string)root.Attribute("defaultFolder");
				Props.Read(root, this);
			}
		}

		public string Name { get { return Path.GetFileName(Dir); } }
		// the folder's path, and the path of its store folder
		public string EntryID { get { return Dir; } }
		public string StoreID { get { return Path.Combine(session.Root, Dir.Substring(session.Root.Length).TrimStart(Path.DirectorySeparatorChar).Split(Path.DirectorySeparatorChar)[0]); } }
		public string DefaultMessageClass { get { return Props.MessageClassFor(Str("ContainerClass")); } }
		public RDOFolders Folders { get { return new RDOFolders(this); } }
		public RDOItems Items { get { return new RDOItems(this); } }
		public RDOSession Session { get { return session; } }

		public override void Save()
		{
			XElement root = Props.Write("folder", this);
			if (DefaultFolder != null)
				root.Add(new XAttribute("defaultFolder", DefaultFolder));
			root.Save(Path.Combine(Dir, ".folder.xml"));
		}

		internal List<IRDOMail> LoadItems()
		{
			return Directory.GetFiles(Dir, "*.xml").Where(f => !Path.GetFileName(f).StartsWith(".")).OrderBy(f => f, StringComparer.Ordinal)
				.Select(f => IRDOMail.Load(this, f)).ToList();
		}

		internal int ItemCount { get { return Directory.GetFiles(Dir, "*.xml").Count(f => !Path.GetFileName(f).StartsWith(".")); } }
	}

	public class RDOFolders
	{
		private readonly IRDOFolder parent;
		internal RDOFolders(IRDOFolder parent) { this.parent = parent; }

		// null when there is no subfolder of that name
		public IRDOFolder this[string name]
		{
			get
			{
				string dir = Directory.GetDirectories(parent.Dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
				return dir == null ? null : new IRDOFolder(parent.Session, dir);
			}
		}

		// type: the container class, e.g. "IPF.Contact"
		public IRDOFolder Add(string name, object type)
		{
			if (this[name] != null)
				throw new IOException("A folder named " + name + " already exists.");
			string dir = Path.Combine(parent.Dir, name);
			Directory.CreateDirectory(dir);
			IRDOFolder folder = new IRDOFolder(parent.Session, dir);
			folder.Put("ContainerClass", Convert.ToString(type ?? "IPF.Note"));
			folder.Save();
			return folder;
		}
	}

	public class RDOItems
	{
		private readonly IRDOFolder folder;
		internal RDOItems(IRDOFolder folder) { this.folder = folder; }

		public MAPITable MAPITable { get { return new MAPITable(folder); } }
		public int Count { get { return folder.ItemCount; } }

		// a new item of the given message class (the folder's default when null); it is written on Save
		public IRDOMail Add(object type)
		{
			IRDOMail item = Props.NewItem(type as string ?? folder.DefaultMessageClass);
			item.Folder = folder;
			item.Put("MessageFlags", 9); // read, unsent
			return item;
		}

		// the first item that meets a restriction in the grammar of ExecSQL's WHERE clause, e.g. "EntryID = '…'"
		public IRDOMail Find(string filter)
		{
			Func<IRDOMail, bool> where = Sql.Condition(filter);
			return folder.LoadItems().FirstOrDefault(where);
		}
	}

	public class MAPITable
	{
		private readonly IRDOFolder folder;
		internal MAPITable(IRDOFolder folder) { this.folder = folder; }

		public int RowCount { get { return folder.ItemCount; } }

		// SELECT * | col, ... FROM FOLDER [WHERE cond] [ORDER BY col [ASC|DESC]] [;]; the result is an ADODB recordset
		public object ExecSQL(string sql)
		{
			return Sql.Execute(folder.LoadItems(), sql);
		}
	}
}
