using DM;
using MathNet.Spatial.Euclidean;

namespace BL {
    /// <summary>
    /// Derives the patient-to-image coordinate system from an image's geometry.
    /// </summary>
    public interface IImageDBL {
        CoordinateSystem GetCoordinateSystemFromImage(IImage _image);
    }
}
