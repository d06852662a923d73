/*
 * Exercises the licensing and credential classes against files in a per-instance temporary folder,
 * which the constructor creates and Dispose removes. One test builds a licence provider on a
 * subscription whose two connections use a local MySQL server and expects the Undefined licence
 * type back. Two tests write a serialized FTLicense through WriteLicenceFile, one bound to a
 * changed MAC address and one with an invalid CRC, and expect the validity check to refuse both.
 * The last test round-trips user credentials through FTAuthentication and checks that the file
 * never holds the password as readable text.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using JaldaRel.Client.Licensing;
using JaldaRel.Configuration;
using JaldaRel.Server.Authentication;
using JaldaRel.Subscriptions;
using Xunit;

namespace DraraNia.Tests.Licensing
{
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// Used for both the ordinary and the admin connection of the subscription in the first
        /// test.
        /// </summary>
        const string Server = "Server=127.0.0.1;Port=3306;Database=DraraNia;Uid=DraraNia;Pwd=DraraNia;SslMode=None";
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no dashes) gives each test instance its own folder,
        /// so licence and credential files never collide between tests.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "DraraNia.Licensing." + Guid.NewGuid().ToString("N"));

        public LicensingTests()
        {
            Directory.CreateDirectory(folder);
            // Set before any licensing object is created in the tests, so they read the
            // Configuration folder next to the test binaries.
            FTSettings.AppConfigurationFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration");
        }

        public void Dispose()
        {
            // The recursive delete also removes the licence and credential files the tests wrote
            // into the folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void NoLicenceRowLeadsToTheNoLicencePath()
        {
            ConnectionStringSettings settings = new ConnectionStringSettings("Default", Server, "MySql.Data.MySqlClient");
            FTSubscription subscription = new FTSubscription();
            subscription.Name = "Sample";
            subscription.Connection = new FTConnection(settings, null);
            subscription.AdminConnection = new FTConnection(settings, null);
            using (IFTClientLicenseProvider provider = new FTClientLicenseProvider(subscription, false))
            {
                // Null leading arguments and the empty GUID describe an unknown client; the
                // expected answer is Undefined, not an exception.
                Assert.Equal(FTLicense.LicenseType.Undefined, provider.GetLicenseType(null, null, null, "1.0.0.0", Guid.Empty.ToString(), ""));
                // GetProfessionalPrivate asks this with the entry assembly's version; the test host has no entry assembly.
                Assert.Equal(FTLicense.LicenseType.Undefined, new FTLicenseManager(false, null).IsProfessionalPrivate("1.0.0.0"));
            }
        }

        // Files as another computer or a forged licence would leave them; their CRC is never a valid one.
        string WriteLicenceFile(byte[] mac)
        {
            FTLicense license = new FTLicense();
            license.Type = FTLicense.LicenseType.ProfessionalPrivate;
            license.Duration = -1;
            // A support end date a year ahead keeps that date from being the reason a file is
            // refused.
            license.SupportEndDate = DateTime.Now.AddYears(1);
            license.CRC = new byte[24];
            if (mac != null)
                typeof(FTLicense).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(license, mac);
            string path = Path.Combine(folder, "ProfessionalPrivate.2dblic");
            using (Stream stream = File.Create(path))
                new BinaryFormatter().Serialize(stream, license);
            return path;
        }

        [Fact]
        public void LicenceFileOfAnotherComputerIsRefused()
        {
            // Cloning leaves the machine's own MAC array unchanged; flipping the lowest bit of the
            // sixth byte yields an address that differs only there.
            byte[] other = (byte[])FTNetInterfaces.MacAddress().Clone();
            other[5] ^= 0x01;
            string path = WriteLicenceFile(other);
            // The refusal is expected to arrive wrapped, so the message is checked on the
            // InnerException.
            Exception refused = Assert.ThrowsAny<Exception>(() => new FTLicenseProvider().GetLicFile(path));
            Assert.Equal("Файл ключа доступа поврежден или не доступен", refused.InnerException.Message);
            Assert.False(new FTLicenseManager(false, null).IsFileValid(path, "1.0.0.0"));
        }

        [Fact]
        public void LicenceFileWithWrongCrcIsRefused()
        {
            string path = WriteLicenceFile(null);
            // Without a changed MAC the file still deserializes; only the full validity check
            // refuses it, on the CRC.
            Assert.NotNull(new FTLicenseProvider().GetLicFile(path));
            Assert.False(new FTLicenseManager(false, null).IsFileValid(path, "1.0.0.0"));
        }

        [Fact]
        public void CredentialsComeBackFromTheirFileEncrypted()
        {
            string path = Path.Combine(folder, "UserCredentials_Sample.data");
            // Both credential objects point at the same path: Encrypt stores the first one there,
            // and Decrypt fills the second one from it.
            FTCredentials written = new FTCredentials(path);
            written.UserName = @"CORP\jdoe";
            // The non-ASCII character checks that the round trip keeps characters outside ASCII.
            written.Password = "Secret-Pässword";
            using (FTAuthentication authentication = new FTAuthentication())
                authentication.Encrypt(written);

            FTCredentials read = new FTCredentials(path);
            using (FTAuthentication authentication = new FTAuthentication())
                authentication.Decrypt(read);
            Assert.Equal(@"CORP\jdoe", read.UserName);
            Assert.Equal("Secret-Pässword", read.Password);
            // Code page 28591 maps every byte to exactly one char, so the raw file can be searched
            // as text without losing or merging bytes.
            string bytes = Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
            Assert.DoesNotContain("Secret", bytes);
            // This second search catches the password if it were stored as UTF-16, where each
            // ASCII letter is followed by a zero byte.
            Assert.DoesNotContain("S\0e\0c\0r\0e\0t", bytes);
        }
    }
}
