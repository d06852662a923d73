using System.Text;
using JaldaRel.Subscriptions;
using Microsoft.Synchronization.Data;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	public class SubscriptionTests
	{
		internal const string Subscription = @"<subscriptions><localSubscriptions><subscription>
  <name>Sample</name><enabled>true</enabled><schedule>days=* start=08:00 end=18:00 period=30</schedule>
  <connection><connectionName>Default</connectionName></connection>
  <item><name>Contacts</name><enabled>true</enabled><folder>{olFolderContacts}</folder><folderType>IPF.Contact</folderType>
    <table>Contacts</table><mapping>Contacts</mapping><direction>Bidirectional</direction>
    <clientFilter><column>LastName</column><value>O'Neil</value><operation>NotEquals</operation></clientFilter></item>
  <item><name>Tasks</name><enabled>true</enabled><folder>{olFolderTasks}</folder><folderType>IPF.Task</folderType>
    <table>Tasks</table><mapping>Tasks</mapping><direction>Bidirectional</direction><schedule>days=Monday,Friday period=5</schedule></item>
</subscription></localSubscriptions></subscriptions>";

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
			Assert.Same(sample, subscriptions["sample"]);
			Assert.True(sample.Enabled);
			Assert.Equal("Default", sample.Connection.ConnectionName);
			Assert.Equal(2, sample.SubItems.Count);
			FTSubscriptionItem contacts = sample.SubItems[0], tasks = sample.SubItems[1];
			Assert.Equal(new[] { "Contacts", "Tasks" }, new[] { contacts.Name, tasks.Name });
			Assert.Equal(SyncDirection.Bidirectional, tasks.SyncDirection);
			Assert.Equal("IPF.Task", tasks.FolderType);
			Assert.Equal("days=* start=08:00 end=18:00 period=30", contacts.Schedule);
			Assert.Equal("days=Monday,Friday period=5", tasks.Schedule);
			Assert.Equal("LastName <> 'O''Neil'", contacts.GetClientFilterExpression("yyyy-MM-dd"));
			Assert.Equal("", tasks.GetClientFilterExpression("yyyy-MM-dd"));
		}

		[Fact]
		public void MappingConvertsValuesWithMapTo()
		{
			var mapping = new FTMapping(Encoding.UTF8.GetBytes(Mapping));

			Assert.Equal(new[] { "ID" }, mapping.PrimaryKey);
			FTMappingItem importance = mapping["importance"];
			Assert.Equal(typeof(int), importance.PropertyType);
			Assert.Equal("2", importance.GetClientValue("High"));
			Assert.Equal("0", importance.GetClientValue("Unknown"));
			Assert.Equal("Normal", importance.GetServerValue(1));
		}
	}
}
