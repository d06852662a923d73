/*
 * Turns XML mapping data into a list of items that tie object properties to table columns, and
 * keeps a case-insensitive lookup by property name beside the list. Each constructor, whether
 * given a file, bytes or a stream, reads the XML into a DataSet with an inferred schema and passes
 * it to GetMapping. GetMapping builds items from the first table and collects the primary key
 * column names. Only the list is serialized, so the Items property rebuilds the lookup from it
 * whenever the lookup is null or empty. The string indexer writes to both the list and the lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Diagnostics;

namespace JaldaRel.Subscriptions
{
    using JaldaRel.Exceptions;
    [Serializable]
    public class FTMapping : List<FTMappingItem>
    {
        [NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        Dictionary<string, FTMappingItem> items;

        /// <summary>
        /// An empty lookup is rebuilt on every access, which also picks up items added to the list
        /// directly; once the lookup is filled, items added later through List methods are not in
        /// it.
        /// </summary>
        Dictionary<string, FTMappingItem> Items
        {
            get
            {
                if (items == null || items.Count == 0)
                {
                    GetItems();
                }                
                return items;
            }
        }

        string[] primaryKey;
        public string[] PrimaryKey
        {
            get { return primaryKey; }
            set { primaryKey = value; }
        }

        public FTMapping()
        {
            items = new Dictionary<string, FTMappingItem>(StringComparer.OrdinalIgnoreCase);
        }        
        /// <summary>
        /// The getter traces an error and returns null for an unknown name instead of throwing. The
        /// setter overwrites, in place, the list element currently stored under propName, or
        /// appends value if the name is new; the key used is propName, not value.PropertyName.
        /// </summary>
        public FTMappingItem this[string propName]
        {
            get
            {
                if (!Items.ContainsKey(propName))
                {
                    Trace.TraceError("Mapping does not contain the Property: " + propName);
                    return null;                    
                }
                return Items[propName];
            }
            set
            {
                int index = Items.ContainsKey(propName) ? this.IndexOf(Items[propName]) : -1;
                if (index < 0)
                    this.Add(value);
                else
                    base[index] = value;
                Items[propName] = value;
            }
        }

        public bool ContainsKey(string propName)
        {            
            return Items.ContainsKey(propName);
        }
        /// <summary>
        /// Dictionary.Add throws if two list items share a PropertyName (compared ignoring case) or
        /// if a PropertyName is null.
        /// </summary>
        void GetItems()
        {
            items = new Dictionary<string, FTMappingItem>(StringComparer.OrdinalIgnoreCase);
            foreach (FTMappingItem item in this)                
            {
                items.Add(item.PropertyName, item);
            }
        }
        /// <summary>
        /// AcceptChanges marks the loaded rows unchanged before GetMapping reads them; the other
        /// two constructors do the same.
        /// </summary>
        public FTMapping(string fileName)
            : this()
        {
            using (DataSet ds = new DataSet())
            {
                ds.ReadXml(fileName, XmlReadMode.InferSchema);
                ds.AcceptChanges();
                GetMapping(ds);
            }
        }

        public FTMapping(byte[] mapping)
            : this()
        {
            using (MemoryStream ms = new MemoryStream(mapping))
            {
                using (DataSet ds = new DataSet())
                {
                    ds.ReadXml(ms, XmlReadMode.InferSchema);
                    ds.AcceptChanges();
                    GetMapping(ds);
                }
            }
        }

        /// <summary>
        /// Reading starts at the stream's current position, and the stream is left open for the
        /// caller; only the DataSet is disposed here.
        /// </summary>
        public FTMapping(Stream mapping)
            : this()
        {
            using (DataSet ds = new DataSet())
            {
                ds.ReadXml(mapping, XmlReadMode.InferSchema);
                ds.AcceptChanges();
                GetMapping(ds);
            }
        }

        /// <summary>
        /// Clears the lookup but not the list, and is called only from the constructors, while the
        /// list is still empty; a null DataSet or one without tables leaves the mapping empty.
        /// Every row needs a PropertyName column, because dataRow["PropertyName"] throws
        /// ArgumentException when the inferred schema lacks it.
        /// </summary>
        void GetMapping(DataSet ds)
        {
            items.Clear();

            if (ds == null || ds.Tables.Count == 0)
            {
                return;
            }

            List<string> pk = new List<string>();

            DataColumnCollection columns = ds.Tables[0].Columns;
            DataRowCollection dataRows = ds.Tables[0].Rows;
            foreach (DataRow dataRow in dataRows)
            {
                string prop = Convert.ToString(dataRow["PropertyName"]);
                // A repeated PropertyName, compared ignoring case, is skipped, so the first row
                // wins.
                if (!items.ContainsKey(prop))
                {
                    FTMappingItem item = new FTMappingItem();
                    item.Active = true;
                    item.AllowNull = true;
                    item.PropertyTypeName = (typeof(String)).ToString();
                    item.CanRead = true;
                    item.CanWrite = true;
                    item.ColumnName = null;
                    item.ColumnType = "NVARCHAR";
                    item.DateTimeMode = DataSetDateTime.Utc.ToString();
                    item.Description = null;
                    item.Length = null;
                    item.PrimaryKey = false;
                    item.MapTo = null;

                    // Convert.ToBoolean on the inferred string value accepts only "true" or
                    // "false", ignoring case; text such as "1" throws FormatException out of the
                    // constructor.
                    if (columns.Contains("Active") && !dataRow.IsNull("Active"))
                    {
                        item.Active = Convert.ToBoolean(dataRow["Active"]);
                    }
                    if (columns.Contains("AllowNull") && !dataRow.IsNull("AllowNull"))
                    {
                        item.AllowNull = Convert.ToBoolean(dataRow["AllowNull"]);
                    }
                    if (columns.Contains("CanRead") && !dataRow.IsNull("CanRead"))
                    {
                        item.CanRead = Convert.ToBoolean(dataRow["CanRead"]);
                    }
                    if (columns.Contains("CanWrite") && !dataRow.IsNull("CanWrite"))
                    {
                        item.CanWrite = Convert.ToBoolean(dataRow["CanWrite"]);
                    }
                    if (columns.Contains("ColumnName") && !dataRow.IsNull("ColumnName"))
                    {
                        item.ColumnName = Convert.ToString(dataRow["ColumnName"]);
                    }
                    if (columns.Contains("DateTimeMode") && !dataRow.IsNull("DateTimeMode"))
                    {
                        item.DateTimeMode = Convert.ToString(dataRow["DateTimeMode"]);
                    }
                    // ColumnType is set before PropertyTypeName below because, when a name cannot
                    // be resolved, that setter falls back to typeof(Enum) only if ColumnType is
                    // already "int".
                    if (columns.Contains("ColumnType") && !dataRow.IsNull("ColumnType"))
                    {
                        item.ColumnType = Convert.ToString(dataRow["ColumnType"]);
                    }
                    if (columns.Contains("Description") && !dataRow.IsNull("Description"))
                    {
                        item.Description = Convert.ToString(dataRow["Description"]);
                    }
                    if (columns.Contains("Length") && !dataRow.IsNull("Length"))
                    {
                        item.Length = Convert.ToString(dataRow["Length"]);
                    }
                    
                    item.PropertyName = Convert.ToString(dataRow["PropertyName"]);

                    if (columns.Contains("PropertyType") && !dataRow.IsNull("PropertyType"))
                    {
                        item.PropertyTypeName = Convert.ToString(dataRow["PropertyType"]);
                    }
                    if (columns.Contains("Value") && !dataRow.IsNull("Value"))
                    {
                        item.Value = Convert.ToString(dataRow["Value"]);
                    }
                    if (columns.Contains("MapTo") && !dataRow.IsNull("MapTo"))
                    {
                        item.MapTo = Convert.ToString(dataRow["MapTo"]);
                    }
                    if (columns.Contains("PrimaryKey") && !dataRow.IsNull("PrimaryKey"))
                    {
                        item.PrimaryKey = Convert.ToBoolean(dataRow["PrimaryKey"]);
                    }
                    // A key row without a ColumnName adds null to the list; PrimaryKey is replaced
                    // only when at least one row is flagged.
                    if (item.PrimaryKey)
                    {
                        pk.Add(item.ColumnName);
                    }
                    this.Add(item);
                    items.Add(prop, item);
                }
            }
            if (pk.Count > 0)
            {
                this.primaryKey = pk.ToArray();
                pk.Clear();
            }
            pk = null;
        }
    }
}
