/*
 * Declares plan dose services: finding where the dose comes from, testing positions against the
 * dose volume, evaluating referenced images and whether a plan can open, resolving doses and the
 * dose volume cube, rendering dose images, sampling dose values and clearing per-plan caches.
 */
using DM;
using System.Windows.Media;
using MathNet.Spatial.Euclidean;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BLCommon;

namespace BL {
    public interface IPlanDBL {
        event EventHandler<PlanDataUpdatedEventArgs> DataUpdated;

        event EventHandler<PlanDataUpdatedEventArgs> DoseInitialized;

        bool ArePositionsInDoseVolume(IEnumerable<Point3D> _positions, IPlan _plan);

        /// <summary>
        /// Two dose sources are told apart: doses built from beams and a dose for the whole plan.
        /// </summary>
        bool HasDoseFromBeamDoses(IPlan _plan);

        bool HasDoseFromPlanDose(IPlan _plan);

        bool IsDvhAvailable(IPlan _plan);

        ReferencedImagesState EvaluateReferencedImagesStates(IPlan _plan);

        CanOpenPlanState_BL EvaluateCanOpenPlanState(IPlan _plan);

        IDose GetDoseFromPlan(IPlan _plan);
        ISeries GetReferencedSeries(IPlan _plan);

        ICollection<IDose> GetPlanDoses(IPlan _plan);
        IDose GetPlanDose(IPlan _plan);
        IVolumeCube GetPlanDoseVolumeCube(IPlan _plan);


        /// <summary>
        /// The result is placed with the 3D-to-pixel system inside the given frame of reference and
        /// sized by width and height.
        /// </summary>
        ImageSource GetPlanDoseImage(CoordinateSystem _3D_to_pixel, IFrameOfReference _for, double _width, double _height, IPlan _plan);
        
        /// <summary>
        /// The task-based form takes the same inputs plus a retry flag.
        /// </summary>
        Task<ImageSource> GetPlanDoseImageAsync(CoordinateSystem _3D_to_pixel, IFrameOfReference _for, double _width, double _height, IPlan _plan, bool _try_again);
        


        /// <summary>
        /// The nullable result allows a position that has no dose value.
        /// </summary>
        double? GetPlanDoseValue(Point3D _position3D, IFrameOfReference _for, IPlan _plan);

        /// <summary>
        /// Returns one value for each input position.
        /// </summary>
        IEnumerable<double> GetDoseValues3Linear(IEnumerable<Point3D> _positions, IPlan _plan);

        DoseUnits GetPlanDoseUnits(IPlan _plan);
        void ClearCache(IPlan _plan);

        /// <summary>
        /// The nullable result allows the case where no frame distance is available.
        /// </summary>
        double? GetDistanceToClosestFrame(CoordinateSystem _3D_to_pixel, IFrameOfReference _for, IPlan _plan);

        bool AreNeededDosesInitialized(IPlan _plan);
    }
}
