/*
 * Loads property-set GUIDs and named property constants from XML files into static lookup tables
 * shared by the whole process. FTCdoPropertySets.Add must run before FTCdoConstants.Add, because
 * each constant row looks up its guid column in FTCdoPropertySets.PropertySets, and a name missing
 * there throws KeyNotFoundException. Both loaders read the first table of a DataSet, using either
 * an inline schema or a separate schema file. They keep the first row seen for each name, so later
 * files cannot override earlier ones. Constants are then found by lowercased name or, for
 * hex-coded ones, by numeric property ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace JaldaRel.Client.OutlookItems.CdoConstants
{
    /// <summary>
    /// Immutable pair of GUIDs for one property set; a default instance holds Guid.Empty in both
    /// fields.
    /// </summary>
    public struct FTCdoPropertySet
    {
        private Guid guid;

        public Guid Guid
        {
            get { return guid; }
        }
        private Guid altGuid;

        public Guid AltGuid
        {
            get { return altGuid; }
        }

        public FTCdoPropertySet(Guid guid, Guid altGuid)
        {
            this.guid = guid;
            this.altGuid = altGuid;
        }
    }

    public static class FTCdoPropertySets
    {
        /// <summary>
        /// Keys are compared case-insensitively, so "Common" and "COMMON" name the same set;
        /// entries are added but never removed.
        /// </summary>
        private static Dictionary<string, FTCdoPropertySet> propertySets;
        public static Dictionary<string, FTCdoPropertySet> PropertySets
        {
            get { return FTCdoPropertySets.propertySets; }
        }

        static FTCdoPropertySets()
        {
            FTCdoPropertySets.propertySets = new Dictionary<string, FTCdoPropertySet>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Without a schema file, the XML must carry its own inline schema. The "Empty" entry is
        /// added after loading so that constant rows with a blank guid column resolve to
        /// Guid.Empty, unless a loaded row already took that name.
        /// </summary>
        public static void Add(string fileName, string schemaFileName)
        {
            using (DataSet dsPropSets = new DataSet())
            {
                if (String.IsNullOrEmpty(schemaFileName))
                {
                    dsPropSets.ReadXml(fileName, XmlReadMode.ReadSchema);
                }
                else
                {
                    dsPropSets.ReadXmlSchema(schemaFileName);
                    dsPropSets.ReadXml(fileName, XmlReadMode.IgnoreSchema);
                }

                FTCdoPropertySets.AddCdoPropSets(dsPropSets);
                dsPropSets.Clear();
            }

            if (!FTCdoPropertySets.PropertySets.ContainsKey("Empty"))
            {
                FTCdoPropertySets.PropertySets.Add("Empty", new FTCdoPropertySet(Guid.Empty, Guid.Empty));
            }
        }

        /// <summary>
        /// Expects name, guid and altguid columns. If the guid text is blank or malformed, the Guid
        /// constructor throws, and rows already processed from the same file stay added.
        /// </summary>
        private static void AddCdoPropSets(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0)
                return;

            DataRowCollection rows = ds.Tables[0].Rows;
            foreach (DataRow row in rows)
            {
                string name = Convert.ToString(row["name"]);
                if (!FTCdoPropertySets.PropertySets.ContainsKey(name))
                {
                    FTCdoPropertySet propSet = new FTCdoPropertySet(new Guid(Convert.ToString(row["guid"])), new Guid(Convert.ToString(row["altguid"])));
                    FTCdoPropertySets.PropertySets.Add(name, propSet);
                }
            }
        }
    }

    public class FTCdoConstant
    {
        private string propertyName;

        public string PropertyName
        {
            get { return propertyName; }
        }

        private FTCdoPropertySet propertySet;

        public FTCdoPropertySet PropertySet
        {
            get { return propertySet; }
        }
        /// <summary>
        /// Holds an int property ID for hex-coded rows, or the raw id text otherwise.
        /// </summary>
        private object id;

        public object ID
        {
            get { return id; }
        }

        private int propertyType;

        public int PropertyType
        {
            get { return propertyType; }
        }

        private string dateTimeMode;

        public string DateTimeMode
        {
            get { return dateTimeMode; }
            set { dateTimeMode = value; }
        }

        public FTCdoConstant(string propertyName, FTCdoPropertySet propertySet, object id, int propertyType, string dateTimeMode)
        {
            // Lowercased to match the keys of the name lookup, which uses the default ordinal
            // comparer.
            this.propertyName = propertyName.ToLower();
            this.propertySet = propertySet;
            this.id = id;
            this.propertyType = propertyType;
            this.dateTimeMode = dateTimeMode;
        }
    }

    public static class FTCdoConstants
    {
        private const int unicodeStringPropertyType = 0x001F;

        /// <summary>
        /// Name keys are lowercased; the ID table holds only hex-coded constants and keeps the
        /// first one per ID.
        /// </summary>
        private static Dictionary<string, FTCdoConstant> constantsByPropName;
        private static Dictionary<int, FTCdoConstant> constantsByPropID;

        static FTCdoConstants()
        {
            FTCdoConstants.constantsByPropName = new Dictionary<string, FTCdoConstant>();
            FTCdoConstants.constantsByPropID = new Dictionary<int, FTCdoConstant>();
        }

        /// <summary>
        /// Empties only the constant tables; property sets already loaded stay in
        /// FTCdoPropertySets.
        /// </summary>
        public static void Clear()
        {
            FTCdoConstants.constantsByPropName.Clear();
            FTCdoConstants.constantsByPropID.Clear();
        }

        /// <summary>
        /// Returns null when no hex-coded constant was loaded with this ID.
        /// </summary>
        public static FTCdoConstant GetCdoConstant(int propID)
        {
            FTCdoConstant cdo = null;
            constantsByPropID.TryGetValue(propID, out cdo);
            return cdo;
        }

        public static FTCdoConstant GetCdoConstant(string propName)
        {
            FTCdoConstant cdo = null;
            // Lowercasing the argument makes the lookup case-insensitive; a null name throws.
            constantsByPropName.TryGetValue(propName.ToLower(), out cdo);
            return cdo;
        }

        public static void Add(string fileName, string schemaFileName)
        {
            // A missing schema file is an error, but a missing data file is skipped silently.
            if (!String.IsNullOrEmpty(schemaFileName) && !File.Exists(schemaFileName))
                throw new Exception(String.Format("File not found: {0}.", schemaFileName));

            if (!File.Exists(fileName))
                return;

            using (DataSet dsCdoConstants = new DataSet())
            {
                if (String.IsNullOrEmpty(schemaFileName))
                {
                    dsCdoConstants.ReadXml(fileName, XmlReadMode.ReadSchema);
                }
                else
                {
                    dsCdoConstants.ReadXmlSchema(schemaFileName);
                    dsCdoConstants.ReadXml(fileName, XmlReadMode.IgnoreSchema);
                }

                FTCdoConstants.AddCdoConstants(dsCdoConstants);
                dsCdoConstants.Clear();
            }
        }

        private static void AddCdoConstants(DataSet ds)
        {
            if (ds == null || ds.Tables.Count == 0)
                return;

            DataRowCollection rows = ds.Tables[0].Rows;
            foreach (DataRow row in rows)
            {
                // Rows whose lowercased name is already present are ignored, including repeats
                // within the same file.
                string name = Convert.ToString(row["name"]).ToLower();
                if (!FTCdoConstants.constantsByPropName.ContainsKey(name))
                {
                    string guid = Convert.ToString(row["guid"]);
                    // A blank guid maps to the "Empty" set that FTCdoPropertySets.Add inserts.
                    if (String.IsNullOrEmpty(guid))
                        guid = "Empty";

                    string dateTimeMode = Convert.ToString(row["datetimemode"]);
                    // Defaults to the text "Utc".
                    if (String.IsNullOrEmpty(dateTimeMode))
                        dateTimeMode = DataSetDateTime.Utc.ToString();

                    string id = Convert.ToString(row["id"]);
                    if (id.ToLower().StartsWith("0x"))
                    {
                        string hexDigits = id.Substring(2);
                        int propID = 0;
                        int propType = 0;
                        // Values of 0x10000 or more pack the ID into the high 16 bits and the type
                        // into the low 16. For "0x0037001F", propID becomes 0x0037 and propType
                        // 0x001F. For "0x8001001F" the parse yields a negative int; the uint casts
                        // make the shift logical, so propID becomes 0x8001 instead of a negative
                        // number. Smaller values such as "0x8005" stay whole with type 0. Text
                        // that fails to parse leaves both at 0.
                        if (Int32.TryParse(hexDigits, System.Globalization.NumberStyles.HexNumber, null, out propID) && ((uint)propID) >= ((uint)UInt16.MaxValue + 1))
                        {
                            propType = (propID & UInt16.MaxValue);
                            propID = (int)((uint)(propID & (UInt16.MaxValue << 16)) >> 16);
                        }

                        FTCdoConstant cdoConstant = new FTCdoConstant(name, FTCdoPropertySets.PropertySets[guid], propID, propType, dateTimeMode);
                        FTCdoConstants.constantsByPropName.Add(name, cdoConstant);
                        // Several names can share one ID; only the first one loaded is reachable
                        // by ID.
                        if (!FTCdoConstants.constantsByPropID.ContainsKey(propID))
                            FTCdoConstants.constantsByPropID.Add(propID, cdoConstant);
                    }
                    else
                    {
                        // Non-hex ids stay as strings, get the Unicode string type and can be
                        // found only by name.
                        FTCdoConstant cdoConstant = new FTCdoConstant(name, FTCdoPropertySets.PropertySets[guid], id, unicodeStringPropertyType, dateTimeMode);
                        FTCdoConstants.constantsByPropName.Add(name, cdoConstant);
                    }
                }
            }
        }
    }
}
