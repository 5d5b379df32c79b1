using System;
using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// A DICOM series and the objects read into it.
    /// </summary>
    public interface ISeries : IDataCommon
    {
        IPatient Patient { get; }

        /// <summary>
        /// The series instance UID.
        /// </summary>
        string Name { get; }

        string Modality { get; }

        int? SeriesNumber { get; }

        string Description { get; }

        DateTime? SeriesDateTime { get; }

        IFrameOfReference FOR { get; }

        IEnumerable<IDataCommon> Objects { get; }

        int ObjectsCount { get; }

        /// <summary>
        /// The provider of the series' frame data, set by the series logic.
        /// </summary>
        IDataProvider DataProvider { get; set; }
    }
}
