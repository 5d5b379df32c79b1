/*
 * Declares structure-set services: ROI contours in a pixel coordinate system, parsing and grouping
 * of interpreted types, transforming contours into point collections, ROI volume and its state,
 * and releasing reconstruction services.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System.Collections.Generic;
using System.Windows.Media;
using BLCommon;

namespace BL {
    public interface IStructuresetDBL {
        IRoiCalculationManager RoiCalculationManager { get; }

        IEnumerable<IContour> GetContours(IROI _roi, CoordinateSystem _3D_to_px);
        /// <summary>
        /// Parses an interpreted-type string into RT_ROIInterpretedType, and GetROIType places an
        /// ROI in the coarser ROITypeGroup.
        /// </summary>
        RT_ROIInterpretedType GetROIInterpretedType(string _roi_interpreted_type);
        ROITypeGroup GetROIType(IROI _roi);
        PointCollection[] TransformContours(CoordinateSystem _3D_to_pixel, IEnumerable<IContour> _contours);
        void ReleaseReconstructionServices(IStructureSet _structure_set);

        /// <summary>
        /// The nullable volume allows an ROI with no volume, and the two checks below separately
        /// report whether a volume is valid and whether it is calculated.
        /// </summary>
        double? GetVolume(IROI _roi);

        bool IsVolumeValid(IROI _roi);
        bool IsVolumeCalculated(IROI _roi);
    }
}
