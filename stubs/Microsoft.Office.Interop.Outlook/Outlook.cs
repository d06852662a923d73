// Stand-in for Microsoft.Office.Interop.Outlook (the Outlook object model) as far as the program uses it:
// a new mail item that is displayed. Display writes the mail where a person can read it: a folder
// <DRARANIA_OUTLOOK_MAIL>/<time>/ (default: <application data>/DraraNia/Outlook mail) holding mail.txt
// (To, Subject, the body) and a copy of each attached file.
// A folder of the stand-in Outlook store (Interop.Redemption, whose folder EntryID is the folder's path) is
// displayed by the desktop's file manager (xdg-open).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Microsoft.Office.Interop.Outlook
{
	public enum OlItemType { olMailItem = 0 }

	public enum OlAttachmentType { olByValue = 1 }

	public class Application
	{
		public NameSpace Session { get { return new NameSpace(); } }

		public object CreateItem(OlItemType itemType)
		{
			if (itemType != OlItemType.olMailItem)
				throw new NotSupportedException("Only mail items can be created: " + itemType);
			return new MailItem();
		}
	}

	public class NameSpace
	{
		public MAPIFolder GetFolderFromID(string entryIDFolder, object entryIDStore)
		{
			if (!Directory.Exists(entryIDFolder) || !entryIDFolder.StartsWith(Convert.ToString(entryIDStore)))
				throw new ArgumentException("No folder of that EntryID in the store.", "entryIDFolder");
			return new MAPIFolder(entryIDFolder);
		}
	}

	public class MAPIFolder
	{
		private readonly string dir;
		internal MAPIFolder(string dir) { this.dir = dir; }

		public void Display()
		{
			Process.Start("xdg-open", "\"" + dir + "\"").Dispose();
		}
	}

	public class MailItem
	{
		public string To { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
		public Attachments Attachments { get; } = new Attachments();

		public void Display(object modal)
		{
			string root = Environment.GetEnvironmentVariable("DRARANIA_OUTLOOK_MAIL");
			if (string.IsNullOrEmpty(root))
				root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DraraNia", "Outlook mail");
			string dir = Path.Combine(root, DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss.fff"));
			Directory.CreateDirectory(dir);
			StringBuilder text = new StringBuilder();
			text.Append("To: ").AppendLine(To).Append("Subject: ").AppendLine(Subject);
			foreach (string[] a in Attachments.Files)
			{
				File.Copy(a[0], Path.Combine(dir, a[1]), true);
				text.Append("Attachment: ").AppendLine(a[1]);
			}
			text.AppendLine().Append(Body);
			File.WriteAllText(Path.Combine(dir, "mail.txt"), text.ToString(), new UTF8Encoding(false));
		}
	}

	public class Attachments
	{
		internal readonly List<string[]> Files = new List<string[]>();

		// source: the path of the file; it is read when the mail is displayed
		public void Add(object source, object type, object position, object displayName)
		{
			string path = Convert.ToString(source);
			if (!File.Exists(path))
				throw new FileNotFoundException("Cannot add the attachment.", path);
			Files.Add(new[] { path, Path.GetFileName(Convert.ToString(displayName ?? path)) });
		}
	}
}
