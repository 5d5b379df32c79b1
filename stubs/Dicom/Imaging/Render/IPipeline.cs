// Stand-in for the DICOM library's IPipeline (fo-dicom 4.x shape): the lookup table that renders a photometric interpretation.
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>A rendering pipeline: the table from stored values to packed colours.</summary>
    public interface IPipeline
    {
        /// <summary>The table (null when pixels are already colours).</summary>
        ILUT LUT { get; }
    }
}
