/*
 * Holds how an item's attachments are synchronized: the sync direction, a mapping (by name and as
 * an object) and a target table name. All four values are plain read/write properties with no
 * checks. The parameterless constructor leaves them at their defaults, so XML or binary loading
 * fills them directly.
 */
namespace JaldaRel.Subscriptions
{
    using Microsoft.Synchronization.Data;

    [System.Serializable]
    public class FTSubscriptionAttachment
    {
        #region Private Variables

        private SyncDirection syncDirection;

        private string mappingName;

        private FTMapping mapping;

        private string tableName;

        #endregion

        #region Public Properties

        public SyncDirection SyncDirection
        {
            get { return syncDirection; }
            set
            { syncDirection = value; }
        }

        public string MappingName
        {
            get { return mappingName; }
            set
            { mappingName = value; }
        }
        public FTMapping Mapping
        {
            get { return mapping; }
            set
            { mapping = value; }
        }
        public string TableName
        {
            get { return tableName; }
            set
            { tableName = value; }
        }
        #endregion

        #region Constructors

        public FTSubscriptionAttachment()
        {
        }

        #endregion
    }
}
