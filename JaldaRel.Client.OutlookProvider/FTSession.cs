/*
 * Opens a Redemption RDO session when constructed and uses it to find or build Outlook folder
 * paths described by subscription items. Each folder method picks a store from the item's PstName,
 * falling back to the default store. GetFolder first calls FixFolderName, which swaps a braced
 * default-folder token for the store's real folder name and copies that folder's container class
 * into FolderType. CreateFolder does not call it, so a braced token reaching CreateFolder becomes
 * a literal folder name. Dispose logs off once and clears the session, so a second call does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Redemption;
using JaldaRel.Subscriptions;
using JaldaRel.Client.OutlookItems;

namespace JaldaRel.Client.OutlookProvider
{
    public class FTSession : IDisposable
    {
        RDOSession outlookSession;

        public FTSession()
        {
            outlookSession = new RDOSessionClass();
            // Logging on here means every folder method assumes an open session; Dispose checks
            // LoggedOn before calling Logoff.
            outlookSession.Logon(null, null, null, null, null, null);
        }
        public void Dispose()
        {
            if (outlookSession != null)
            {
                if (outlookSession.LoggedOn)
                {
                    outlookSession.Logoff();
                }

                outlookSession = null;
            }
        }
        public IRDOFolder CreateFolder(FTSubscriptionItem subscriptionItem)
        {
            RDOStore store = null;
            try
            {
                string storeName = subscriptionItem.PstName;
                // The name is lowercased before the comparison, so "{OlDefaultStore}" also selects
                // the default store.
                if (String.IsNullOrEmpty(storeName) || storeName.ToLower() == "{oldefaultstore}")
                {
                    store = outlookSession.Stores.DefaultStore;
                }
                else
                {
                   store = outlookSession.Stores[storeName];
                }

                IRDOFolder parentFolder = store.IPMRootFolder;
                IRDOFolder folder = null;
                string folderName =subscriptionItem.FolderName;
                object folderType = subscriptionItem.FolderType;
                // Backslash splitting with RemoveEmptyEntries makes "\Mail\Sub\" and "Mail\Sub"
                // give the same two levels; an empty path skips the loop and returns null.
                List<string> names = new List<string>(folderName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
                object containerClass = null;

                for (int i = 0; i < names.Count; i++)
                {
                    string name = names[i];
                    folder = parentFolder.Folders[name];
                    // For "A\B\C", A and B are created as IPF.Post and C as FolderType. For a
                    // one-level path the last-level check runs after the first-level one, so
                    // FolderType wins.
                    if (i == 0)
                    {
                        containerClass = "IPF.Post";
                    }

                    if (i == (names.Count - 1))
                    {
                        containerClass = folderType;
                    }

                    if (folder == null)
                    {
                        // Only missing levels are added; an existing level is reused whatever its
                        // container class.
                        folder = parentFolder.Folders.Add(name, containerClass);
                    }

                    parentFolder = folder;
                }

                return folder;
            }
            catch
            {
                // Any exception along the path, such as a null FolderName, yields null instead of
                // propagating.
                return null;
            }
            finally
            {
                if (store != null)
                {
                    store = null;
                }
            }
        }
        public bool FixFolderName(FTSubscriptionItem subscriptionItem)
        {
            string folderName = subscriptionItem.FolderName;
            if (String.IsNullOrEmpty(folderName))
            {
                return false;
            }

            int openBrace = folderName.IndexOf("{");
            int closeBrace = folderName.IndexOf("}");
            // Only the first "{" and the first "}" count, and the open brace must come before the
            // close brace.
            if (openBrace == -1 || closeBrace == -1 || openBrace > closeBrace)
            {
                return false;
            }

            RDOStore store = null;
            try
            {
                string storeName = subscriptionItem.PstName;
                if (String.IsNullOrEmpty(storeName) || storeName.ToLower() == "{oldefaultstore}")
                {
                    store = outlookSession.Stores.DefaultStore;
                }
                else
                {
                    store = outlookSession.Stores[storeName];
                }

                // For "{olFolderInbox}\Projects" the token is "olFolderInbox". If it is a defined
                // rdoDefaultFolders name (matched case-sensitively), every "{olFolderInbox}" is
                // replaced by the store's real inbox name, giving a path such as "Inbox\Projects".
                string defaultFolderName = folderName.Substring(openBrace + 1, closeBrace - (openBrace + 1));
                if (Enum.IsDefined(typeof(rdoDefaultFolders), defaultFolderName))
                {
                    rdoDefaultFolders defaultFolderKind = (rdoDefaultFolders)Enum.Parse(typeof(rdoDefaultFolders), defaultFolderName);
                    string realName = store.GetDefaultFolder(defaultFolderKind).Name;
                    folderName = folderName.Replace(String.Format("{{{0}}}", defaultFolderName), realName);
                    subscriptionItem.FolderName = folderName;
                    subscriptionItem.FolderType = Convert.ToString(store.GetDefaultFolder(defaultFolderKind).Fields[0x3613001E]); // PR_CONTAINER_CLASS, as CreateFolder passes it to Folders.Add

                    return true;
                }
            }
            catch
            {
                // Unlike the other methods, failures here are rethrown. GetFolder calls this
                // method outside its own try block, so these failures reach GetFolder's caller.
                throw;
            }
            finally
            {
                if (store != null)
                {
                    store = null;
                }
            }

            // An unknown token leaves the item unchanged.
            return false;
        }
        public IRDOFolder GetFolder(FTSubscriptionItem subscriptionItem)
        {
            FixFolderName(subscriptionItem);

            RDOStore store = null;
            try
            {
                string storeName = subscriptionItem.PstName;
                if (String.IsNullOrEmpty(storeName) || storeName.ToLower() == "{oldefaultstore}")
                {
                    store = outlookSession.Stores.DefaultStore;
                }
                else
                {
                    store = outlookSession.Stores[storeName];
                }

                IRDOFolder parentFolder = store.IPMRootFolder;
                IRDOFolder folder = null;
                string folderName = subscriptionItem.FolderName;
                List<string> names = new List<string>(folderName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
                // The walk stops at the first missing level, and folder is then null, so a partly
                // existing path returns null rather than its deepest existing folder.
                foreach (string name in names)
                {
                    folder = parentFolder.Folders[name];
                    if (folder == null)
                    {
                        break;
                    }
                    parentFolder = folder;
                }

                return folder;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (store != null)
                {
                    store = null;
                }
            }
        }
    }
    /// <summary>
    /// Cancelable progress data giving the row position (RowIndex out of RowCount), the item and
    /// its stage; a handler can set the inherited Cancel flag.
    /// </summary>
    public class FTFolderProgressEventArgs : System.ComponentModel.CancelEventArgs
    {
        public int RowIndex;
        public int RowCount;
        public FTSubscriptionItem SubscriptionItem;
        public FTFolderProgressStage FolderProgressStage;

        public FTFolderProgressEventArgs(int rowIndex, int rowCount, FTSubscriptionItem subscriptionItem, FTFolderProgressStage folderProgressStage)
        {
            this.RowIndex = rowIndex;
            this.RowCount = rowCount;
            this.SubscriptionItem = subscriptionItem;
            this.FolderProgressStage = folderProgressStage;
        }
    }
}
