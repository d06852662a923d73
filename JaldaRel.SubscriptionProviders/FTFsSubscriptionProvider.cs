using System;
using System.IO;
using System.Text;
using JaldaRel.Interfaces.Subscriptions;

namespace JaldaRel.SubscriptionProviders
{
    /// <summary>
    ///     Implementation of the <see cref="JaldaRel.Interfaces.Subscriptions.IFTSubscriptionProvider" />
    ///     contract for file system connections.
    /// </summary>
    public class FTFsSubscriptionProvider : IFTSubscriptionProvider
    {
        /// <summary>
        ///     Initializes a new instance <see cref="FTFsSubscriptionProvider" />.
        /// </summary>
        public FTFsSubscriptionProvider()
        {
        }

        #region IFTSubscriptionProvider Member

        /// <summary>
        ///     Does not release anything; no resources are held.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        ///     Read list of the subscription files.
        /// </summary>
        /// <param name="folder">Base folder for reading subscription files.</param>
        /// <returns>Returns the list of the subscription names.</returns>
        public string[] ReadSubscriptionList(string folder)
        {
            return Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
        }

        /// <summary>
        ///     Read all bytes from the subscription file.
        /// </summary>
        /// <param name="fileName">Name of the subscription.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadSubscription(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        ///     Read all bytes from the subscription XML Schema file.
        /// </summary>
        /// <param name="fileName">Name of the subscription schema.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadSubscriptionXmlSchema(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        ///     Remove the read only attribute.
        /// </summary>
        /// <param name="fileName">Name of the file to fix its attributes.</param>
        private void FixFileAttibutes(string fileName)
        {
            if (File.Exists(fileName))
            {
                FileAttributes attributes = File.GetAttributes(fileName);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(fileName, FileAttributes.Normal);
                }
            }
        }

        /// <summary>
        ///     Write all bytes to the subscritpion file.
        /// </summary>
        /// <param name="fileName">File to write.</param>
        /// <param name="subscription">Byte array to write to the file.</param>
        public void WriteSubscription(string fileName, byte[] subscription)
        {
            FixFileAttibutes(fileName);

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }


            File.WriteAllBytes(fileName, subscription);
        }

        /// <summary>
        ///     Write all bytes to the subscritpion file.
        /// </summary>
        /// <param name="fileName">File to write.</param>
        /// <param name="subscription">String to write to the file.</param>
        public void WriteSubscription(string fileName, string subscription)
        {
            FixFileAttibutes(fileName);

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            File.WriteAllText(fileName, subscription, Encoding.UTF8);
        }

        /// <summary>
        ///     Read list of the mapping files.
        /// </summary>
        /// <param name="folder">Base folder for reading mapping files.</param>
        /// <returns>Returns the list of the mapping names.</returns>
        public string[] ReadMappingList(string folder)
        {
            return Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories);
        }

        /// <summary>
        ///     Read all bytes from the mapping file.
        /// </summary>
        /// <param name="fileName">Name of the mapping.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadMapping(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        ///     Read all bytes from the mapping XML Schema file.
        /// </summary>
        /// <param name="fileName">Name of the mapping schema.</param>
        /// <returns>Returns the array of bytes read from the file.</returns>
        public byte[] ReadMappingXmlSchema(string fileName)
        {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        ///     Write all bytes to the mapping file.
        /// </summary>
        /// <param name="fileName">File to write.</param>
        /// <param name="mapping">Byte array to write to the file.</param>
        public void WriteMapping(string fileName, byte[] mapping)
        {
            FixFileAttibutes(fileName);

            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            File.WriteAllBytes(fileName, mapping);
        }

        #endregion
    }
}
