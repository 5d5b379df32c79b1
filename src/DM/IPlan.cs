using System;
using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// An RT plan with its beams, doses, RT images and DVHs.
    /// </summary>
    public interface IPlan : ISeriesObject
    {
        IFrameOfReference FOR { get; }

        string Label { get; }

        string Name { get; }

        string Description { get; }

        string PlanIntent { get; }

        DateTime? PlanDateTime { get; }

        PlanType PlanType { get; }

        ExternalSubtype ExternalSubtype { get; }

        BrachyTreatmentType BrachyTreatmentType { get; }

        /// <summary>
        /// The approval, null when the file has none.
        /// </summary>
        IApprovalModule ApprovalModule { get; }

        /// <summary>
        /// The beams keyed by beam number.
        /// </summary>
        IReadOnlyDictionary<int, IBeam> Beams { get; }

        int NumberOfBeams { get; }

        /// <summary>
        /// The beam at a position 0..NumberOfBeams-1, in beam number order.
        /// </summary>
        IBeam GetBeam(int _index);

        IEnumerable<IApplicationSetup> ApplicationSetups { get; }

        string StructureSetUID { get; }

        IStructureSet StructureSet { get; }

        /// <summary>
        /// The doses that refer to the plan: plan doses and beam doses (beam doses are also on their beams).
        /// </summary>
        IEnumerable<IDose> Doses { get; }

        int NumberOfDoses { get; }

        IReadOnlyCollection<IRTImage> RTImages { get; }

        IEnumerable<IDVH> DVHs { get; }
    }
}
