using System;

namespace DM
{
    /// <summary>
    /// A DICOM object of the data model (image, dose, plan, RT image, structure set or series).
    /// </summary>
    public interface IDataCommon
    {
        /// <summary>
        /// The object's ID in the database, null when it is not stored.
        /// </summary>
        long? ObjectID { get; set; }

        /// <summary>
        /// The SOP instance UID (the series instance UID for a series).
        /// </summary>
        string UID { get; }

        /// <summary>
        /// Whether the object's own file has been read.
        /// </summary>
        ICompletenessState CompletenessStateInterface { get; }

        /// <summary>
        /// The files the object was read from.
        /// </summary>
        IDataSourceInfoCollection DataSourceInfoInterface { get; }

        /// <summary>
        /// When the object was created, as the file says; null when it does not.
        /// </summary>
        DateTime? CreationDateTime { get; }
    }
}
