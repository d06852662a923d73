/*
 * Base wrapper over a Redemption MAPI property object, reading and writing fields by property tag.
 * CDO constants become tags either by resolving a named property in its property set or by packing
 * ID and type into one integer; typed wrappers derive from it, and Save persists the object.
 */
using Microsoft.Win32;
using System;
using Redemption;
using JaldaRel.Log;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems.CdoConstants;
namespace JaldaRel.Client.OutlookItems
{
    public class FTItem : IDisposable
    {
        /// <summary>
        /// MAPI's 8-bit string type; SetValue turns values bound for such properties into strings.
        /// </summary>
        private const int PT_STRING8 = 0x1E;

        private _MAPIProp outlookItem;
        protected _MAPIProp OutlookItem
        {
            get
            {
                return outlookItem;
            }
        }

        public FTItem(_MAPIProp outlookItem)
        {
            this.outlookItem = outlookItem;
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        public object this[int propID]
        {
            get
            {
                return this.outlookItem.Fields[propID];
            }
            set
            {
                this.outlookItem.Fields[propID] = value;
            }
        }

        public int GetIDsFromNames(string guid, object propID)
        {
            return this.outlookItem.GetIDsFromNames(guid, propID);
        }

        /// <summary>
        /// Named properties are resolved through the set's GUID, formatted inside braces; otherwise
        /// the tag is the ID's low 16 bits shifted up plus the type, so ID 0x1234 with type 0x1E
        /// gives 0x1234001E.
        /// </summary>
        private int GetPropID(FTCdoConstant cdo)
        {
            int PropID = 0;
            string namedGuid;
            FTCdoPropertySet propSet = cdo.PropertySet;
            if (propSet.Guid != Guid.Empty)
            {
                namedGuid = string.Format("{{{0}}}", cdo.PropertySet.Guid);
                PropID = this.GetIDsFromNames(namedGuid, cdo.ID);
            }
            else
                PropID = ((((int)cdo.ID & 0xFFFF) << 16) + cdo.PropertyType);
            return PropID;
        }

        public object GetValue(FTCdoConstant cdo)
        {
            return this[GetPropID(cdo)];
        }

        /// <summary>
        /// Reads any property that has a CDO constant of this name; it returns false only when no
        /// constant exists, and true even when the value read is null.
        /// </summary>
        public bool GetDateTime(string propName, out object value)
        {
            value = null;
            FTCdoConstant cdo = FTCdoConstants.GetCdoConstant(propName);
            if (cdo == null)
                return false;
            value = GetValue(cdo);
            return true;
        }

        public void SetValue(FTCdoConstant cdo, object value)
        {
            // For example an integer 42 is stored as "42"; a value Convert.ChangeType cannot turn
            // into a string throws.
            if (cdo.PropertyType == PT_STRING8)
            {
                if (value != null && value.GetType() != typeof(string))
                    value = Convert.ChangeType(value, typeof(string));
            }
            this[GetPropID(cdo)] = value;
        }

        public virtual void Save()
        {
            this.outlookItem.Save();
        }
    }
}
