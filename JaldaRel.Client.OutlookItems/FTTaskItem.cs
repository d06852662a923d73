/*
 * Wraps a Redemption task and maps the names "startdate", "duedate" and "contactnames" on top of
 * FTMailItem, sending every other name there. Start and due dates pass through with no UTC
 * conversion, and setting one does not change the other.
 */
using Microsoft.Win32;
using System;
using System.Data;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTTaskItem : FTMailItem
    {
        public FTTaskItem(IRDOTaskItem outlookTask)
            : base(outlookTask)
        {
        }

        private IRDOTaskItem OutlookTask
        {
            get
            {
                return OutlookItem as IRDOTaskItem;
            }
        }

        public string ContactNames
        {
            get
            {
                return this.OutlookTask.ContactNames;
            }
        }

        /// <summary>
        /// Contacts linked to the task, as the array the store returns; read-only here.
        /// </summary>
        public Array Contacts
        {
            get
            {
                return this.OutlookTask.Contacts;
            }
        }

        public int PercentComplete
        {
            get
            {
                return this.OutlookTask.PercentComplete;
            }
            set
            {
                this.OutlookTask.PercentComplete = value;
            }
        }

        public DateTime StartDate
        {
            get
            {
                return this.OutlookTask.StartDate;
            }
            set
            {
                this.OutlookTask.StartDate = value;
            }
        }

        public DateTime DueDate
        {
            get
            {
                return this.OutlookTask.DueDate;
            }
            set
            {
                this.OutlookTask.DueDate = value;
            }
        }

        public override bool GetValue(string propName, out object value)
        {
            value = null;
            switch (propName.ToLower())
            {
                // Claimed as handled but never read: the value stays null, so FTMailItem.Save
                // writes DBNull into a mapped column instead of trying another route.
                case "contactnames":
                    return true;
                case "startdate":
                    // A CDO constant of the same name wins and yields the raw stored field; the
                    // typed property is used only when no such constant exists.
                    if (GetDateTime(propName, out value))
                        return true;
                    value = StartDate;
                    return true;
                case "duedate":
                    if (GetDateTime(propName, out value))
                        return true;
                    value = DueDate;
                    return true;
                default:
                    return base.GetValue(propName, out value);
            }
        }

        public override bool SetValue(string propName, Object value)
        {
            switch (propName.ToLower())
            {
                // Writes are dropped yet reported as handled, so no CDO or user property is
                // created for this name.
                case "contactnames":
                    return true;
                case "startdate":
                    // Null or DBNull leaves the date unchanged but still returns true.
                    if (value != null && value != System.DBNull.Value) StartDate = Convert.ToDateTime(value);
                    return true;
                case "duedate":
                    if (value != null && value != System.DBNull.Value) DueDate = Convert.ToDateTime(value);
                    return true;
                default:
                    return base.SetValue(propName, value);
            }
        }

    }
}
