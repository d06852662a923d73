/*
 * Keeps the Redemption attachment collection passed to its constructor in a private field and
 * offers no members that read or change it.
 */
using Microsoft.Win32;
using System;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTAttachments : IDisposable
    {
        /// <summary>
        /// Set once by the constructor and never replaced.
        /// </summary>
        private IRDOAttachments outlookAttachments;

        public FTAttachments(IRDOAttachments outlookAttachments)
        {
            this.outlookAttachments = outlookAttachments;
        }

        #region IDisposable Members
        public void Dispose()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
