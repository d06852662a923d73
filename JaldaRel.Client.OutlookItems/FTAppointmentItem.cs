/*
 * Wraps a Redemption appointment so its times can be read and written by field name on top of the
 * mail-item mapping. Start, End and Duration hand out UTC but store local time, and each setter
 * moves a partner value so the three stay consistent; every other name goes to FTMailItem.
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
    public class FTAppointmentItem : FTMailItem
    {
        public FTAppointmentItem(IRDOAppointmentItem outlookItem)
            : base(outlookItem)
        {
        }

        private IRDOAppointmentItem OutlookActivity
        {
            get
            {
                return OutlookItem as IRDOAppointmentItem;
            }
        }

        public DateTime End
        {
            get
            {
                return this.OutlookActivity.End.ToUniversalTime();
            }
            set
            {
                // ToLocalTime treats a value of unspecified kind as UTC. Start then moves to keep
                // the span: with Duration 60 and End set to 15:00 UTC, Start becomes 14:00 UTC.
                this.OutlookActivity.End = value.ToLocalTime();
                this.OutlookActivity.Start = this.End.AddMinutes(-Duration).ToLocalTime();
            }
        }

        public DateTime Start
        {
            get
            {
                return this.OutlookActivity.Start.ToUniversalTime();
            }
            set
            {
                this.OutlookActivity.Start = value.ToLocalTime();
                // End follows Start by Duration minutes, so moving Start shifts the appointment
                // rather than stretching it.
                this.OutlookActivity.End = this.Start.AddMinutes(Duration).ToLocalTime();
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
                // The new length is applied by moving End; Start stays where it is.
                this.OutlookActivity.End = this.Start.AddMinutes(Duration).ToLocalTime();
            }
        }

        public override bool GetValue(string propName, out object value)
        {
            value = null;
            switch (propName.ToLower())
            {
                case "end":
                    // A CDO constant of this name wins and returns the raw stored field without
                    // the UTC conversion; the typed property answers only when no such constant
                    // exists.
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
                default:
                    return base.GetValue(propName, out value);
            }
        }

        public override bool SetValue(string propName, Object value)
        {
            switch (propName.ToLower())
            {
                case "end":
                    // Null or DBNull keeps the stored time but still returns true, so
                    // FTMailItem.Save tries no CDO or user property route for this name.
                    if (value != null && value != System.DBNull.Value) End = Convert.ToDateTime(value);
                    return true;
                case "start":
                    if (value != null && value != System.DBNull.Value) Start = Convert.ToDateTime(value);
                    return true;
                case "duration":
                    if (value != null && value != System.DBNull.Value) Duration = Convert.ToInt32(value);
                    return true;
                default:
                    return base.SetValue(propName, value);
            }
        }

    }
}
