/*
 * Lazily reads the list of field names usable in filters from an XML file whose path FTSettings
 * builds from a fixed file name, then caches the list in a static field.
 */
using System;
using System.Collections.Generic;
using JaldaRel.Configuration;
using System.IO;
using System.Xml;

namespace JaldaRel.Client.OutlookItems.CDOConstants
{
    public static class FTRdoFieldsForFilters
    {
        private static List<string> fields;
        public static List<string> Fields 
        { 
            get 
            {
                // The list is cached after the first read, even when empty, so a file created
                // later is not picked up.
                if (FTRdoFieldsForFilters.fields == null)
                {
                    string path = FTSettings.GetCdoConstantsPath(FTRdoFieldsForFilters.fileName);
                    if (File.Exists(path))
                    {
                        XmlDocument doc = new XmlDocument();
                        // A null XmlResolver keeps the document from resolving external DTDs or
                        // entities while loading.
                        doc.XmlResolver = null;
                        doc.Load(path);
                        string text = doc.DocumentElement.InnerText;
                        if (!String.IsNullOrEmpty(text))
                        {
                            // All text under the root element is split on commas and spaces, with
                            // empty pieces dropped; "Subject, Body" gives "Subject" and "Body".
                            FTRdoFieldsForFilters.fields = new List<string>(text.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                        else
                        {
                            FTRdoFieldsForFilters.fields = new List<string>();
                        }
                        doc = null;
                    }
                    else
                    {
                        FTRdoFieldsForFilters.fields = new List<string>();
                    }
                }
                return fields;
            } 
        }

        /// <summary>
        /// The static initializer sets this before Fields can first be read.
        /// </summary>
        private static string fileName = "RdoCanBeUsedInFilters.xml";
    }
}
