// Stand-in for Redemption: property keys and the plain XML form of the stand-in store.
// A property is keyed by its 16-bit MAPI property ID ("0x3A06") or, for a named property, by its
// property set and LID or name ("{00062004-0000-0000-c000-000000000046}:0x8083"); the property type
// bits of a tag are not part of the key. Named properties get IDs from 0x8000 on, as GetIDsFromNames
// hands them out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace Redemption
{
	internal static class Props
	{
		private const string Address = "{00062004-0000-0000-c000-000000000046}", Common = "{00062008-0000-0000-c000-000000000046}",
			Task = "{00062003-0000-0000-c000-000000000046}", Appointment = "{00062002-0000-0000-c000-000000000046}",
			Log = "{0006200a-0000-0000-c000-000000000046}", PublicStrings = "{00020329-0000-0000-c000-000000000046}";

		internal const string EntryIdKey = "0x0FFF";

		// names written into the files (and accepted there instead of a tag)
		private static readonly string[] table = {
			"MessageClass", "0x001A", "Subject", "0x0037", "Importance", "0x0017", "To", "0x0E04", "MessageFlags", "0x0E07",
			"Body", "0x1000", "HTMLBody", "0x1013", "CreationTime", "0x3007", "LastModificationTime", "0x3008",
			"DisplayName", "0x3001", "ContainerClass", "0x3613", "FirstName", "0x3A06", "LastName", "0x3A11",
			"CompanyName", "0x3A16", "BusinessTelephoneNumber", "0x3A08", "AttachData", "0x3701", "AttachMethod", "0x3705",
			"FileName", "0x3707", "PathName", "0x3708", "Position", "0x370B",
			"Email1Address", Address + ":0x8083", "FileAs", Address + ":0x8005", "Categories", PublicStrings + ":Keywords",
			"Companies", Common + ":0x8539", "Contacts", Common + ":0x853A", "Start", Appointment + ":0x820D",
			"End", Appointment + ":0x820E", "StartDate", Task + ":0x8104", "DueDate", Task + ":0x8105",
			"PercentComplete", Task + ":0x8102", "JournalType", Log + ":0x8700", "JournalStart", Log + ":0x8706",
			"JournalDuration", Log + ":0x8707", "JournalEnd", Log + ":0x8708" };

		private static readonly Dictionary<string, string> keyByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, string> nameByKey = new Dictionary<string, string>();
		private static readonly List<string> named = new List<string>();

		static Props()
		{
			for (int i = 0; i < table.Length; i += 2)
			{
				keyByName.Add(table[i], table[i + 1]);
				nameByKey.Add(table[i + 1], table[i]);
			}
		}

		internal static bool IsName(string name) { return keyByName.ContainsKey(name); }
		internal static string Key(string name) { return keyByName[name]; }

		internal static string NamedKey(string guid, object id)
		{
			string lid = id as string;
			if (lid != null && lid.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				id = int.Parse(lid.Substring(2), NumberStyles.HexNumber);
			return new Guid(guid).ToString("B") + ":" + (id is string ? (string)id : "0x" + Convert.ToInt32(id).ToString("X4"));
		}

		/// <summary>
		/// Named-property IDs here are given out per process, in the order keys are first asked
		/// for, and they are lost when the process ends. The same named property can therefore get
		/// another ID in a later run, unlike a MAPI store, which keeps its own mapping from names
		/// to IDs across sessions.
		/// </summary>
		internal static int NamedId(string key)
		{
			lock (named)
			{
				int i = named.IndexOf(key);
				if (i < 0)
				{
					named.Add(key);
					i = named.Count - 1;
				}
				return 0x8000 + i;
			}
		}

		internal static string KeyOf(int tag)
		{
			int id = (int)((uint)tag >> 16);
			if (id < 0x8000)
				return "0x" + id.ToString("X4");
			lock (named)
			{
				if (id - 0x8000 >= named.Count)
					throw new ArgumentException("Unknown named property ID: 0x" + id.ToString("X4"));
				return named[id - 0x8000];
			}
		}

		// the message class of the items a folder of this container class holds
		internal static string MessageClassFor(string containerClass)
		{
			string[] map = { "IPF.Appointment", "IPM.Appointment", "IPF.Contact", "IPM.Contact", "IPF.Journal", "IPM.Activity",
				"IPF.StickyNote", "IPM.StickyNote", "IPF.Task", "IPM.Task", "IPF.Post", "IPM.Post" };
			for (int i = 0; i < map.Length; i += 2)
				if (Is(containerClass, map[i]))
					return map[i + 1];
			return "IPM.Note";
		}

		internal static bool Is(string cls, string prefix)
		{
			return cls != null && (cls.Equals(prefix, StringComparison.OrdinalIgnoreCase) || cls.StartsWith(prefix + ".", StringComparison.OrdinalIgnoreCase));
		}

		internal static IRDOMail NewItem(string messageClass)
		{
			string mc = string.IsNullOrEmpty(messageClass) ? "IPM.Note" : messageClass;
			IRDOMail item = Is(mc, "IPM.Contact") ? new IRDOContactItem() : Is(mc, "IPM.DistList") ? new IRDODistListItem()
				: Is(mc, "IPM.Task") ? new IRDOTaskItem() : Is(mc, "IPM.Appointment") ? new IRDOAppointmentItem()
				: Is(mc, "IPM.Activity") ? new IRDOJournalItem() : Is(mc, "IPM.Schedule.Meeting") ? new IRDOMeetingItem()
				: Is(mc, "IPM.StickyNote") ? new IRDONoteItem() : Is(mc, "IPM.Post") ? new IRDOPostItem()
				: mc.StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase) ? (IRDOMail)new IRDOReportItem() : new IRDOMail();
			item.Put("MessageClass", mc);
			return item;
		}

		// <property name="FirstName" tag="0x3A06">Anna</property>, or set="{guid}" id="0x8083" for a named one;
		// type="Int32|Double|Boolean|DateTime|Binary|..." when the value is not text; dates are UTC.
		internal static void Read(XElement root, _MAPIProp prop)
		{
			foreach (XElement e in root.Elements("property"))
			{
				string tag = (string)e.Attribute("tag"), set = (string)e.Attribute("set");
				int t = tag == null ? 0 : int.Parse(tag.Substring(2), NumberStyles.HexNumber);
				string key = tag != null ? KeyOf((uint)t > 0xFFFF ? t : t << 16)
					: set != null ? NamedKey(set, (string)e.Attribute("id")) : Key((string)e.Attribute("name"));
				string type = (string)e.Attribute("type") ?? "String";
				object value = type == "Binary" ? Convert.FromBase64String(e.Value)
					: type == "DateTime" ? DateTime.Parse(e.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal)
					: Convert.ChangeType(e.Value, Type.GetType("System." + type, true), CultureInfo.InvariantCulture);
				prop.Values[key] = value;
			}
		}

		internal static XElement Write(string element, _MAPIProp prop)
		{
			XElement root = new XElement(element);
			foreach (KeyValuePair<string, object> kv in prop.Values)
			{
				XElement e = new XElement("property");
				string name;
				if (nameByKey.TryGetValue(kv.Key, out name))
					e.Add(new XAttribute("name", name));
				int colon = kv.Key.IndexOf(':');
				if (colon < 0)
					e.Add(new XAttribute("tag", kv.Key));
				else
					e.Add(new XAttribute("set", kv.Key.Substring(0, colon)), new XAttribute("id", kv.Key.Substring(colon + 1)));
				object value = kv.Value;
				if (value is byte[])
				{
					e.Add(new XAttribute("type", "Binary"), Convert.ToBase64String((byte[])value));
					root.Add(e);
					continue;
				}
				// An array is written as one text joined with "; " and no type attribute. Reading
				// it back therefore gives a single string, unlike MAPI, which keeps a multivalued
				// property as an array of values.
				if (value is Array)
					value = string.Join("; ", (object[])value);
				if (!(value is string))
					e.Add(new XAttribute("type", value.GetType().Name));
				e.Add(value is DateTime ? ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
				root.Add(e);
			}
			return root;
		}
	}
}
