/*
 * Wraps a meeting item in FTMailItem without adding members, so it maps and saves as a mail item.
 */
using Microsoft.Win32;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTMeetingItem : FTMailItem
    {
        public FTMeetingItem(IRDOMeetingItem outlookItem)
            : base(outlookItem)
        {
        }
    }
}
