/*
 * Keeps the loaded objects in one list per kind. A single lock guards every list, a set of all
 * members and a map of DVHs keyed by ROI and plan. Adding and removing go through Add and Remove,
 * which consult the member set first, so an instance sits in the model at most once and removing
 * an absent one reports false. Getters hand out array copies taken under the lock. Only patients,
 * series, structure sets and plans raise events; frames of reference, doses and RT images change
 * silently. Removing a plan also drops its DVHs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Usuals.EventTools;

namespace DM
{
    /// <summary>
    /// The data model: patients, frames of reference, series, structure sets, plans, doses, RT images and DVHs; thread-safe.
    /// Events are raised after the model's lock is released.
    /// </summary>
    public class DataModel : IDataModel
    {
        public event EventHandler<AddedEventArgs<IPatient>> PatientAdded;

        public event EventHandler<AddedEventArgs<ISeries>> SeriesAdded;

        public event EventHandler<RemovedEventArgs<ISeries>> SeriesRemoved;

        public event EventHandler<AddedEventArgs<IStructureSet>> StructureSetAdded;

        public event EventHandler<RemovedEventArgs<IStructureSet>> StructureSetRemoved;

        public event EventHandler<AddedEventArgs<IPlan>> PlanAdded;

        public event EventHandler<RemovedEventArgs<IPlan>> PlanRemoved;

        public IEnumerable<IPatient> GetPatients()
        {
            return Snapshot(mPatients);
        }

        public IEnumerable<ISeries> GetSeries()
        {
            return Snapshot(mSeries);
        }

        public IEnumerable<IStructureSet> GetStructureSets()
        {
            return Snapshot(mStructureSets);
        }

        public IEnumerable<IPlan> GetPlans()
        {
            return Snapshot(mPlans);
        }

        public IEnumerable<IDose> GetDoses()
        {
            return Snapshot(mDoses);
        }

        public IEnumerable<IRTImage> GetRTImages()
        {
            return Snapshot(mRTImages);
        }

        public IEnumerable<IFrameOfReference> GetFramesOfReference()
        {
            return Snapshot(mFramesOfReference);
        }

        /// <summary>
        /// The DVH of a ROI in a plan, null when there is none.
        /// </summary>
        public IDVH GetDVH(IROI _roi, IPlan _plan)
        {
            lock (mLock)
            {
                // Null arguments still make a valid key and find nothing, since AddDVH stores no
                // entry with nulls; a missing key leaves dvh null.
                mDVHs.TryGetValue(Tuple.Create(_roi, _plan), out IDVH dvh);
                return dvh;
            }
        }

        /// <summary>
        /// Adds a DVH; it is then in the plan's DVHs. False when the plan has one for the ROI already.
        /// </summary>
        public bool AddDVH(IDVH _dvh, IROI _roi, IPlan _plan)
        {
            if (_dvh == null || _roi == null || _plan == null)
            {
                return false;
            }
            lock (mLock)
            {
                var key = Tuple.Create(_roi, _plan);
                // The check and the insert run under one lock, so at most one DVH per ROI and plan
                // is ever stored; the plan need not be in the model.
                if (mDVHs.ContainsKey(key))
                {
                    return false;
                }
                // After this entry is made, a concrete Plan also receives the DVH in its own list,
                // outside the lock; any other IPlan keeps only this map entry.
                mDVHs.Add(key, _dvh);
            }
            (_plan as Plan)?.AddDVH(_dvh);
            return true;
        }

        public bool AddPatient(IPatient _patient)
        {
            if (!Add(mPatients, _patient))
            {
                return false;
            }
            // Raised only for a newly added patient; a duplicate or null has already returned
            // false.
            PatientAdded?.Invoke(this, new AddedEventArgs<IPatient>(_patient));
            return true;
        }

        public bool AddFrameOfReference(IFrameOfReference _frame_of_reference)
        {
            return Add(mFramesOfReference, _frame_of_reference);
        }

        public bool AddObject(IDataCommon _object)
        {
            // Null matches no type pattern and lands in default. An object implementing several of
            // these interfaces is filed only under the first matching case, in the order series,
            // structure set, plan, dose, RT image.
            switch (_object)
            {
                case ISeries series:
                    if (!Add(mSeries, series))
                    {
                        return false;
                    }
                    SeriesAdded?.Invoke(this, new AddedEventArgs<ISeries>(series));
                    return true;
                case IStructureSet structure_set:
                    if (!Add(mStructureSets, structure_set))
                    {
                        return false;
                    }
                    StructureSetAdded?.Invoke(this, new AddedEventArgs<IStructureSet>(structure_set));
                    return true;
                case IPlan plan:
                    if (!Add(mPlans, plan))
                    {
                        return false;
                    }
                    PlanAdded?.Invoke(this, new AddedEventArgs<IPlan>(plan));
                    return true;
                case IDose dose:
                    return Add(mDoses, dose);
                case IRTImage rt_image:
                    return Add(mRTImages, rt_image);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Mirrors AddObject's case order, so an object is looked up under the same kind it was
        /// filed under.
        /// </summary>
        public bool RemoveObject(IDataCommon _object)
        {
            switch (_object)
            {
                case ISeries series:
                    if (!Remove(mSeries, series))
                    {
                        return false;
                    }
                    SeriesRemoved?.Invoke(this, new RemovedEventArgs<ISeries>(series));
                    return true;
                case IStructureSet structure_set:
                    if (!Remove(mStructureSets, structure_set))
                    {
                        return false;
                    }
                    StructureSetRemoved?.Invoke(this, new RemovedEventArgs<IStructureSet>(structure_set));
                    return true;
                case IPlan plan:
                    // The outer lock makes removing the plan and its DVHs one step; Remove takes
                    // the same lock again, which a Monitor allows on the same thread.
                    lock (mLock)
                    {
                        if (!Remove(mPlans, plan))
                        {
                            return false;
                        }
                        // The keys are copied first, since removing from the dictionary while
                        // walking its live key collection would throw.
                        foreach (var key in mDVHs.Keys.Where(key => key.Item2 == plan).ToList())
                        {
                            mDVHs.Remove(key);
                        }
                    }
                    PlanRemoved?.Invoke(this, new RemovedEventArgs<IPlan>(plan));
                    return true;
                case IDose dose:
                    return Remove(mDoses, dose);
                case IRTImage rt_image:
                    return Remove(mRTImages, rt_image);
                default:
                    return false;
            }
        }

        private bool Add<T>(List<T> _list, T _item) where T : class
        {
            if (_item == null)
            {
                return false;
            }
            lock (mLock)
            {
                // False when this very instance is already in the model, under any kind.
                if (!mMembers.Add(_item))
                {
                    return false;
                }
                _list.Add(_item);
                return true;
            }
        }

        private bool Remove<T>(List<T> _list, T _item) where T : class
        {
            lock (mLock)
            {
                // Only instances in the member set are taken out of the list, so an absent or null
                // item changes nothing.
                if (!mMembers.Remove(_item))
                {
                    return false;
                }
                _list.Remove(_item);
                return true;
            }
        }

        private T[] Snapshot<T>(List<T> _list)
        {
            lock (mLock)
            {
                // A copy, so callers may enumerate it while other threads change the model.
                return _list.ToArray();
            }
        }

        private readonly object mLock = new object();
        /// <summary>
        /// Compares by reference, so two distinct instances count as different even if their Equals
        /// says otherwise.
        /// </summary>
        private readonly HashSet<object> mMembers = new HashSet<object>(ReferenceEqualityComparer.Instance);
        private readonly List<IPatient> mPatients = new List<IPatient>();
        private readonly List<IFrameOfReference> mFramesOfReference = new List<IFrameOfReference>();
        private readonly List<ISeries> mSeries = new List<ISeries>();
        private readonly List<IStructureSet> mStructureSets = new List<IStructureSet>();
        private readonly List<IPlan> mPlans = new List<IPlan>();
        private readonly List<IDose> mDoses = new List<IDose>();
        private readonly List<IRTImage> mRTImages = new List<IRTImage>();
        /// <summary>
        /// Tuple keys compare their ROI and plan with Equals, not by reference.
        /// </summary>
        private readonly Dictionary<Tuple<IROI, IPlan>, IDVH> mDVHs = new Dictionary<Tuple<IROI, IPlan>, IDVH>();
    }
}
