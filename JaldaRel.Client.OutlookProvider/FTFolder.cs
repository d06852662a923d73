/*
 * Wraps a Redemption folder so that an item found by a filter comes back as the wrapper class that
 * matches its message class. FTMapiUtils turns an entry ID into the string form the local database
 * keeps. The enum names the two stages that folder progress is reported for.
 */
using System;
using Redemption;
using JaldaRel.Client.OutlookItems;

namespace JaldaRel.Client.OutlookProvider
{
    public class FTFolder : IDisposable
    {
        /// <summary>
        /// The folder is held but not released here. Dispose only drops the reference, so a
        /// FindItem after Dispose fails on the null folder.
        /// </summary>
        private IRDOFolder outlookFolder;

        public FTFolder(IRDOFolder outlookFolder)
        {
            this.outlookFolder = outlookFolder;
        }

        public void Dispose()
        {
            outlookFolder = null;
        }

        /// <summary>
        /// Finds the first item that meets the filter (e.g. "EntryID = '...'") and wraps it in the class for its message class.
        /// </summary>
        public FTMailItem FindItem(string filter)
        {
            // Find returns the first matching item, or null when nothing matches.
            IRDOMail item = outlookFolder.Items.Find(filter);
            if (item == null)
            {
                return null;
            }

            // A missing message class becomes the empty string, which matches none of the checks
            // below and so falls through to a plain FTMailItem.
            string messageClass = item.MessageClass ?? string.Empty;
            // Is needs an exact match or a dotted subclass. "IPM.Task" therefore wraps
            // "IPM.Task.Custom" but not "IPM.TaskRequest", which ends up as a plain FTMailItem.
            if (Is(messageClass, "IPM.Contact"))
                return new FTContactItem(item as IRDOContactItem);
            if (Is(messageClass, "IPM.DistList"))
                return new FTDistributionListItem(item as IRDODistListItem);
            if (Is(messageClass, "IPM.Task"))
                return new FTTaskItem(item as IRDOTaskItem);
            if (Is(messageClass, "IPM.Appointment"))
                return new FTAppointmentItem(item as IRDOAppointmentItem);
            if (Is(messageClass, "IPM.Activity"))
                return new FTJournaltem(item as IRDOJournalItem);
            if (Is(messageClass, "IPM.Schedule.Meeting"))
                return new FTMeetingItem(item as IRDOMeetingItem);
            if (Is(messageClass, "IPM.StickyNote"))
                return new FTNoteItem(item as IRDONoteItem);
            if (Is(messageClass, "IPM.Post"))
                return new FTPostItem(item as IRDOPostItem);
            // Report classes are matched only by prefix, so any class that begins with "REPORT."
            // (in any case) is wrapped as a report.
            if (messageClass.StartsWith("REPORT.", StringComparison.OrdinalIgnoreCase))
                return new FTReportItem(item as IRDOReportItem);
            // Anything else, such as "IPM.Note", gets the base wrapper.
            return new FTMailItem(item);
        }

        /// <summary>
        /// The match ignores case. "ipm.contact.custom" matches "IPM.Contact", but "IPM.Contacts"
        /// does not, because a subclass must continue with a dot.
        /// </summary>
        private static bool Is(string messageClass, string baseClass)
        {
            return messageClass.Equals(baseClass, StringComparison.OrdinalIgnoreCase)
                || messageClass.StartsWith(baseClass + ".", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static class FTMapiUtils
    {
        /// <summary>
        /// The entry ID as the local database keeps it: a hex string (binary IDs are converted).
        /// </summary>
        public static string GetLongTermEntryID(RDOSession session, object entryID)
        {
            // A binary ID becomes upper-case hex with no separators, e.g. bytes {0x0A, 0xFF} give
            // "0AFF". Any other value goes through Convert.ToString, which gives an empty string
            // for null.
            byte[] bytes = entryID as byte[];
            if (bytes != null)
            {
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
            return Convert.ToString(entryID);
        }
    }

    public enum FTFolderProgressStage
    {
        GettingOutlookItems,
        ApplyingServerChanges
    }
}
