/*
 * Round-trips the sample subscription and mapping from SubscriptionTests through both providers:
 * the database provider stores them in ftDraraNiaSubscriptions, the file-system provider under a
 * temporary folder. Each is read back, parsed with FTSubscriptions and FTMapping, and its rows or
 * folder are removed in finally.
 */
using System;
using System.IO;
using System.Text;
using JaldaRel.Data;
using JaldaRel.SubscriptionProviders;
using JaldaRel.Subscriptions;
using Xunit;

namespace DraraNia.Tests.Foundation
{
	[Collection("Settings")]
	public class SubscriptionProviderTests
	{
		[Fact]
		public void DatabaseProviderReturnsSubscriptionAndMapping()
		{
			var provider = new FTDbSubscriptionProvider();
			try
			{
				provider.WriteSubscription("ProviderTests.xml", Encoding.UTF8.GetBytes(SubscriptionTests.Subscription));
				provider.WriteMapping("ProviderTests", Encoding.UTF8.GetBytes(SubscriptionTests.Mapping));

				// With a null argument the list comes from the database and has to include the
				// name just written.
				Assert.Contains("ProviderTests.xml", provider.ReadSubscriptionList(null));
				Assert.Equal("Sample", Assert.Single(new FTSubscriptions().Add(provider.ReadSubscription("ProviderTests.xml"))).Name);
				Assert.Equal(new[] { "ID" }, new FTMapping(provider.ReadMapping("ProviderTests")).PrimaryKey);
				// Asking for a mapping under the subscription's file name gives null, so
				// subscriptions and mappings stay apart in the table.
				Assert.Null(provider.ReadMapping("ProviderTests.xml"));
			}
			finally
			{
				// The LIKE pattern removes both rows written above, the subscription and the
				// mapping.
				FTDbCommand delete = provider.Connection.CreateCommand("DELETE FROM ftDraraNiaSubscriptions WHERE FileName LIKE @Name");
				delete.AddParameter("@Name", typeof(string), "ProviderTests%");
				delete.ExecuteNonQuery();
			}
		}

		[Fact]
		public void FileSystemProviderReturnsSubscriptionAndMapping()
		{
			string folder = Path.Combine(Path.GetTempPath(), "DraraNia.Tests." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(folder, "Subscriptions", "Local"));
			Directory.CreateDirectory(Path.Combine(folder, "Mappings"));
			try
			{
				var provider = new FTFsSubscriptionProvider();
				// The file-system provider takes the subscription as a string and the mapping as
				// bytes.
				provider.WriteSubscription(Path.Combine(folder, "Subscriptions", "Local", "Sample.xml"), SubscriptionTests.Subscription);
				provider.WriteMapping(Path.Combine(folder, "Mappings", "Tasks.xml"), Encoding.UTF8.GetBytes(SubscriptionTests.Mapping));

				// Listing the Subscriptions folder finds the file in its Local subfolder, and
				// exactly one such file.
				string file = Assert.Single(provider.ReadSubscriptionList(Path.Combine(folder, "Subscriptions")));
				Assert.Equal("Sample", Assert.Single(new FTSubscriptions().Add(provider.ReadSubscription(file))).Name);
				Assert.Equal(new[] { "ID" }, new FTMapping(provider.ReadMapping(Path.Combine(folder, "Mappings", "Tasks.xml"))).PrimaryKey);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
