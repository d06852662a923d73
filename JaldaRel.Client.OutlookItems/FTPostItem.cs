/*
 * Wraps a post item in FTMailItem unchanged, so it is mapped and saved as a mail item.
 */
using Microsoft.Win32;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTPostItem : FTMailItem
    {
        public FTPostItem(IRDOPostItem outlookItem)
            : base(outlookItem)
        {
        }
    }
}
