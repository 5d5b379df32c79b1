/*
 * Contract for deriving an image's spatial coordinate system from its geometry.
 */
using MathNet.Spatial.Euclidean;
using Usuals;
using DM;
  
namespace BL
{
  public interface IImageDBL {
    CoordinateSystem GetCoordinateSystemFromImage(DM.IImage _image);
  }
}
