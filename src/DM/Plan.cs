using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using BLCommon;

namespace DM
{
    /// <summary>
    /// An RT plan with its beams, the doses and RT images that refer to it, and its DVHs; thread-safe.
    /// </summary>
    public class Plan : SeriesObject, IPlan
    {
        public Plan(string _sop_instance_uid) : base(_sop_instance_uid)
        {
        }

        public IFrameOfReference FOR { get; set; }

        public string Label { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string PlanIntent { get; set; }

        public DateTime? PlanDateTime { get; set; }

        public PlanType PlanType { get; set; }

        public ExternalSubtype ExternalSubtype { get; set; }

        public BrachyTreatmentType BrachyTreatmentType { get; set; }

        public IApprovalModule ApprovalModule { get; set; }

        /// <summary>
        /// The beams keyed by beam number.
        /// </summary>
        public IReadOnlyDictionary<int, IBeam> Beams
        {
            get
            {
                return mBeams;
            }
        }

        public int NumberOfBeams
        {
            get
            {
                return mBeamsInOrder.Length;
            }
        }

        /// <summary>
        /// The beam at a position 0..NumberOfBeams-1, in beam number order.
        /// </summary>
        public IBeam GetBeam(int _index)
        {
            return mBeamsInOrder[_index];
        }

        /// <summary>
        /// Replaces the beams.
        /// </summary>
        public void SetBeams(IEnumerable<IBeam> _beams)
        {
            IBeam[] in_order = _beams.GroupBy(beam => beam.BeamNumber).Select(group => group.First()).OrderBy(beam => beam.BeamNumber).ToArray();
            mBeams = new ReadOnlyDictionary<int, IBeam>(in_order.ToDictionary(beam => beam.BeamNumber));
            mBeamsInOrder = in_order;
        }

        public IEnumerable<IApplicationSetup> ApplicationSetups { get; set; } = new IApplicationSetup[0];

        public string StructureSetUID { get; set; }

        public IStructureSet StructureSet { get; set; }

        /// <summary>
        /// A copy of the doses that refer to the plan: plan doses and beam doses (an ICollection).
        /// </summary>
        public IEnumerable<IDose> Doses => mDoses.ToList();

        public int NumberOfDoses => mDoses.Count;

        public bool AddDose(IDose _dose) => mDoses.AddIfAbsent(_dose);

        public bool RemoveDose(IDose _dose) => mDoses.Remove(_dose);

        /// <summary>
        /// A copy of the RT images that refer to the plan.
        /// </summary>
        public IReadOnlyCollection<IRTImage> RTImages => mRTImages.ToList();

        public bool AddRTImage(IRTImage _rt_image) => mRTImages.AddIfAbsent(_rt_image);

        public bool RemoveRTImage(IRTImage _rt_image) => mRTImages.Remove(_rt_image);

        /// <summary>
        /// A copy of the DVHs the data model holds for this plan.
        /// </summary>
        public IEnumerable<IDVH> DVHs => mDVHs.ToList();

        public void AddDVH(IDVH _dvh) => mDVHs.AddIfAbsent(_dvh);

        public void RemoveDVH(IDVH _dvh) => mDVHs.Remove(_dvh);

        private volatile IReadOnlyDictionary<int, IBeam> mBeams = new ReadOnlyDictionary<int, IBeam>(new Dictionary<int, IBeam>());
        private volatile IBeam[] mBeamsInOrder = new IBeam[0];
        private readonly LockedCollection<IDose> mDoses = new LockedCollection<IDose>();
        private readonly LockedCollection<IRTImage> mRTImages = new LockedCollection<IRTImage>();
        private readonly LockedCollection<IDVH> mDVHs = new LockedCollection<IDVH>();
    }
}
