/*
 * Wraps a Redemption journal entry and maps its Start, End, Duration and Type fields by name on
 * top of FTMailItem. Unlike the appointment wrapper, the time properties pass values through with
 * no UTC conversion, and setting one does not move the others. Every other field name goes to
 * FTMailItem. The file also declares FTLinks, a class with only an empty constructor.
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
    public class FTJournaltem : FTMailItem
    {
        public FTJournaltem(IRDOJournalItem outlookActivity)
            : base(outlookActivity)
        {
        }

        private IRDOJournalItem OutlookActivity
        {
            get
            {
                return OutlookItem as IRDOJournalItem;
            }
        }

        public DateTime End
        {
            get
            {
                return this.OutlookActivity.End;
            }
            set
            {
                this.OutlookActivity.End = value;
            }
        }

        public DateTime Start
        {
            get
            {
                return this.OutlookActivity.Start;
            }
            set
            {
                this.OutlookActivity.Start = value;
            }
        }

        public int Duration
        {
            get
            {
                return this.OutlookActivity.Duration;
            }
            set
            {
                this.OutlookActivity.Duration = value;
            }
        }

        public string Type
        {
            get
            {
                return this.OutlookActivity.Type;
            }
            set
            {
                this.OutlookActivity.Type = value;
            }
        }

        public override bool GetValue(string propName, out object value)
        {
            value = null;
            switch (propName.ToLower())
            {
                case "end":
                    // A CDO constant of the same name wins and yields the raw stored field; the
                    // typed property answers only when no such constant exists.
                    if (GetDateTime(propName, out value))
                        return true;
                    value = End;
                    return true;
                case "start":
                    if (GetDateTime(propName, out value))
                        return true;
                    value = Start;
                    return true;
                case "duration":
                    value = Duration;
                    return true;
                // The journal type is a plain string, read and written as text.
                case "type":
                    value = Type;
                    return true;

                default:
                    return base.GetValue(propName, out value);
            }
        }

        public override bool SetValue(string propName, Object value)
        {
            switch (propName.ToLower())
            {
                case "end":
                    // Null or DBNull keeps the stored value but still returns true, so
                    // FTMailItem.Save uses neither a CDO property nor a user property for these
                    // names.
                    if (value != null && value != System.DBNull.Value) End = Convert.ToDateTime(value);
                    return true;
                case "start":
                    if (value != null && value != System.DBNull.Value) Start = Convert.ToDateTime(value);
                    return true;
                case "duration":
                    if (value != null && value != System.DBNull.Value) Duration = Convert.ToInt32(value);
                    return true;
                case "type":
                    // Convert.ToString turns any non-null value, such as a number, into text
                    // before it is stored.
                    if (value != null && value != System.DBNull.Value) Type = Convert.ToString(value);
                    return true;
                default:
                    return base.SetValue(propName, value);
            }
        }
    }
    /// <summary>
    /// Holds no state; its only member is an empty parameterless constructor.
    /// </summary>
    public class FTLinks
    {
        public FTLinks()
        {

        }
    }
}
