/*
 * Writes a user name and password into a byte buffer with a BinaryWriter, protects the buffer with
 * Windows data protection for the current user plus a fixed entropy, and stores it in the
 * credentials file. Decrypt reverses these steps in the same order. A file can therefore only be
 * read back by the same Windows user, with the same entropy.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JaldaRel.Server.Authentication
{
    // Writes credentials to their file encrypted for the current user (Windows data protection) and reads them back.
    public class FTAuthentication : IDisposable
    {
        /// <summary>
        /// Protect and Unprotect must get the same entropy; changing it makes existing credential
        /// files unreadable.
        /// </summary>
        private static readonly byte[] entropy = Encoding.UTF8.GetBytes("JaldaRel.Server.Authentication.FTCredentials");

        public void Encrypt(FTCredentials credentials)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
                {
                    // Null values are stored as empty strings. The strings are length-prefixed,
                    // and Decrypt reads them back in this same order.
                    writer.Write(credentials.UserName ?? string.Empty);
                    writer.Write(credentials.Password ?? string.Empty);
                }
                byte[] data = ProtectedData.Protect(stream.ToArray(), entropy, DataProtectionScope.CurrentUser);
                // The folder is created only when the path has one; a bare file name is written
                // relative to the current directory.
                string folder = Path.GetDirectoryName(credentials.FilePath);
                if (!string.IsNullOrEmpty(folder))
                    Directory.CreateDirectory(folder);
                File.WriteAllBytes(credentials.FilePath, data);
            }
        }

        public void Decrypt(FTCredentials credentials)
        {
            // Unprotect throws when the file was written by another user or has been altered.
            byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(credentials.FilePath), entropy, DataProtectionScope.CurrentUser);
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                credentials.UserName = reader.ReadString();
                credentials.Password = reader.ReadString();
            }
        }

        public void Dispose()
        {
        }
    }
}
