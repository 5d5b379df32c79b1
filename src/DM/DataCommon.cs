using System;

namespace DM
{
    /// <summary>
    /// What every DICOM object of the data model has: UID, database ID, completeness, source files, creation time.
    /// </summary>
    public abstract class DataCommon : IDataCommon
    {
        protected DataCommon(string _uid)
        {
            UID = _uid;
        }

        public long? ObjectID { get; set; }

        public string UID { get; }

        public ICompletenessState CompletenessStateInterface
        {
            get
            {
                return Completeness;
            }
        }

        /// <summary>
        /// The completeness, settable.
        /// </summary>
        public CompletenessState Completeness { get; } = new CompletenessState();

        public IDataSourceInfoCollection DataSourceInfoInterface
        {
            get
            {
                return DataSources;
            }
        }

        /// <summary>
        /// The source files, changeable.
        /// </summary>
        public DataSourceInfoCollection DataSources { get; } = new DataSourceInfoCollection();

        public DateTime? CreationDateTime { get; set; }
    }
}
