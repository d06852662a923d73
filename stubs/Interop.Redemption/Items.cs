// Stand-in for Redemption (Outlook Redemption RDO objects): the MAPI property objects of the stand-in
// store - items, attachments and user properties - kept as plain XML files (see Store.cs).
// Typed properties are views over the same property storage that Fields[tag] reaches.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Redemption
{
	public enum rdoAttachmentType { olByValue = 1 }

	/// <summary>
	/// Only olText exists in this stub, while Outlook and Redemption also define number, date and
	/// other user property types; a user property's Value here holds text or null.
	/// </summary>
	public enum rdoUserPropertyType { olText = 1 }

	public class _MAPIProp
	{
		internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
		private static readonly DateTime none = new DateTime(4501, 1, 1);

		internal _MAPIProp() { }

		public RDOFields Fields { get { return new RDOFields(this); } }

		public int GetIDsFromNames(string guid, object id)
		{
			return Props.NamedId(Props.NamedKey(guid, id)) << 16;
		}

		public virtual void Save() { }

		internal virtual object Get(string key)
		{
			object value;
			return Values.TryGetValue(key, out value) ? value : null;
		}

		internal virtual void Set(string key, object value)
		{
			if (value is DateTime)
				value = ((DateTime)value).Kind == DateTimeKind.Local ? ((DateTime)value).ToUniversalTime() : DateTime.SpecifyKind((DateTime)value, DateTimeKind.Utc);
			if (value == null || value == DBNull.Value)
				Values.Remove(key);
			else
				Values[key] = value;
		}

		// typed properties, as the Outlook object model shows them (dates in local time, "" for no text)
		internal string Str(string name) { return Convert.ToString(Get(Props.Key(name))) ?? ""; }
		internal void Put(string name, object value) { Set(Props.Key(name), value); }
		internal int Int(string name) { return Convert.ToInt32(Get(Props.Key(name)) ?? 0); }
		internal DateTime Time(string name)
		{
			object value = Get(Props.Key(name));
			return value == null ? none : ((DateTime)value).ToLocalTime();
		}
		internal void PutTime(string name, DateTime value) { Put(name, value.ToUniversalTime()); }
	}

	public class RDOFields
	{
		private readonly _MAPIProp prop;
		internal RDOFields(_MAPIProp prop) { this.prop = prop; }
		public object this[int tag]
		{
			get { return prop.Get(Props.KeyOf(tag)); }
			set { prop.Set(Props.KeyOf(tag), value); }
		}
	}

	public class IRDOMail : _MAPIProp
	{
		internal IRDOFolder Folder;
		internal string Id = Guid.NewGuid().ToString("N").ToUpper();
		internal readonly List<IRDOAttachment> AttachmentList = new List<IRDOAttachment>();
		internal readonly List<IRDOUserProperty> UserPropertyList = new List<IRDOUserProperty>();

		internal IRDOMail() { }

		internal string FilePath { get { return Path.Combine(Folder.Dir, Id + ".xml"); } }

		internal override object Get(string key)
		{
			return key == Props.EntryIdKey ? Id : base.Get(key);
		}

		internal override void Set(string key, object value)
		{
			if (key == Props.EntryIdKey)
				throw new UnauthorizedAccessException("EntryID is read-only.");
			base.Set(key, value);
		}

		public string EntryID { get { return Id; } }
		/// <summary>
		/// MessageClass has no setter here, whereas Redemption lets it be written; in this stub the
		/// class decides which item type Load creates.
		/// </summary>
		public string MessageClass { get { return Str("MessageClass"); } }
		public string Categories { get { return Str("Categories"); } set { Put("Categories", value); } }
		public string Companies { get { return Str("Companies"); } set { Put("Companies", value); } }
		public string HTMLBody { get { return Str("HTMLBody"); } set { Put("HTMLBody", value); } }
		public string To { get { return Str("To"); } set { Put("To", value); } }
		public DateTime CreationTime { get { return Time("CreationTime"); } }
		public DateTime LastModificationTime { get { return Time("LastModificationTime"); } }
		// MSGFLAG_READ = 1, MSGFLAG_UNSENT = 8
		public bool Sent { get { return (Int("MessageFlags") & 8) == 0; } set { Put("MessageFlags", value ? Int("MessageFlags") & ~8 : Int("MessageFlags") | 8); } }
		public bool UnRead { get { return (Int("MessageFlags") & 1) == 0; } set { Put("MessageFlags", value ? Int("MessageFlags") & ~1 : Int("MessageFlags") | 1); } }
		public IRDOAttachments Attachments { get { return new IRDOAttachments(this); } }
		/// <summary>
		/// Each call returns an object with no members, while Redemption's RDORecipients lists and
		/// adds recipients; recipient data here lives only in the To text.
		/// </summary>
		public IRDORecipients Recipients { get { return new IRDORecipients(); } }
		public IRDOUserProperties UserProperties { get { return new IRDOUserProperties(this); } }

		/// <summary>
		/// Unlike Redemption, which commits the item to its MAPI store, this stub sets the times
		/// itself. CreationTime is set only on the first save, and LastModificationTime is set on
		/// every call, cut to whole milliseconds and kept at least 1 ms past the stored value. The
		/// properties, user properties and attachments are then written as XML to a file named by
		/// EntryID in the folder's directory.
		/// </summary>
		public override void Save()
		{
			DateTime now = DateTime.UtcNow;
			now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMillisecond));
			object last = Get(Props.Key("LastModificationTime"));
			if (last != null && now <= (DateTime)last)
				now = ((DateTime)last).AddMilliseconds(1); // every save moves the time on
			if (Get(Props.Key("CreationTime")) == null)
				Put("CreationTime", now);
			Put("LastModificationTime", now);
			XElement root = Props.Write("item", this);
			foreach (IRDOUserProperty p in UserPropertyList)
				root.Add(new XElement("userProperty", new XAttribute("name", p.Name), new XAttribute("type", p.Type), p.Value));
			foreach (IRDOAttachment a in AttachmentList)
				root.Add(Props.Write("attachment", a));
			root.Save(FilePath);
		}

		public void Delete()
		{
			File.Delete(FilePath);
		}

		internal static IRDOMail Load(IRDOFolder folder, string path)
		{
			XElement root = XElement.Load(path);
			_MAPIProp bag = new _MAPIProp();
			Props.Read(root, bag);
			IRDOMail item = Props.NewItem(Convert.ToString(bag.Get(Props.Key("MessageClass"))));
			foreach (KeyValuePair<string, object> kv in bag.Values)
				item.Values[kv.Key] = kv.Value;
			item.Folder = folder;
			item.Id = Path.GetFileNameWithoutExtension(path);
			foreach (XElement e in root.Elements("userProperty"))
				item.UserPropertyList.Add(new IRDOUserProperty((string)e.Attribute("name"), (rdoUserPropertyType)Enum.Parse(typeof(rdoUserPropertyType), (string)e.Attribute("type") ?? "olText"), e.Value));
			foreach (XElement e in root.Elements("attachment"))
			{
				IRDOAttachment a = new IRDOAttachment();
				Props.Read(e, a);
				item.AttachmentList.Add(a);
			}
			// an item written by hand without times gets the file's time for both
			if (item.Get(Props.Key("LastModificationTime")) == null)
				item.Put("LastModificationTime", File.GetLastWriteTimeUtc(path));
			if (item.Get(Props.Key("CreationTime")) == null)
				item.Put("CreationTime", item.Get(Props.Key("LastModificationTime")));
			return item;
		}
	}

	public class IRDOContactItem : IRDOMail
	{
		internal IRDOContactItem() { }
		public string Email1Address { get { return Str("Email1Address"); } set { Put("Email1Address", value); } }
		public string FileAs { get { return Str("FileAs"); } set { Put("FileAs", value); } }
	}

	public class IRDOTaskItem : IRDOMail
	{
		internal IRDOTaskItem() { }
		public string ContactNames { get { return Str("Contacts"); } }
		public object[] Contacts { get { return Str("Contacts").Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries); } }
		public int PercentComplete { get { return Int("PercentComplete"); } set { Put("PercentComplete", value); } }
		public DateTime StartDate { get { return Time("StartDate"); } set { PutTime("StartDate", value); } }
		public DateTime DueDate { get { return Time("DueDate"); } set { PutTime("DueDate", value); } }
	}

	public class IRDOAppointmentItem : IRDOMail
	{
		internal IRDOAppointmentItem() { }
		public DateTime Start { get { return Time("Start"); } set { PutTime("Start", value); } }
		public DateTime End { get { return Time("End"); } set { PutTime("End", value); } }
		// derived: the minutes from Start to End
		public int Duration { get { return (int)(End - Start).TotalMinutes; } set { End = Start.AddMinutes(value); } }
	}

	public class IRDOJournalItem : IRDOMail
	{
		internal IRDOJournalItem() { }
		public DateTime Start { get { return Time("JournalStart"); } set { PutTime("JournalStart", value); } }
		public DateTime End { get { return Time("JournalEnd"); } set { PutTime("JournalEnd", value); } }
		public int Duration { get { return Int("JournalDuration"); } set { Put("JournalDuration", value); } }
		public string Type { get { return Str("JournalType"); } set { Put("JournalType", value); } }
	}

	public class IRDODistListItem : IRDOMail { internal IRDODistListItem() { } }
	public class IRDOMeetingItem : IRDOMail { internal IRDOMeetingItem() { } }
	public class IRDONoteItem : IRDOMail { internal IRDONoteItem() { } }
	public class IRDOPostItem : IRDOMail { internal IRDOPostItem() { } }
	public class IRDOReportItem : IRDOMail { internal IRDOReportItem() { } }
	public class IRDORecipients { internal IRDORecipients() { } }

	public class IRDOAttachments
	{
		private readonly IRDOMail item;
		internal IRDOAttachments(IRDOMail item) { this.item = item; }

		public int Count { get { return item.AttachmentList.Count; } }
		// one-based, as in the object model
		public IRDOAttachment this[int index] { get { return item.AttachmentList[index - 1]; } }

		public IRDOAttachment Add(object source, object type, object position, object displayName)
		{
			IRDOAttachment a = new IRDOAttachment();
			a.AsArray = source as byte[] ?? File.ReadAllBytes(Convert.ToString(source));
			a.Put("AttachMethod", Convert.ToInt32(type ?? rdoAttachmentType.olByValue));
			a.Put("Position", Convert.ToInt32(position ?? 0));
			a.Put("DisplayName", displayName);
			a.Put("CreationTime", DateTime.UtcNow);
			a.Put("LastModificationTime", DateTime.UtcNow);
			item.AttachmentList.Add(a);
			return a;
		}
	}

	public class IRDOAttachment : _MAPIProp
	{
		internal IRDOAttachment() { }
		public object AsArray { get { return Get(Props.Key("AttachData")); } set { Put("AttachData", value); } }
		public string AsText
		{
			get { byte[] data = AsArray as byte[]; return data == null ? "" : System.Text.Encoding.UTF8.GetString(data); }
			set { AsArray = System.Text.Encoding.UTF8.GetBytes(value ?? ""); }
		}
		public DateTime CreationTime { get { return Time("CreationTime"); } }
		public DateTime LastModificationTime { get { return Time("LastModificationTime"); } }
		public string DisplayName { get { return Str("DisplayName"); } set { Put("DisplayName", value); } }
		public string FileName { get { return Str("FileName"); } set { Put("FileName", value); } }
		public string PathName { get { return Str("PathName"); } set { Put("PathName", value); } }
		public int Position { get { return Int("Position"); } set { Put("Position", value); } }
		public int FileSize { get { byte[] data = AsArray as byte[]; return data == null ? 0 : data.Length; } }
		public int Size { get { return FileSize; } }
		public rdoAttachmentType Type { get { return (rdoAttachmentType)Int("AttachMethod"); } }
	}

	public class IRDOUserProperties
	{
		private readonly IRDOMail item;
		internal IRDOUserProperties(IRDOMail item) { this.item = item; }

		/// <summary>
		/// The custom argument is ignored here, whereas in Outlook's object model it chooses
		/// between custom and built-in properties; this stub matches any user property by name,
		/// ignoring case.
		/// </summary>
		public IRDOUserProperty Find(string name, bool custom)
		{
			return item.UserPropertyList.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
		}

		public IRDOUserProperty Add(string name, rdoUserPropertyType type, bool addToFolder, object displayFormat)
		{
			if (Find(name, true) != null)
				throw new ArgumentException("The user property already exists: " + name);
			IRDOUserProperty p = new IRDOUserProperty(name, type, null);
			item.UserPropertyList.Add(p);
			return p;
		}
	}

	public class IRDOUserProperty
	{
		private object value;
		internal IRDOUserProperty(string name, rdoUserPropertyType type, object value)
		{
			Name = name;
			Type = type;
			Value = value;
		}
		public string Name { get; private set; }
		public rdoUserPropertyType Type { get; private set; }
		// olText keeps text
		public object Value
		{
			get { return value; }
			set { this.value = value == null || value == DBNull.Value ? null : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
		}
	}
}
