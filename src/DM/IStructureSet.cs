using System;
using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// An RT structure set with its ROIs.
    /// </summary>
    public interface IStructureSet : ISeriesObject
    {
        string Name { get; }

        string Description { get; }

        DateTime? StructureSetDateTime { get; }

        /// <summary>
        /// The contour images: SOP instance UID and the image, null while it is not read.
        /// </summary>
        IReadOnlyList<Tuple<string, IImage>> ReferencedContourImages { get; }

        IReadOnlyCollection<ISeries> ReferencedSeries { get; }

        IEnumerable<IROI> ROIs { get; }
    }
}
