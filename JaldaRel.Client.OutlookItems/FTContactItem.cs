/*
 * Wraps a Redemption contact and gives real storage to the Email1Address and FileAs fields, which
 * FTMailItem answers with empty strings and ignores on write.
 */
using Microsoft.Win32;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTContactItem : FTMailItem
    {
        public FTContactItem(IRDOContactItem outlookContact)
            : base(outlookContact)
        {
        }

        private IRDOContactItem OutlookContact
        {
            get
            {
                return OutlookItem as IRDOContactItem;
            }
        }

        /// <summary>
        /// Through FTMailItem.SetValue, a null or DBNull value for "email1address" clears this
        /// address, because that case assigns null before any new value.
        /// </summary>
        public override string Email1Address
        {
            get
            {
                return this.OutlookContact.Email1Address;
            }
            set
            {
                this.OutlookContact.Email1Address = value;
            }
        }

        public override string FileAs
        {
            get
            {
                return this.OutlookContact.FileAs;
            }
            set
            {
                this.OutlookContact.FileAs = value;
            }
        }
    }
}
