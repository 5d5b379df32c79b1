using System;

namespace DM
{
    /// <summary>
    /// A patient of the data model.
    /// </summary>
    public interface IPatient
    {
        /// <summary>
        /// The DICOM patient name, e.g. "Doe^John".
        /// </summary>
        string Name { get; }

        string ID { get; }

        DateTime? BirthDateTime { get; }
    }
}
