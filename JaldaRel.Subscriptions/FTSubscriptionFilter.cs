/*
 * Describes one filter condition as a column, a value type, an operator and a value. Setting
 * TypeName resolves a short or qualified type name into both a normalized name and a runtime Type.
 * That Type drives the DbType mapping here and decides how a value is quoted when a caller builds
 * a filter expression. Operation turns the operator into its comparison text. Type itself is not
 * serialized: XML loading rebuilds it through the TypeName setter, while binary loading leaves it
 * null.
 */
using System;
using System.Data;
using System.Xml.Serialization;

namespace JaldaRel.Subscriptions
{
    [Serializable]
    public class FTSubscriptionFilter
    {
        #region Private Variables

        private string columnName;

        [XmlIgnore]
        [NonSerialized]
        private Type type;

        private string typeName;

        private FTFilterOperator filterOperator;

        private object filterValue;

        #endregion
        #region Public Properties

        public string ColumnName
        {
            get { return columnName; }
            set { columnName = value; }
        }

        [XmlIgnore]
        public Type Type
        {
            get { return type; }
            set { type = value; }
        }

        public string TypeName
        {
            get { return typeName; }
            set
            {

                // Any exception inside this block is caught and dropped, such as one from a null
                // value or from a name that Type.GetType cannot resolve. On the Outlook and
                // default paths typeName is written before the lookup, so a failed lookup keeps
                // the new name while Type keeps its earlier value.
                try
                {
                    // The prefix checks run before the switch, so any name beginning with "ol" in
                    // any case takes the Outlook path: "olItemType" becomes "Outlook.olItemType,
                    // Interop.Outlook" and is loaded from that assembly.
                    if (value.ToLower().StartsWith("ol"))
                    {
                        typeName = "Outlook." + value + ", Interop.Outlook";
                        type = Type.GetType(typeName, true, true);
                    }
                    else if (value.ToLower().StartsWith("rdo"))
                    {
                        // Names starting with "rdo" are not resolved one by one; they all map to
                        // System.Enum itself.
                        type = typeof(System.Enum);
                        typeName = "System.Enum";
                    }
                    else
                    {
                        // Short C# aliases and framework names map to the same type, with case
                        // ignored: "long" and "Int64" both give System.Int64.
                        switch (value.ToLower())
                        {
                            case "bool":
                            case "boolean":
                                type = typeof(bool);
                                typeName = "System.Boolean";
                                break;

                            case "byte":
                                type = typeof(System.Byte);
                                typeName = "System.Byte";
                                break;

                            case "sbyte":
                                type = typeof(System.SByte);
                                typeName = "System.SByte";
                                break;

                            case "char":
                                type = typeof(System.Char);
                                typeName = "System.Char";
                                break;

                            case "datetime":
                                type = typeof(System.DateTime);
                                typeName = "System.DateTime";
                                break;

                            case "timespan":
                                type = typeof(System.TimeSpan);
                                typeName = "System.TimeSpan";
                                break;

                            case "decimal":
                                type = typeof(System.Decimal);
                                typeName = "System.Decimal";
                                break;

                            case "double":
                                type = typeof(System.Double);
                                typeName = "System.Double";
                                break;

                            case "single":
                                type = typeof(System.Single);
                                typeName = "System.Single";
                                break;

                            case "short":
                            case "int16":
                                type = typeof(System.Int16);
                                typeName = "System.Int16";
                                break;

                            case "int":
                            case "int32":
                                type = typeof(System.Int32);
                                typeName = "System.Int32";
                                break;

                            case "long":
                            case "int64":
                                type = typeof(System.Int64);
                                typeName = "System.Int64";
                                break;

                            case "ushort":
                            case "uint16":
                                type = typeof(System.UInt16);
                                typeName = "System.UInt16";
                                break;

                            case "uint":
                            case "uint32":
                                type = typeof(System.UInt32);
                                typeName = "System.UInt32";
                                break;

                            case "ulong":
                            case "uint64":
                                type = typeof(System.UInt64);
                                typeName = "System.UInt64";
                                break;

                            case "string":
                                type = typeof(string);
                                typeName = "System.String";
                                break;

                            case "guid":
                                type = typeof(System.Guid);
                                typeName = "System.Guid";
                                break;

                            default:
                                // Unlisted names get a "System." prefix unless they already have
                                // one. So "DBNull" resolves as System.DBNull, and a stored name
                                // such as "System.Int32", read back during XML loading, passes
                                // through unchanged.
                                if (!value.ToLower().StartsWith("system."))
                                    typeName = "System." + value;
                                else
                                    typeName = value;
                                // Type.GetType is asked to throw on failure and to ignore case, so
                                // a failed lookup lands in the catch below.
                                type = Type.GetType(typeName, true, true);

                                break;
                        }
                    }

                }
                catch
                { }


            }
        }
        public FTFilterOperator FilterOperator
        {
            get { return filterOperator; }
            set { filterOperator = value; }
        }
        [XmlIgnore]
        public string Operation
        {
            get
            {
                return GetOperation();
            }
        }
        public object Value
        {
            get { return filterValue; }
            set { filterValue = value; }
        }

        public DbType DbType
        {
            get
            {
                // String is the result for a missing Type and for any type whose Name matches no
                // DbType member.
                DbType dbType = System.Data.DbType.String;

                try
                {
                    if (type != null)
                        dbType = (System.Data.DbType)System.Enum.Parse(typeof(System.Data.DbType), type.Name, true);
                }
                catch (System.Exception)
                {
                    dbType = System.Data.DbType.String;
                }
                return dbType;
            }
        }
        #endregion

        #region Constructors

        public FTSubscriptionFilter()
        {

        }
        public FTSubscriptionFilter(string columnName, string typeName, FTFilterOperator filterOperator, object value)
        {
            // The column is stored directly, but the type goes through the TypeName setter so that
            // Type is resolved at construction.
            this.columnName = columnName;
            this.TypeName = typeName;
            this.FilterOperator = filterOperator;
            this.Value = value;
        }

        #endregion

        #region Private Methods

            /// <summary>
            /// Maps each operator to the comparison text that callers place between a column name
            /// and a value. Any operator not listed falls back to " = ".
            /// </summary>
            private string GetOperation()
            {
                switch (filterOperator)
                {
                    case FTFilterOperator.Equals:
                        return " = ";
                    case FTFilterOperator.NotEquals:
                        return " <> ";
                    case FTFilterOperator.Greater:
                        return " > ";
                    case FTFilterOperator.GreaterOrEquals:
                        return " >= ";
                    case FTFilterOperator.Less:
                        return "< ";
                    case FTFilterOperator.LessOrEquals:
                        return " <= ";
                    case FTFilterOperator.IsNull:
                        return " IS NULL ";
                    case FTFilterOperator.IsNotNull:
                        return " IS NOT NULL ";
                    case FTFilterOperator.Like:
                        return " LIKE ";
                    case FTFilterOperator.NotLike:
                        return " NOT LIKE ";
                    default:
                        return " = ";
                }
            }
        #endregion
    }

}
