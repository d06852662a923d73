/*
 * Parses subscriptions and mappings from XML. Subscription holds one local subscription with a
 * Contacts item that carries a client filter and a Tasks item with its own schedule; Mapping has a
 * primary-key item mapping EntryID to ID and an Importance item whose MapTo pairs codes with
 * names. The tests check lookup that ignores case, schedule inheritance, filter expressions, that
 * bad item rows are dropped in both file layouts, saving, and that a mapping survives binary
 * serialisation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	public class SubscriptionTests
	{
		/// <summary>
		/// Also used by SubscriptionProviderTests; the apostrophe in the filter value checks that
		/// quotes are escaped in the expression.
		/// </summary>
		internal const string Subscription = @"<subscriptions><localSubscriptions><subscription>
  <name>Sample</name><enabled>true</enabled><schedule>days=* start=08:00 end=18:00 period=30</schedule>
  <connection><connectionName>Default</connectionName></connection>
  <item><name>Contacts</name><enabled>true</enabled><folder>{olFolderContacts}</folder><folderType>IPF.Contact</folderType>
    <table>Contacts</table><mapping>Contacts</mapping><direction>Bidirectional</direction>
    <clientFilter><column>LastName</column><value>O'Neil</value><operation>NotEquals</operation></clientFilter></item>
  <item><name>Tasks</name><enabled>true</enabled><folder>{olFolderTasks}</folder><folderType>IPF.Task</folderType>
    <table>Tasks</table><mapping>Tasks</mapping><direction>Bidirectional</direction><schedule>days=Monday,Friday period=5</schedule></item>
</subscription></localSubscriptions></subscriptions>";

		/// <summary>
		/// Also used by SubscriptionProviderTests.
		/// </summary>
		internal const string Mapping = @"<mapping>
  <item><PropertyName>EntryID</PropertyName><ColumnName>ID</ColumnName><PrimaryKey>true</PrimaryKey></item>
  <item><PropertyName>Importance</PropertyName><ColumnName>Priority</ColumnName><PropertyType>Int32</PropertyType><MapTo>0:Low;1:Normal;2:High</MapTo></item>
</mapping>";

		[Fact]
		public void V1FileGivesSubscriptionWithItemsFilterAndSchedule()
		{
			var subscriptions = new FTSubscriptions();
			FTSubscription[] added = subscriptions.Add(Encoding.UTF8.GetBytes(Subscription));

			FTSubscription sample = Assert.Single(added);
			// Subscriptions are looked up by name regardless of case.
			Assert.Same(sample, subscriptions["sample"]);
			Assert.True(sample.Enabled);
			Assert.Equal("Default", sample.Connection.ConnectionName);
			Assert.Equal(2, sample.SubItems.Count);
			FTSubscriptionItem contacts = sample.SubItems[0], tasks = sample.SubItems[1];
			Assert.Equal(new[] { "Contacts", "Tasks" }, new[] { contacts.Name, tasks.Name });
			Assert.Equal(SyncDirection.Bidirectional, tasks.SyncDirection);
			Assert.Equal("IPF.Task", tasks.FolderType);
			// Contacts has no schedule of its own and takes the subscription's; Tasks keeps its
			// own.
			Assert.Equal("days=* start=08:00 end=18:00 period=30", contacts.Schedule);
			Assert.Equal("days=Monday,Friday period=5", tasks.Schedule);
			// NotEquals becomes "<>" and the single quote in the value is doubled.
			Assert.Equal("LastName <> 'O''Neil'", contacts.GetClientFilterExpression("yyyy-MM-dd"));
			// An item with no client filter gives an empty expression.
			Assert.Equal("", tasks.GetClientFilterExpression("yyyy-MM-dd"));
		}

		[Fact]
		public void FileWithBadItemRowsAndBothSectionsLoadsAndSaves()
		{
			// Only Good is valid: BadOrder has an order that is not a number and NoFilterValue has
			// a server filter without a value, so both are dropped.
			const string items = "<item><name>Good</name><table>A</table></item><item><name>BadOrder</name><order>first</order></item>"
				+ "<item><name>NoFilterValue</name><serverFilter><column>Region</column></serverFilter></item>";
			string file = Path.GetTempFileName();
			try
			{
				// Layout with both localSubscriptions and remoteSubscriptions sections; the result
				// lists the local subscription first, then the remote one.
				File.WriteAllText(file, "<subscriptions><localSubscriptions><subscription><name>O'Neil's</name><enabled>true</enabled>" + items
					+ "</subscription></localSubscriptions><remoteSubscriptions><name>Remote</name><connection><webService>http://127.0.0.1/</webService></connection></remoteSubscriptions></subscriptions>");
				FTSubscription[] v1 = new FTSubscriptions().Add(file);
				// The older layout, with subscription directly under the root, must keep the same
				// items.
				FTSubscription[] v0 = new FTSubscriptions().Add(Encoding.UTF8.GetBytes("<subscriptions><subscription><name>Old</name>" + items + "</subscription></subscriptions>"));

				Assert.Equal(new[] { "O'Neil's", "Remote" }, Array.ConvertAll(v1, s => s.Name));
				Assert.Equal(new[] { "Good" }, v1[0].SubItems.ConvertAll(i => i.Name));
				Assert.Equal(new[] { "Good" }, v0[0].SubItems.ConvertAll(i => i.Name));

				// FileName points Save back at the temporary file, and the dictionary overrides
				// enabled with false, which the reload then reads.
				v1[0].FileName = file;
				v1[0].Save(new Dictionary<string, string> { { "enabled", "false" } });
				Assert.False(new FTSubscriptions().Add(file)[0].Enabled);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void MappingConvertsValuesWithMapTo()
		{
			var mapping = new FTMapping(Encoding.UTF8.GetBytes(Mapping));

			Assert.Equal(new[] { "ID" }, mapping.PrimaryKey);
			FTMappingItem importance = mapping["importance"];
			Assert.Equal(typeof(int), importance.PropertyType);
			// GetClientValue turns a name into its code, so "High" gives "2" and an unknown name
			// gives "0"; GetServerValue turns code 1 back into "Normal".
			Assert.Equal("2", importance.GetClientValue("High"));
			Assert.Equal("0", importance.GetClientValue("Unknown"));
			Assert.Equal("Normal", importance.GetServerValue(1));

			// Assigning through the indexer adds an item, and it must survive the serialisation
			// below.
			mapping["Subject"] = new FTMappingItem { PropertyName = "Subject", ColumnName = "Title" };
			FTMapping copy;
			using (var stream = new MemoryStream())
			{
				new BinaryFormatter().Serialize(stream, mapping);
				stream.Position = 0;
				copy = (FTMapping)new BinaryFormatter().Deserialize(stream);
			}
			// After the round trip the added item is found regardless of case and the MapTo
			// conversion still works.
			Assert.Equal("Title", copy["subject"].ColumnName);
			Assert.Equal("2", copy["importance"].GetClientValue("High"));
		}
	}
}
