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
    }
}
