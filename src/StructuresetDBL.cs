/*
 * Prepares ROI data for drawing and classification. GetContours lazily picks the contours of an
 * ROI that lie on the plane of a view transform, and TransformContours maps their 3D points to 2D
 * WPF point collections. The type methods turn interpreted-type strings into enum values and group
 * ROIs by precedence. Volume helpers read the ROI's Volume, treat a missing value as not
 * calculated, and scale by 1e-3 to report cubic centimetres. ReleaseReconstructionServices hands
 * every ROI of a structure set to the calculation manager.
 */
using System.Collections.Generic;
using System.Linq;

namespace BL
{
  public class StructureSetDBL:IStructuresetDBL
  {
    #region Constructors
    public StructureSetDBL(IRoiCalculationManager _calculation_manager)
    {
      RoiCalculationManager = _calculation_manager;
    }
    #endregion

    #region IStructuresetDBL Members
    public IRoiCalculationManager RoiCalculationManager
    {
      get;
      private set;
    }
    /// <summary>
    /// Gets list of Contour with Cartesian points that are lie on a plane. Input coordinate system should have z axis be normal to the 2d plane(e.g. BRT patient coordinate system)
    /// </summary>
    /// <param name="_roi">List of contours(that contain 3d poits in millimeter)</param>
    /// <param name="_3D_to_px">"Cartesian" plane where to draw</param>
    /// <returns></returns>
    public IEnumerable<DM.IContour> GetContours(DM.IROI _roi, MathNet.Spatial.Euclidean.CoordinateSystem _3D_to_px)
    {
      if(_roi is null)
        yield break;
      if(_3D_to_px == null)
        yield break;

      // The inverse maps pixel space back to 3D, so its origin and normalized Z axis give the
      // drawing plane in patient coordinates.
      MathNet.Spatial.Euclidean.CoordinateSystem px_to_3D = _3D_to_px.Invert();
      MathNet.Spatial.Euclidean.Plane coordinate_plane = new MathNet.Spatial.Euclidean.Plane(px_to_3D.Origin, px_to_3D.ZAxis.Normalize());
      // The iterator runs only when the result is enumerated. A contour whose geometry matches
      // none of the three cases below is skipped silently.
      foreach(DM.IContour contour in _roi.ContoursList)
      {
        switch(contour.GetContourPointGeometery())
        {
          case DM.ContourPointsGeometry.Arc:
          {
            // A contour without a plane is skipped rather than treated as lying on the view.
            MathNet.Spatial.Euclidean.Plane? contour_plane = contour.GetPlane();
            // A tolerance of 1e-3 mm absorbs the rounding of the inverted view transform, yet
            // keeps contours of neighbouring slices apart.
            if(contour_plane != null && BaseMath.PlaneExtensionMethods.LiesOnPlane(coordinate_plane, contour_plane.Value, 1e-3))
              yield return contour;
            break;
          }
          case DM.ContourPointsGeometry.Line:
          {
            MathNet.Spatial.Euclidean.Line3D? contour_line = contour.GetLine();
            if(contour_line != null && BaseMath.PlaneExtensionMethods.LiesOnPlane(coordinate_plane, contour_line.Value, 1e-3))
              yield return contour;
            break;
          }
          case DM.ContourPointsGeometry.Point:
          {
            MathNet.Spatial.Euclidean.Point3D? contour_point = contour.GetPoint();
            if(contour_point != null && BaseMath.PlaneExtensionMethods.LiesOnPlane(coordinate_plane, contour_point.Value, 1e-3))
              yield return contour;
            break;
          }
        }
      }
    }
    /// <summary>
    /// GetROIInterpretedType
    /// </summary>
    /// <param name="_roi_interpreted_type"></param>
    /// <returns></returns>
    public RT_ROIInterpretedType GetROIInterpretedType(string _roi_interpreted_type)
    {
      // Null and empty give UNDEFINED. Any other unmatched text gives UNKNOWN, and matching is
      // case-sensitive, so "ptv" yields UNKNOWN.
      if(_roi_interpreted_type == null || _roi_interpreted_type == "")
        return RT_ROIInterpretedType.UNDEFINED;

      switch(_roi_interpreted_type)
      {
        case "EXTERNAL":
        {
          return RT_ROIInterpretedType.EXTERNAL;
        }
        case "PTV":
        {
          return RT_ROIInterpretedType.PTV;
        }
        case "CTV":
        {
          return RT_ROIInterpretedType.CTV;
        }
        case "GTV":
        {
          return RT_ROIInterpretedType.GTV;
        }
        case "TREATED_VOLUME":
        {
          return RT_ROIInterpretedType.TREATED_VOLUME;
        }
        case "IRRAD_VOLUME":
        {
          return RT_ROIInterpretedType.IRRAD_VOLUME;
        }
        case "BOLUS":
        {
          return RT_ROIInterpretedType.BOLUS;
        }
        case "AVOIDANCE":
        {
          return RT_ROIInterpretedType.AVOIDANCE;
        }
        case "ORGAN":
        {
          return RT_ROIInterpretedType.ORGAN;
        }
        case "MARKER":
        {
          return RT_ROIInterpretedType.MARKER;
        }
        case "REGISTRATION":
        {
          return RT_ROIInterpretedType.REGISTRATION;
        }
        case "ISOCENTER":
        {
          return RT_ROIInterpretedType.ISOCENTER;
        }
        case "CONTRAST_AGENT":
        {
          return RT_ROIInterpretedType.CONTRAST_AGENT;
        }
        case "CAVITY":
        {
          return RT_ROIInterpretedType.CAVITY;
        }
        case "BRACHY_CHANNEL":
        {
          return RT_ROIInterpretedType.BRACHY_CHANNEL;
        }
        case "BRACHY_ACCESSORY":
        {
          return RT_ROIInterpretedType.BRACHY_ACCESSORY;
        }
        case "BRACHY_SRC_APP":
        {
          return RT_ROIInterpretedType.BRACHY_SRC_APP;
        }
        case "BRACHY_CHNL_SHLD":
        {
          return RT_ROIInterpretedType.BRACHY_CHNL_SHLD;
        }
        case "SUPPORT":
        {
          return RT_ROIInterpretedType.SUPPORT;
        }
        case "FIXATION":
        {
          return RT_ROIInterpretedType.FIXATION;
        }
        case "DOSE_REGION":
        {
          return RT_ROIInterpretedType.DOSE_REGION;
        }
        case "CONTROL":
        {
          return RT_ROIInterpretedType.CONTROL;
        }
      }
      return RT_ROIInterpretedType.UNKNOWN;
    }
    /// <summary>
    /// GetROIType
    /// </summary>
    /// <param name="_roi"></param>
    /// <returns></returns>
    public ROITypeGroup GetROIType(DM.IROI _roi)
    {
      // The null-conditional access lets a null ROI reach the UNDEFINED check instead of throwing.
      IReadOnlyCollection<DM.IROIObservation> roi_observations = _roi?.ROIObservationsList;
      if(_roi == null || roi_observations == null || roi_observations.Count == 0)
        return ROITypeGroup.UNDEFINED;

      // The checks run in a fixed precedence: EXTERNAL, then target types, then AVOIDANCE. An ROI
      // with both a PTV and an AVOIDANCE observation is therefore TARGET.
      RT_ROIInterpretedType[] RTROIInterpretedTypesExternal = new RT_ROIInterpretedType[]
        {
          RT_ROIInterpretedType.EXTERNAL,
        };
      if(ContainsElementOfType(roi_observations,RTROIInterpretedTypesExternal))
        return ROITypeGroup.EXTERNAL;

      RT_ROIInterpretedType[] RTROIInterpretedTypesTarget = new RT_ROIInterpretedType[]
        {
          RT_ROIInterpretedType.PTV,
          RT_ROIInterpretedType.CTV,
          RT_ROIInterpretedType.GTV,
          RT_ROIInterpretedType.TREATED_VOLUME,
          RT_ROIInterpretedType.IRRAD_VOLUME
        };
      if(ContainsElementOfType(roi_observations,RTROIInterpretedTypesTarget))
        return ROITypeGroup.TARGET;

      RT_ROIInterpretedType[] RTROIInterpretedTypesAvoidance = new RT_ROIInterpretedType[]
        {
          RT_ROIInterpretedType.AVOIDANCE
        };
      if(ContainsElementOfType(roi_observations,RTROIInterpretedTypesAvoidance))
        return ROITypeGroup.AVOIDANCE;

      return ROITypeGroup.OTHER;
    }
    /// <summary>
    /// TransformContours
    /// </summary>
    /// <param name="_3D_to_pixel"></param>
    /// <param name="_contours"></param>
    /// <returns></returns>
    public System.Windows.Media.PointCollection[] TransformContours(MathNet.Spatial.Euclidean.CoordinateSystem _3D_to_pixel, IEnumerable<DM.IContour> _contours)
    {
      // An empty sequence gives null, not an empty array, so callers must check for null.
      if(_contours == null || _contours.Count() == 0)
        return null;

      if(_3D_to_pixel == null)
        return null;

      // Count() enumerates the contours again, and the array gets one figure per contour in input
      // order.
      System.Windows.Media.PointCollection[] figures = new System.Windows.Media.PointCollection[_contours.Count()];
      int figures_index=0;
      foreach(DM.IContour contour in _contours)
      {
        System.Windows.Media.PointCollection figure = new System.Windows.Media.PointCollection(contour.Points.Count());
        foreach(MathNet.Spatial.Euclidean.Point3D point in contour.Points)
        {
          // Only X and Y of the transformed point are kept; the depth coordinate is dropped.
          MathNet.Spatial.Euclidean.Point3D transformed_point = _3D_to_pixel.Transform(point);
          System.Windows.Point drawing_point =  new System.Windows.Point(
            transformed_point.X,
            transformed_point.Y);
          figure.Add(drawing_point);
        }
        // Closed planar contours repeat their first point so the polyline closes, for example
        // three points become four.
        if(contour.GeometricType == DM.ContourGeometricType.ClosedPlanar && figure.Count > 0)
          figure.Add(figure[0]);
        figures[figures_index] = figure;
        figures_index++;
      }
      return figures;
    }
    /// <summary>
    /// Release ROI reconstruction mesh
    /// </summary>
    /// <param name="_structure_set"></param>
    public void ReleaseReconstructionServices(DM.IStructureSet _structure_set)
    {
      if(_structure_set is null)
        return;
      // Every ROI of the set is released, whether or not it was ever calculated.
      foreach(DM.IROI roi in _structure_set.ROIs)
          RoiCalculationManager.ReleaseRoi(roi);
    }
    /// <summary>
    /// GetVolume
    /// </summary>
    /// <param name="_roi"></param>
    /// <returns>Returns volume in cubic centimeters, if volume has not been calculated it will return null</returns>
    public double? GetVolume(DM.IROI _roi)
    {
      // A stored value of 2500 returns 2.5. A negative value is converted as well; IsVolumeValid
      // is what rejects it.
      if(_roi.Volume.HasValue)
        return ConvertVolumeToCCM(_roi.Volume.Value);

      return null;
    }

    public bool IsVolumeValid(DM.IROI _roi)
    {
      if(!IsVolumeCalculated(_roi))
        return false;

      // Zero still counts as valid; only negative values fail.
      if(_roi.Volume.Value < 0.0)
        return false;

      return true;
    }

    public bool IsVolumeCalculated(DM.IROI _roi)
    {
      return _roi.Volume.HasValue;
    }

    private double ConvertVolumeToCCM(double _value)
    {
      return _value * 1e-3;
    }
    #endregion
    #region Methods
    private bool ContainsElementOfType(IEnumerable<DM.IROIObservation> _roi_observations, RT_ROIInterpretedType[] _types)
    {
      // Null observations are skipped, and each observation's string is parsed through
      // GetROIInterpretedType before the membership test.
      return _roi_observations.Where(roi_observation => roi_observation != null && _types.Contains(GetROIInterpretedType(roi_observation.RTROIInterpretedType))).Any();
    }
    #endregion
  }
}
