/*
 * Describes how one object property maps to a table column and converts values between a client
 * form and a server form. Setting PropertyTypeName resolves a System.Type from the name. GetEnums
 * turns the pairs in MapTo into two lookups, built once on first use: ClientEnum maps server
 * values to client values, and ServerEnum maps the other way. GetClientValue turns a server value
 * into the client form, or the configured Value when no column is named; GetServerValue does the
 * reverse. Both return their input unchanged if any step throws.
 */
using System;
using System.Collections.Generic;

namespace JaldaRel.Subscriptions
{
    [Serializable]
    public class FTMappingItem
    {
        bool active;
        string propertyName;

        [System.Xml.Serialization.XmlIgnore]
        Type propertyType;

        [System.Xml.Serialization.XmlIgnore]
        string propertyTypeName;
        bool canRead;
        bool canWrite;
        string columnName;
        string columnType;
        string dateTimeMode;
        string length;
        bool allowNull;
        object defaultValue;
        bool primaryKey;
        string mapTo;
        /// <summary>
        /// These three fields are excluded from binary and XML serialization, so a deserialized
        /// item has no Description and rebuilds both lookups from mapTo on first use.
        /// </summary>
        [System.NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        string description;
        [System.NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        Dictionary<string, string> clientEnum;
        [System.NonSerialized]
        [System.Xml.Serialization.XmlIgnore]
        Dictionary<string, string> serverEnum;
        public bool Active
        {
            get
            {
                return active;
            }
            set
            {
                active = value;
            }
        }
        public string PropertyName
        {
            get
            {
                return propertyName;
            }
            set
            {
                propertyName = value;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Type PropertyType
        {
            get
            {
                return propertyType;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string PropertyTypeName
        {
            get
            {
                return propertyTypeName;
            }
            // Stores the raw name first, then resolves the type with a case-insensitive
            // Type.GetType that throws on failure. A name starting with "ol" is looked up in the
            // Outlook namespace of the Interop.Outlook assembly. A name starting with "rdo" is not
            // looked up at all. Any other name gets a "System." prefix if it lacks one, so "int32"
            // resolves to System.Int32 and "string" to System.String. A null or empty name leaves
            // PropertyType unchanged.
            set
            {
                propertyTypeName = value;
                string tmpPropertyType = Convert.ToString(value);
                if (!string.IsNullOrEmpty(tmpPropertyType))
                {
                    try
                    {
                        if (tmpPropertyType.ToLower().StartsWith("ol"))
                        {
                            tmpPropertyType = string.Format("Outlook.{0}, Interop.Outlook", tmpPropertyType);
                            propertyType = Type.GetType(tmpPropertyType, true, true);
                        }
                        else if (tmpPropertyType.ToLower().StartsWith("rdo"))
                        {
                            // typeof(Enum) has ValueType as its BaseType, so the BaseType ==
                            // typeof(Enum) tests in the conversion methods do not match it; such
                            // items reach value mapping only through a non-empty MapTo.
                            propertyType = typeof(Enum);
                        }
                        else
                        {
                            if (!tmpPropertyType.StartsWith("System.", StringComparison.InvariantCultureIgnoreCase))
                            {
                                tmpPropertyType = "System." + tmpPropertyType;
                            }
                            propertyType = Type.GetType(tmpPropertyType, true, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup keeps the previous PropertyType, unless ColumnType is
                        // "int" (ignoring case), in which case PropertyType becomes typeof(Enum).
                        System.Diagnostics.Trace.TraceError("FTMappingItem.PropertyTypeName: " + ex.Message);
                        if (this.ColumnType != null && this.ColumnType.ToLower() == "int")
                        {
                            propertyType = typeof(Enum);
                        }
                    }
                }
            }
        }
        public bool CanRead
        {
            get
            {
                return canRead;
            }
            set
            {
                canRead = value;
            }
        }
        public bool CanWrite
        {
            get
            {
                return canWrite;
            }
            set
            {
                canWrite = value;
            }
        }
        public string ColumnName
        {
            get
            {
                return columnName;
            }
            set
            {
                columnName = value;
            }
        }
        public string ColumnType
        {
            get
            {
                return columnType;
            }
            set
            {
                columnType = value;
            }
        }
        public string DateTimeMode
        {
            get
            {
                return dateTimeMode;
            }
            set
            {
                dateTimeMode = value;
            }
        }
        public string Length
        {
            get
            {
                return length;
            }
            set
            {
                length = value;
            }
        }
        public bool AllowNull
        {
            get
            {
                return allowNull;
            }
            set
            {
                allowNull = value;
            }
        }
        public object Value
        {
            get
            {
                return defaultValue;
            }
            set
            {
                defaultValue = value;
            }
        }
        public bool PrimaryKey
        {
            get
            {
                return primaryKey;
            }
            set
            {
                primaryKey = value;
            }
        }

        public string MapTo
        {
            get
            {
                return mapTo;
            }
            set
            {
                mapTo = value;
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }
        /// <summary>
        /// Built together with ServerEnum on first access; neither lookup is rebuilt once created,
        /// so later changes to MapTo do not reach them.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        Dictionary<string, string> ClientEnum
        {
            get
            {
                if (clientEnum == null)
                {
                    GetEnums();
                }
                return clientEnum;
            }
        }
        [System.Xml.Serialization.XmlIgnore]
        Dictionary<string, string> ServerEnum
        {
            get
            {
                if (serverEnum == null)
                {
                    GetEnums();
                }
                return serverEnum;
            }
        }

        /// <summary>
        /// Splits mapTo into entries separated by ',' or ';', each written "client:server", and
        /// trims both parts. For "Low:1; High:2", ClientEnum becomes {1→Low, 2→High} and ServerEnum
        /// becomes {Low→1, High→2}. Keys compare ignoring case, and on each side the first
        /// duplicate wins. An entry without text on both sides of a colon gives kv a single
        /// element, and kv[1] then throws IndexOutOfRangeException.
        /// </summary>
        void GetEnums()
        {
            clientEnum = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            serverEnum = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(mapTo))
            {
                return;
            }

            string[] enums = mapTo.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string en in enums)
            {
                string[] kv = en.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                if (!clientEnum.ContainsKey(kv[1].Trim()))
                {
                    clientEnum.Add(kv[1].Trim(), kv[0].Trim());
                }
                if (!serverEnum.ContainsKey(kv[0].Trim()))
                {
                    serverEnum.Add(kv[0].Trim(), kv[1].Trim());
                }
            }
        }
   

        /// <summary>
        /// When no ColumnName is set, the serverValue argument is ignored and the configured Value
        /// is converted instead. Any exception, including one from a null PropertyType or a null
        /// Value reaching ToString, is caught, and serverValue is returned as is.
        /// </summary>
        public object GetClientValue(object serverValue)
        {
            try
            {
                Type pType = this.PropertyType;
                object pValue = this.Value;
                if (string.IsNullOrEmpty(this.ColumnName))
                {
                    if (pType.BaseType == typeof(Enum) || !string.IsNullOrEmpty(mapTo))
                    {
                        if (ClientEnum != null && ClientEnum.Count > 0)
                        {
                            // A value missing from ClientEnum is not passed through; it is
                            // replaced by the value of the first entry the dictionary enumerates.
                            if (ClientEnum.ContainsKey(pValue.ToString()))
                            {
                                pValue = ClientEnum[pValue.ToString()];
                            }
                            else
                            {
                                var e = ClientEnum.GetEnumerator();
                                e.MoveNext();
                                var kv = e.Current;
                                pValue = kv.Value;
                            }
                            if (pType.BaseType == typeof(Enum))
                            {
                                // Enum.IsDefined on a string checks member names,
                                // case-sensitively. A defined name comes back as its int, so
                                // "High" becomes 2 when High = 2. An undefined name yields the
                                // first member from Enum.GetValues as a boxed enum, not an int.
                                if (Enum.IsDefined(pType, pValue))
                                {
                                    pValue = (int)Enum.Parse(pType, pValue.ToString());
                                }
                                else
                                {
                                    pValue = Enum.GetValues(pType).GetValue(0);
                                }
                            }
                        }
                        else if (Enum.IsDefined(pType, pValue))
                        {
                            // Without map entries, the raw Value goes straight to Enum.IsDefined,
                            // which throws ArgumentException unless the value is a string or of
                            // the enum's underlying type, ending in the catch.
                            pValue = (int)Enum.Parse(pType, pValue.ToString());
                        }
                    }
                    else if (pType == typeof(Boolean))
                    {
                        // Only "true" or "1", ignoring case, give true; any other text, such as
                        // "yes", gives false.
                        switch (pValue.ToString().ToLower())
                        {
                            case "true":
                            case "1":
                                return true;
                         
                            default:
                                return false;
                         
                        }
                    }

                    return pValue;
                }
                else
                {
                    // When a ColumnName is set, the argument is converted; null and DBNull are
                    // returned unchanged.
                    pValue = serverValue;
                    if (pValue != null && pValue != DBNull.Value)
                    {
                        if (pType.BaseType == typeof(Enum) || !string.IsNullOrEmpty(mapTo))
                        {
                            if (this.ClientEnum != null && this.ClientEnum.Count > 0)
                            {
                                if (ClientEnum.ContainsKey(pValue.ToString()))
                                {
                                    pValue = ClientEnum[pValue.ToString()];
                                }
                                else
                                {
                                    var e = ClientEnum.GetEnumerator();
                                    e.MoveNext();
                                    var kv = e.Current;
                                    pValue = kv.Value;
                                }

                                if (pType.BaseType == typeof(Enum))
                                {
                                    if (Enum.IsDefined(pType, pValue))
                                    {
                                        pValue = (int)Enum.Parse(pType, pValue.ToString());
                                    }
                                    else
                                    {
                                        pValue = Enum.GetValues(pType).GetValue(0);
                                    }
                                }
                            }
                            else
                            {
                                // Enum.IsDefined throws unless the value is a string or of the
                                // enum's underlying type, so non-string values are first coerced
                                // to Int32, which lets a boxed long 2 match an int-based enum. A
                                // failed conversion keeps the original value, and a non-enum value
                                // is still returned in its coerced form.
                                if (pValue.GetType() != typeof(string))
                                {
                                    try
                                    {
                                        pValue = Convert.ChangeType(pValue, typeof(Int32));
                                    }
                                    catch { }
                                }

                                if (pType.BaseType == typeof(Enum) && Enum.IsDefined(pType, pValue))
                                {
                                    pValue = (int)Enum.Parse(pType, pValue.ToString());
                                }
                            }
                        }
                    }

                    return pValue;
                }
            }
            catch
            {
                return serverValue;
            }
        }

        /// <summary>
        /// Converts a client value to its server form. It returns clientValue unchanged when
        /// PropertyType is null or when any step throws.
        /// </summary>
        public object GetServerValue(object clientValue)
        {
            try
            {
                Type pType = this.PropertyType;
                object pValue = this.Value;
                // For a non-readable, enum-typed property with a configured Value, that Value is
                // returned and clientValue is ignored.
                if ((!this.CanRead) && pValue != null)
                {
                    if (pType.BaseType == typeof(Enum))
                    {
                        return pValue;
                    }
                }

                pValue = clientValue;
                // Values whose type has no enum base and that have no MapTo are returned
                // unchanged.
                if (pValue != null && pValue != DBNull.Value)
                {
                    if (pType.BaseType == typeof(Enum) || !string.IsNullOrEmpty(mapTo))
                    {
                        if (pType.BaseType == typeof(Enum))
                        {
                            // Unlike GetClientValue, this yields the enum member itself rather
                            // than its int; an undefined value becomes the first member from
                            // Enum.GetValues.
                            if (Enum.IsDefined(pType, pValue))
                            {
                                pValue = Enum.Parse(pType, pValue.ToString());
                            }
                            else
                            {
                                pValue = Enum.GetValues(pType).GetValue(0);
                            }
                        }
                        if (this.ServerEnum != null && this.ServerEnum.Count > 0)
                        {
                            // An enum member's ToString gives its name, so for enum types the
                            // ServerEnum keys must be member names. With MapTo "High:2" and High =
                            // 2, a client value of 2 parses to High and maps to "2". There is no
                            // fallback here: a missing key throws KeyNotFoundException, and the
                            // catch returns clientValue.
                            pValue = ServerEnum[pValue.ToString()];
                        }
                    }
                }

                return pValue;
            }
            catch
            {
                return clientValue;
            }
        }
    }
}
