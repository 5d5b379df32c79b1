// Stand-in for the DICOM library's RgbColorPipeline (fo-dicom 4.x shape): RGB pixels need no table.
using Dicom.Imaging.LUT;

namespace Dicom.Imaging.Render
{
    /// <summary>The RGB pipeline: pixels are already colours.</summary>
    public class RgbColorPipeline : IPipeline
    {
        /// <summary>Null: no table.</summary>
        public ILUT LUT => null;
    }
}
