/*
 * Declares isodose-line services for a plan: computing isobars in patient coordinates, projecting
 * them into pixel point collections, mapping dose values to palette colors and setting isoline
 * values. It has synchronous and task-based variants, and it raises events for data updates and
 * dose initialization.
 */
using DM;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Media;
using Isolines.Algo;

namespace BL {
    public interface IIsolineBL {
        event EventHandler<PlanDataUpdatedEventArgs> DataUpdated;

        event EventHandler<PlanDataUpdatedEventArgs> DoseInitialized;

        Isobar[] GetIsobarsInPatientCS(IPlan _plan, CoordinateSystem _3D_to_pixel, IFrameOfReference _for, IEnumerable<double> _iso_bars);

        Task<Isobar[]> GetIsobarsInPatientCSAsync(IPlan _plan, CoordinateSystem _3D_to_pixel, IFrameOfReference _for, IEnumerable<double> _iso_bars, bool _try_again );

        /// <summary>
        /// Takes isobars already in patient coordinates, matching the output of
        /// GetIsobarsInPatientCS, and converts them with the 3D-to-pixel system.
        /// </summary>
        PointCollection[] TransformIsobars(CoordinateSystem _3D_to_pixel, IEnumerable<Isobar> _isobars_in_patient_cs);

        /// <summary>
        /// The nullable color allows a dose value that maps to no color.
        /// </summary>
        System.Drawing.Color? GetColor(IPlan _plan, double _dose_value, ColorPalette _color_palette);

        Task<System.Drawing.Color?> GetColorAsync(IPlan _plan, double _dose_value, ColorPalette _color_palette);

        bool SetIsolineValue(double? _value, IIsolineDM _isoline_dm, IIsolineSetupDM _isoline_setup_dm);
    }
}
