using System;
using System.Collections.Generic;
using Usuals.EventTools;

namespace DM
{
    /// <summary>
    /// The data model: patients and their series, structure sets, plans, doses and RT images, and the DVHs.
    /// </summary>
    public interface IDataModel
    {
        event EventHandler<AddedEventArgs<IPatient>> PatientAdded;

        event EventHandler<AddedEventArgs<ISeries>> SeriesAdded;

        event EventHandler<RemovedEventArgs<ISeries>> SeriesRemoved;

        event EventHandler<AddedEventArgs<IStructureSet>> StructureSetAdded;

        event EventHandler<RemovedEventArgs<IStructureSet>> StructureSetRemoved;

        event EventHandler<AddedEventArgs<IPlan>> PlanAdded;

        event EventHandler<RemovedEventArgs<IPlan>> PlanRemoved;

        IEnumerable<IPatient> GetPatients();

        IEnumerable<ISeries> GetSeries();

        IEnumerable<IStructureSet> GetStructureSets();

        IEnumerable<IPlan> GetPlans();

        IEnumerable<IDose> GetDoses();

        IEnumerable<IRTImage> GetRTImages();

        IEnumerable<IFrameOfReference> GetFramesOfReference();

        /// <summary>
        /// The DVH of a ROI in a plan, null when there is none.
        /// </summary>
        IDVH GetDVH(IROI _roi, IPlan _plan);

        /// <summary>
        /// Adds a DVH; it is then in the plan's DVHs. False when the plan has one for the ROI already.
        /// </summary>
        bool AddDVH(IDVH _dvh, IROI _roi, IPlan _plan);

        /// <summary>
        /// Adds a patient; false when it is there already.
        /// </summary>
        bool AddPatient(IPatient _patient);

        /// <summary>
        /// Adds a frame of reference; false when it is there already.
        /// </summary>
        bool AddFrameOfReference(IFrameOfReference _frame_of_reference);

        /// <summary>
        /// Adds a series, structure set, plan, dose or RT image and raises its Added event; false when it is there already or of another kind.
        /// </summary>
        bool AddObject(IDataCommon _object);

        /// <summary>
        /// Removes a series, structure set, plan (with its DVHs), dose or RT image and raises its Removed event; false when it is not there.
        /// </summary>
        bool RemoveObject(IDataCommon _object);
    }
}
