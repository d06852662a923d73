/*
 * Wraps a Redemption message and copies one row of a subscription's data table onto it, then saves
 * it. Save walks the subscription's fields, finds each field's column through the mapping,
 * converts the value and its time zone, and writes it by one of three routes: a typed property
 * through SetValue, a CDO-defined MAPI property, or a text user property. After the first two
 * routes the stored value is read back into the row. Matching rows of an attachment table are then
 * added as attachments before the item is saved. Subclasses extend GetValue and SetValue with
 * their own names.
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
    public class FTMailItem : FTItem
    {
        public FTMailItem(IRDOMail outlookMail)
            : base(outlookMail)
        {
        }

        private IRDOMail OutlookMail
        {
            get
            {
                return OutlookItem as IRDOMail;
            }
        }

        public string EntryID
        {
            get
            {
                return this.OutlookMail.EntryID;
            }
        }

        public string Categories
        {
            get
            {
                return this.OutlookMail.Categories;
            }
            set
            {
                this.OutlookMail.Categories = value;
            }
        }

        public string Companies
        {
            get
            {
                return this.OutlookMail.Companies;
            }
            set
            {
                this.OutlookMail.Companies = value;
            }
        }

        public string HTMLBody
        {
            get
            {
                return this.OutlookMail.HTMLBody;
            }
            set
            {
                this.OutlookMail.HTMLBody = value;
            }
        }

        public string MessageClass
        {
            get
            {
                return this.OutlookMail.MessageClass;
            }
        }

        public DateTime CreationTime
        {
            get
            {
                return this.OutlookMail.CreationTime;
            }
        }

        public DateTime LastModificationTime
        {
            get
            {
                return this.OutlookMail.LastModificationTime;
            }
        }

        public string To
        {
            get
            {
                return this.OutlookMail.To;
            }
            set
            {
                this.OutlookMail.To = value;
            }
        }

        public IRDOAttachments Attachments
        {
            get
            {
                return this.OutlookMail.Attachments;
            }
        }

        public IRDORecipients Recipients
        {
            get
            {
                return this.OutlookMail.Recipients;
            }
        }

        public IRDOUserProperties UserProperties
        {
            get
            {
                return this.OutlookMail.UserProperties;
            }
        }

        /// <summary>
        /// Non-contact items have no such field: reads give an empty string and writes are dropped,
        /// yet SetValue still reports the name as handled. FTContactItem overrides both.
        /// </summary>
        public virtual string Email1Address
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual string FileAs
        {
            get
            {
                return "";
            }
            set
            {
            }
        }

        public virtual bool Sent
        {
            get
            {
                return this.OutlookMail.Sent;
            }
            set
            {
                // Any exception from the store while setting Sent is swallowed, so the flag may
                // stay unchanged without an error reaching Save.
                try
                {
                    this.OutlookMail.Sent = value;
                }
                catch { }
            }
        }

        public virtual bool UnRead
        {
            get
            {
                return this.OutlookMail.UnRead;
            }
            set
            {
                this.OutlookMail.UnRead = value;
            }
        }

        /// <summary>
        /// Each field runs in its own try block; any exception is logged with the field name and
        /// the loop moves on, so one bad field stops neither the rest nor the final Save.
        /// </summary>
        public void Save(FTSubscriptionItem subscriptionItem, DataRow row)
        {
            // A deleted row's current values cannot be read, so such a row is left alone and the
            // item is not saved.
            if (row.RowState == DataRowState.Deleted) return;
            DataColumnCollection columns = row.Table.Columns;
            FTMapping mapping = subscriptionItem.Mapping;
            // Field names are compared against this upper-cased name, so MessageClass in any
            // casing is skipped; the wrapper has no setter for it.
            string messageClass = "MessageClass".ToUpper();

            foreach (string fieldName in subscriptionItem.Fields)
            {
                try
                {
                    string name = fieldName;
                    if (name.ToUpper() == messageClass) continue;
                    FTMappingItem mappingItem = mapping[name];
                    // Fields the mapping marks as not writable are skipped before the row is
                    // touched.
                    if (!mappingItem.CanWrite) continue;
                    string columnName = mappingItem.ColumnName;
                    if (!string.IsNullOrEmpty(columnName))
                    {
                        // When the mapped column is missing from the table, a column named after
                        // the field is used; failing that, another mapping entry with the same
                        // column name lends its property name if the table has that column. With
                        // none of these, the field is skipped.
                        if (!columns.Contains(columnName))
                        {
                            if (columns.Contains(name))
                                columnName = name;
                            else
                            {
                                string colName = null;
                                foreach (FTMappingItem mi in mapping)
                                {
                                    if (mi.ColumnName == columnName && columns.Contains(mi.PropertyName))
                                    {
                                        colName = mi.PropertyName;
                                        break;
                                    }
                                }
                                if (colName == null)
                                    continue;
                                else
                                    columnName = colName;
                            }
                        }
                    }
                    object value = null;
                    // Without a column the mapping's own Value is written, so constant fields work
                    // even when the row lacks them.
                    if (string.IsNullOrEmpty(columnName))
                        value = mappingItem.Value;
                    else
                        value = row[columnName];
                    // DBNull becomes null first, so GetClientValue only ever sees null for a
                    // missing value.
                    if (value == System.DBNull.Value) value = null;
                    value = mappingItem.GetClientValue(value);

                    FTCdoConstant cdo = FTCdoConstants.GetCdoConstant(name);

                    // Time zones are keyed by the mapping's and the CDO constant's DateTimeMode
                    // names, compared case-insensitively: a Utc mapping marks the time as UTC and
                    // converts it to local when the constant wants Local; a Local mapping feeding
                    // a Utc constant is converted to UTC. For example 12:00 from a Utc mapping
                    // into a Local constant on a UTC+2 machine becomes 14:00. Other mode pairs
                    // leave the time as it is.
                    if (value != null && mappingItem.PropertyType == typeof(System.DateTime))
                    {
                        System.DateTime time = (System.DateTime)value;
                        if (mappingItem.DateTimeMode.ToLower() == DataSetDateTime.Utc.ToString().ToLower())
                        {
                            time = DateTime.SpecifyKind(time, DateTimeKind.Utc);
                            if (cdo != null && cdo.DateTimeMode.ToLower() == DataSetDateTime.Local.ToString().ToLower())
                            {
                                time = time.ToLocalTime();
                            }
                        }
                        else if (mappingItem.DateTimeMode.ToLower() == DataSetDateTime.Local.ToString().ToLower()
                            && cdo != null && cdo.DateTimeMode.ToLower() == DataSetDateTime.Utc.ToString().ToLower())
                        {
                            time = DateTime.SpecifyKind(time, DateTimeKind.Local);
                            time = DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc);
                        }
                        // A DATE column keeps only the calendar day, so 13:45 becomes midnight;
                        // the new value has unspecified kind, which the appointment setters'
                        // ToLocalTime treats as UTC.
                        if (mappingItem.ColumnType.ToUpper() == "DATE")
                        {
                            time = new DateTime(time.Year, time.Month, time.Day);
                        }
                        value = time;
                    }

                    // The typed route reads the value back through GetValue into the row, so the
                    // row holds what the item actually stores; a null read-back becomes DBNull.
                    if (SetValue(name, value))
                    {
                        if (!string.IsNullOrEmpty(columnName))
                        {
                            GetValue(name, out value);
                            if (value == null)
                                row[columnName] = DBNull.Value;
                            else
                                row[columnName] = value;
                        }
                    }
                    else
                    {
                        // With no typed property, a field that has a CDO constant is written as a
                        // raw MAPI property and, when it has a column, read back into the row the
                        // same way.
                        if (cdo != null)
                        {
                            SetValue(cdo, value);
                            if (!string.IsNullOrEmpty(columnName))
                            {
                                value = GetValue(cdo);
                                if (value == null)
                                    row[columnName] = DBNull.Value;
                                else
                                    row[columnName] = value;
                            }
                        }
                        else
                        {
                            // When neither route applies, the field becomes a text user property
                            // named after it, created on first use, but only when a column exists
                            // and its cell is not null. The raw row cell is stored, not the
                            // converted or time-adjusted value.
                            if (!string.IsNullOrEmpty(columnName) && !row.IsNull(columnName))
                            {
                                IRDOUserProperties properties = this.UserProperties;
                                IRDOUserProperty userProp = properties.Find(name, true);
                                if (userProp == null)
                                    userProp = properties.Add(name, rdoUserPropertyType.olText, true, null);
                                userProp.Value = row[columnName];
                            }
                            continue;
                        }
                    }
                }
                catch (Exception ex)
                {
                    FTLog.Error("FieldName: " + fieldName + ": " + ex.Message);
                    continue;
                }
            }
            // Attachments come from a table in the same DataSet named by the subscription, matched
            // to this row on the tp_ID and tp_ListId pair. The current row must also have both
            // columns, and this part runs outside the per-field try, so an exception here leaves
            // Save before the item is saved.
            if (subscriptionItem.Attachment != null)
            {
                DataTable tblAtt = row.Table.DataSet.Tables[subscriptionItem.Attachment.TableName];
                if (tblAtt != null && tblAtt.Columns.Contains("tp_ID") && tblAtt.Columns.Contains("tp_ListId"))
                {
                    // Sorting on both key columns lets FindRows return every attachment row whose
                    // pair equals this row's values.
                    DataView dvAtt = new DataView(tblAtt);
                    dvAtt.Sort = "tp_ID,tp_ListId";
                    DataRowView[] rowsAtt = dvAtt.FindRows(new object[] { row["tp_ID"], row["tp_ListId"] });

                    if (rowsAtt != null && rowsAtt.Length > 0)
                    {
                        foreach (DataRowView drvAtt in rowsAtt)
                        {
                            string fileName = drvAtt["FileName"].ToString();
                            // Each match adds a new by-value attachment from the row's AsArray
                            // bytes at position 0; existing attachments are not looked up or
                            // removed, so saving the same row again adds them again.
                            IRDOAttachment att = this.Attachments.Add(drvAtt["AsArray"] as byte[], Redemption.rdoAttachmentType.olByValue, 0, fileName);
                            att.FileName = fileName;
                        }
                    }
                }
            }
            // Persists the item once, after every field and attachment has been applied.
            Save();
        }

        /// <summary>
        /// Name lookup is case-insensitive through ToLower; false for an unknown name tells Save to
        /// try the CDO constant or user property route. Subclasses handle their own names first and
        /// fall back here.
        /// </summary>
        public virtual bool GetValue(string propName, out object value)
        {
            value = null;
            switch (propName.ToLower())
            {
                case "categories":
                    value = Categories;
                    return true;
                case "email1address":
                    value = Email1Address;
                    return true;
                case "companies":
                    value = Companies;
                    return true;
                case "fileas":
                    value = FileAs;
                    return true;
                case "htmlbody":
                    value = HTMLBody;
                    return true;
                case "sent":
                    value = Sent;
                    return true;
                case "unread":
                    value = UnRead;
                    return true;
                case "to":
                    value = To;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Null or DBNull leaves a property unchanged yet returns true, so Save does not fall back
        /// to another route. The one exception is "email1address", which is first set to null so a
        /// missing value clears it.
        /// </summary>
        public virtual bool SetValue(string propName, Object value)
        {
            switch (propName.ToLower())
            {
                case "categories":
                    if (value != null && value != System.DBNull.Value) Categories = Convert.ToString(value);
                    return true;
                case "email1address":
                    Email1Address = null;
                    if (value != null && value != System.DBNull.Value) Email1Address = Convert.ToString(value);
                    return true;
                case "companies":
                    if (value != null && value != System.DBNull.Value) Companies = Convert.ToString(value);
                    return true;
                case "fileas":
                    if (value != null && value != System.DBNull.Value) FileAs = Convert.ToString(value);
                    return true;
                case "htmlbody":
                    if (value != null && value != System.DBNull.Value) HTMLBody = Convert.ToString(value);
                    return true;
                case "sent":
                    if (value != null && value != System.DBNull.Value) Sent = Convert.ToBoolean(value);
                    return true;
                case "unread":
                    if (value != null && value != System.DBNull.Value) UnRead = Convert.ToBoolean(value);
                    return true;
                case "to":
                    if (value != null && value != System.DBNull.Value) To = Convert.ToString(value);
                    return true;
                default:
                    return false;
            }
        }
    }
}
