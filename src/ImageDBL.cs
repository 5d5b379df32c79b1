/*
 * Builds an image's coordinate system the same way as the dose frames: row and column axes
 * spanning the full extent, the plane normal, and an origin moved half a pixel from the first
 * pixel's centre.
 */
using DM;
using MathNet.Spatial.Euclidean;
using Usuals;
using Log;

namespace BL
{
  public class ImageDBL : IImageDBL
  {
    public CoordinateSystem GetCoordinateSystemFromImage(IImage _image)
    {
      var spacingX = _image.Colums * _image.PixelSpacingColumn;
      var spacingY = _image.Rows * _image.PixelSpacingRow;

      // Protection against wrong cross_product:
      UnitVector3D zdir;
      Vector3D row_offsetingDirectionHalfStep, column_offsetingDirectionHalfStep;
      try
      {
        zdir = _image.OrientationRow.CrossProduct(_image.OrientationColumn);
        row_offsetingDirectionHalfStep = 0.5 * _image.PixelSpacingColumn * _image.OrientationRow.ToVector3D();
        column_offsetingDirectionHalfStep = 0.5 * _image.PixelSpacingRow * _image.OrientationColumn.ToVector3D();

      }
      catch (System.Exception exc)
      {
        // Any failure while deriving the normal or offsets is logged as a warning and yields null
        // instead of throwing.
        LogManager.GetLogger().Warn(exc);
        return null;
      }
      
      var point = (_image.Position.ToVector3D() - row_offsetingDirectionHalfStep - column_offsetingDirectionHalfStep).ToPoint3D();

      return new CoordinateSystem(point, _image.OrientationRow.ScaleBy(spacingX), _image.OrientationColumn.ScaleBy(spacingY), zdir.ToVector3D());
    }
  }
}
