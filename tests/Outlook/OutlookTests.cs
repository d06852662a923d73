/*
 * Runs the Outlook item wrappers against a private message store, whose folder the constructor
 * selects through the DRARANIA_OUTLOOK_STORE environment variable and Dispose deletes. Each test
 * instance reloads the static CDO property-set and constant tables from configuration files, which
 * it finds by walking up from the test binaries, so properties can be looked up by name through
 * GetCdoConstant. The helpers Item and Map build subscription items with small XML mappings,
 * NewItem creates and saves an item, and Row builds the DataRow that Save writes into it. Reread
 * then fetches a fresh wrapper, so the assertions compare what the store kept.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using JaldaRel.Client.OutlookItems;
using JaldaRel.Client.OutlookItems.CdoConstants;
using JaldaRel.Client.OutlookProvider;
using JaldaRel.Subscriptions;
using Redemption;
using Xunit;

namespace DraraNia.Tests.Outlook
{
	// Jobs of parts 004-006 on the stand-in Outlook store (a fresh store folder per test).
	public class OutlookTests : IDisposable
	{
		/// <summary>
		/// A unique store path per test instance means each test starts on an empty store.
		/// </summary>
		private readonly string store = Path.Combine(Path.GetTempPath(), "DraraNiaStore" + Guid.NewGuid().ToString("N"));
		private readonly FTSession session;

		public OutlookTests()
		{
			// The variable is set before the session is constructed, so the session created next
			// opens this store.
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", store);
			session = new FTSession();
			LoadCdoConstants();
		}

		public void Dispose()
		{
			// The session is disposed before its store folder is deleted and the variable cleared.
			session.Dispose();
			Environment.SetEnvironmentVariable("DRARANIA_OUTLOOK_STORE", null);
			Directory.Delete(store, true);
		}

		// as SyncMainForm.LoadCdoConstants does, on the files shipped with the sample configuration
		private static void LoadCdoConstants()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up parent directories until one contains a DraraNia folder; if none does,
			// GetDirectoryName eventually returns null and Path.Combine throws.
			while (!Directory.Exists(Path.Combine(dir, "DraraNia")))
				dir = Path.GetDirectoryName(dir);
			string config = Path.Combine(dir, "DraraNia", "Configuration");
			// The tables are static and every test instance loads them again, so they are emptied
			// first.
			FTCdoConstants.Clear();
			// Property sets are loaded before the constants because constants carry a PropertySet,
			// as ShippedCdoConstantsAreLoaded checks for DueDate.
			FTCdoPropertySets.Add(Path.Combine(config, "CdoConstants", "CdoPropSets.xml"), null);
			// Each name becomes a file such as CdoTasks.xml for "Tasks", and every file is passed
			// the same CdoConstants.xsd path.
			foreach (string name in new[] { "Appointments", "Common", "Contacts", "DistLists", "JournalEntries", "Mails", "Meetings", "Messages", "Notes", "Posts", "Tasks", "Others" })
				FTCdoConstants.Add(Path.Combine(config, "CdoConstants", "Cdo" + name + ".xml"), Path.Combine(config, "DataSchemas", "CdoConstants.xsd"));
		}

		private static FTSubscriptionItem Item(string folder, string folderType, string mapping)
		{
			FTSubscriptionItem item = new FTSubscriptionItem { FolderName = folder, FolderType = folderType };
			// A null mapping leaves the item without one, as the plain folder lookups in the tests
			// need.
			if (mapping != null)
				item.Mapping = new FTMapping(new MemoryStream(Encoding.UTF8.GetBytes("<Mapping>" + mapping + "</Mapping>")));
			return item;
		}

		private static string Map(string property, string type = null)
		{
			// Column name always equals property name, so the DataRow columns in the tests carry
			// property names; for example, Map("DueDate", "DateTime") adds PropertyType DateTime
			// and ColumnType DATETIME.
			return "<Item><PropertyName>" + property + "</PropertyName><ColumnName>" + property + "</ColumnName>"
				+ (type == null ? "" : "<PropertyType>" + type + "</PropertyType><ColumnType>DATETIME</ColumnType>") + "</Item>";
		}

		// a new saved item in the folder, found again through FTFolder as the change tracking finds it
		private static FTMailItem NewItem(IRDOFolder folder)
		{
			// Saving first gives the new item an EntryID, which the restriction below filters on.
			IRDOMail raw = folder.Items.Add(null);
			raw.Save();
			// Finding the item through FTFolder returns the wrapper type that matches the folder,
			// such as FTContactItem in Contacts, which the tests assert.
			return new FTFolder(folder).FindItem("EntryID = '" + raw.EntryID + "'");
		}

		private static FTMailItem Reread(IRDOFolder folder, FTMailItem item)
		{
			// Rereading by EntryID gives a new wrapper, so the assertions see the stored values
			// rather than the instance that was saved.
			return new FTFolder(folder).FindItem("EntryID = '" + item.EntryID + "'");
		}

		/// <summary>
		/// Arguments alternate column name and value, and each column takes the runtime type of its
		/// value, so a null value fails at GetType; for example, Row("Region", "North", "tp_ID", 7)
		/// gives a string column and an int column.
		/// </summary>
		private static DataRow Row(params object[] columnsAndValues)
		{
			// The table sits inside a DataSet so a test can add related tables beside it, such as
			// the attachment table Files.
			DataTable table = new DataSet().Tables.Add("Items");
			for (int i = 0; i < columnsAndValues.Length; i += 2)
				table.Columns.Add((string)columnsAndValues[i], columnsAndValues[i + 1].GetType());
			DataRow row = table.NewRow();
			for (int i = 0; i < columnsAndValues.Length; i += 2)
				row[(string)columnsAndValues[i]] = columnsAndValues[i + 1];
			table.Rows.Add(row);
			return row;
		}

		[Fact]
		public void SessionResolvesDefaultFolderTokenAndCreatesMissingPath()
		{
			FTSubscriptionItem contacts = Item("{olFolderContacts}", "IPF.Contact", null);
			// Resolving the default-folder token also rewrites FolderName on the subscription item
			// to the folder's real name.
			Assert.Equal("Contacts", session.GetFolder(contacts).Name);
			Assert.Equal("Contacts", contacts.FolderName);

			FTSubscriptionItem missing = Item(@"{olFolderContacts}\Sync\Customers", "IPF.Contact", null);
			// GetFolder returns null for a path that does not exist yet; CreateFolder then builds
			// the missing Sync and Customers levels.
			Assert.Null(session.GetFolder(missing));
			IRDOFolder created = session.CreateFolder(missing);
			Assert.Equal("Customers", created.Name);
			// The last level takes its message class from FolderType IPF.Contact, while the
			// intermediate Sync folder, looked up with no type, has IPM.Post.
			Assert.Equal("IPM.Contact", created.DefaultMessageClass);
			Assert.Equal("IPM.Post", session.GetFolder(Item(@"Contacts\Sync", null, null)).DefaultMessageClass);
			Assert.Equal("Customers", session.GetFolder(missing).Name);
		}

		[Fact]
		public void ContactMappedPropertiesAreSavedAndReadBack()
		{
			IRDOFolder folder = session.GetFolder(Item("{olFolderContacts}", null, null));
			FTSubscriptionItem sub = Item("{olFolderContacts}", "IPF.Contact",
				Map("FirstName") + Map("LastName") + Map("CompanyName") + Map("Email1Address") + Map("BusinessTelephoneNumber"));
			FTMailItem item = NewItem(folder);
			Assert.IsType<FTContactItem>(item);
			DataRow row = Row("FirstName", "Anna", "LastName", "Berg", "CompanyName", "Berg & Co", "Email1Address", "anna@example.org", "BusinessTelephoneNumber", "+49 30 1234");
			item.Save(sub, row);

			FTMailItem back = Reread(folder, item);
			Assert.Equal("anna@example.org", back.Email1Address);
			// These values are read back by CDO constant through GetValue rather than through
			// typed properties.
			foreach (string p in new[] { "FirstName", "LastName", "CompanyName", "BusinessTelephoneNumber" })
				Assert.Equal(row[p], back.GetValue(FTCdoConstants.GetCdoConstant(p)));
		}

		[Fact]
		public void TaskMappedPropertiesAreSavedAndReadBack()
		{
			IRDOFolder folder = session.GetFolder(Item("{olFolderTasks}", null, null));
			FTSubscriptionItem sub = Item("{olFolderTasks}", "IPF.Task",
				Map("Subject") + Map("Body") + Map("DueDate", "DateTime") + Map("PercentComplete") + Map("Importance"));
			FTTaskItem item = Assert.IsType<FTTaskItem>(NewItem(folder));
			DateTime created = item.CreationTime;
			// The due date is given in UTC; GetValue by name must return it unchanged, while the
			// DueDate property is compared after ToUniversalTime.
			DateTime due = new DateTime(2024, 5, 10, 0, 0, 0, DateTimeKind.Utc);
			item.Save(sub, Row("Subject", "Call back", "Body", "About the offer", "DueDate", due, "PercentComplete", 50, "Importance", 2));

			FTTaskItem back = (FTTaskItem)Reread(folder, item);
			object value;
			Assert.True(back.GetValue("DueDate", out value));
			Assert.Equal(due, value);
			Assert.Equal(due, back.DueDate.ToUniversalTime());
			Assert.Equal(50, back.PercentComplete);
			Assert.Equal("Call back", back.GetValue(FTCdoConstants.GetCdoConstant("Subject")));
			Assert.Equal("About the offer", back.GetValue(FTCdoConstants.GetCdoConstant("Body")));
			Assert.Equal(2, back.GetValue(FTCdoConstants.GetCdoConstant("Importance")));
			// Saving must keep the creation time and move the last modification time past it.
			Assert.Equal(created, back.CreationTime);
			Assert.True(back.LastModificationTime > created);
		}

		[Fact]
		public void UnmappedPropertyBecomesUserPropertyAndAttachmentsAreAdded()
		{
			IRDOFolder folder = session.GetFolder(Item("{olFolderContacts}", null, null));
			// The test expects the mapped Region column to end up as a user property and the To
			// column of the row to be left unchanged.
			FTSubscriptionItem sub = Item("{olFolderContacts}", "IPF.Contact", Map("Region") + Map("To"));
			// Attachment rows are read from the table named Files in the same DataSet as the item
			// row.
			sub.Attachment = new FTSubscriptionAttachment { TableName = "Files" };
			FTMailItem item = NewItem(folder);
			DataRow row = Row("Region", "North", "To", "anna@example.org", "tp_ID", 7, "tp_ListId", 1);
			DataTable files = row.Table.DataSet.Tables.Add("Files");
			files.Columns.Add("tp_ID", typeof(int));
			files.Columns.Add("tp_ListId", typeof(int));
			files.Columns.Add("FileName", typeof(string));
			files.Columns.Add("AsArray", typeof(byte[]));
			// Only the first file row shares tp_ID 7 and tp_ListId 1 with the item row, so exactly
			// one attachment is expected and the tp_ID 8 row must be skipped.
			files.Rows.Add(7, 1, "offer.txt", Encoding.UTF8.GetBytes("offer"));
			files.Rows.Add(8, 1, "other.txt", Encoding.UTF8.GetBytes("other"));
			item.Save(sub, row);
			Assert.Equal("anna@example.org", row["To"]);

			FTMailItem back = Reread(folder, item);
			Assert.Equal("North", back.UserProperties.Find("Region", true).Value);
			Assert.Equal(1, back.Attachments.Count);
			// Redemption collections are indexed from 1, so this is the only attachment.
			FTAttachment attachment = new FTAttachment(back.Attachments[1]);
			Assert.Equal("offer.txt", attachment.FileName);
			Assert.Equal("offer", attachment.AsText);
		}

		[Fact]
		public void ShippedCdoConstantsAreLoaded()
		{
			// The expected identifiers must match the shipped XML files; changing those files
			// changes what this test expects.
			Assert.Equal(new Guid("00062003-0000-0000-C000-000000000046"), FTCdoPropertySets.PropertySets["PSETID_Task"].Guid);
			FTCdoConstant firstName = FTCdoConstants.GetCdoConstant("FirstName");
			Assert.Equal(0x3A06, firstName.ID);
			Assert.Equal(0x1E, firstName.PropertyType);
			Assert.Equal(Guid.Empty, firstName.PropertySet.Guid);
			// The lower-case name still finds the DueDate constant, so lookup by name ignores
			// case.
			FTCdoConstant due = FTCdoConstants.GetCdoConstant("duedate");
			Assert.Equal(0x8105, due.ID);
			Assert.Equal(FTCdoPropertySets.PropertySets["PSETID_Task"].Guid, due.PropertySet.Guid);
			Assert.Equal("Utc", due.DateTimeMode);
			foreach (string p in new[] { "LastName", "CompanyName", "Email1Address", "BusinessTelephoneNumber", "Subject", "Body", "PercentComplete", "Importance", "EntryID", "MessageClass", "LastModificationTime" })
				Assert.NotNull(FTCdoConstants.GetCdoConstant(p));
		}
	}
}
