/*
 * Wraps a Redemption attachment and exposes its content, names, position, sizes and times as
 * properties that read and write straight through to it. It also gets FTItem's property-tag access
 * to the attachment's MAPI fields, and its Dispose comes from FTItem, which releases nothing.
 */
using Microsoft.Win32;
using System;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTAttachment : FTItem, IDisposable
    {

        public FTAttachment(IRDOAttachment outlookAttachment)
            : base(outlookAttachment)
        {
        }

        /// <summary>
        /// Typed view of the wrapped object; it is null when that object is not an attachment, and
        /// every property below then throws on access.
        /// </summary>
        private IRDOAttachment OutlookAttachment
        {
            get
            {
                return OutlookItem as IRDOAttachment;
            }
        }

        /// <summary>
        /// Raw attachment content; the as-cast yields null when the store returns something other
        /// than a byte array.
        /// </summary>
        public byte[] AsArray
        {
            get
            {
                return this.OutlookAttachment.AsArray as byte[];
            }
            set
            {
                this.OutlookAttachment.AsArray = value;
            }
        }

        public string AsText
        {
            get
            {
                return this.OutlookAttachment.AsText;
            }
            set
            {
                this.OutlookAttachment.AsText = value;
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return this.OutlookAttachment.CreationTime;
            }
        }

        public DateTime LastModificationTime
        {
            get
            {
                return this.OutlookAttachment.LastModificationTime;
            }
        }

        public string DisplayName
        {
            get
            {
                return this.OutlookAttachment.DisplayName;
            }
            set
            {
                this.OutlookAttachment.DisplayName = value;
            }
        }

        public string FileName
        {
            get
            {
                return this.OutlookAttachment.FileName;
            }
            set
            {
                this.OutlookAttachment.FileName = value;
            }
        }

        public int FileSize
        {
            get
            {
                return this.OutlookAttachment.FileSize;
            }
        }

        public string PathName
        {
            get
            {
                return this.OutlookAttachment.PathName;
            }
            set
            {
                this.OutlookAttachment.PathName = value;
            }
        }

        /// <summary>
        /// Passed through unchanged; FTMailItem.Save adds its attachments at position 0.
        /// </summary>
        public int Position
        {
            get
            {
                return this.OutlookAttachment.Position;
            }
            set
            {
                this.OutlookAttachment.Position = value;
            }
        }

        public int Size
        {
            get
            {
                return this.OutlookAttachment.Size;
            }
        }

        /// <summary>
        /// Read-only through this wrapper; FTMailItem.Save creates by-value attachments.
        /// </summary>
        public rdoAttachmentType Type
        {
            get
            {
                return this.OutlookAttachment.Type;
            }
        }
    }
}
