/*
 * Keeps, for one patient, the set of series and structure sets that are not tied to a completed
 * plan, and raises NonPlanObjectsUpdated when that set changes. Data-model add and remove events,
 * and CompletenessState changes on registered series, structure sets and plans, all lead to
 * SetObjects. SetObjects recomputes the set through GetNonPlanObjects and compares it with the
 * stored one. Registered states are kept in a dictionary used as a set, so Release can detach the
 * data-model handlers and every state's handler. GetNewestDateTime reads the series and
 * structure-set snapshots left by the last recompute.
 */
using System.Collections.Immutable;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using Usuals.EventTools;
using DM;


namespace BL
{
    public class NonPlanObjectsBL : INonPlanObjectsBL
    {
        #region Fields

        /// <summary>
        /// Current non-plan objects; replaced as a whole rather than edited in place, and handed
        /// out only as copies through Objects.
        /// </summary>
        private HashSet<IDataCommon> mObjects = new HashSet<IDataCommon>();
        /// <summary>
        /// Completeness states that have this instance's handler attached; only the keys matter,
        /// since every value stored is false.
        /// </summary>
        private ConcurrentDictionary<ICompletenessState, bool> mRegisteredCompletenessStates =
            new ConcurrentDictionary<ICompletenessState, bool>();

        /// <summary>
        /// Snapshots from the last UpdateSeries and UpdateStructureSets calls; both stay null until
        /// GetNonPlanObjects is first enumerated.
        /// </summary>
        private ImmutableHashSet<ISeries> mSeries;
        private ImmutableHashSet<IStructureSet> mStructureSets;

        #endregion // Fields

        #region Constructors

        public NonPlanObjectsBL(IPatient _patient, IDataModel _data_model)
        {
            DataModel = _data_model;
            Patient = _patient;

            DataModel.StructureSetAdded += DataModel_StructureSetAdded;
            DataModel.StructureSetRemoved += Datamodel_StructureSetRemoved;
            DataModel.PlanAdded += DataModel_PlanAdded;
            DataModel.PlanRemoved += Datamodel_PlanRemoved;
            DataModel.SeriesAdded += DataModel_SeriesAdded;

            // GetNonPlanObjects is lazy: SetEquals enumerates it and recomputes the snapshots, and
            // the HashSet constructor enumerates it again, recomputing them a second time.
            var objects = GetNonPlanObjects();
            // No event is raised here, because no handler can be attached to NonPlanObjectsUpdated
            // before the constructor returns.
            if (!mObjects.SetEquals(objects))
            {
                mObjects = new HashSet<IDataCommon>(objects);
                
                foreach (var item in mObjects)
                {
                    // Objects in the initial set get a completeness handler here, the patient's
                    // other series below. TryAdd keeps a single dictionary entry per state, so
                    // Release unsubscribes each state once.
                    if (item.CompletenessStateInterface is ICompletenessState completeness_state)
                    {
                        completeness_state.PropertyChanged += CompletenessStateInterface_PropertyChanged;
                        mRegisteredCompletenessStates.TryAdd(item.CompletenessStateInterface, false);
                    }
                }
            }

            // Series not yet Complete are watched too, so they join the set when they complete.
            foreach (var series in DataModel.GetSeries().Where(series => series.Patient == _patient))
            {
                if (series.CompletenessStateInterface is ICompletenessState series_completeness_state
                    && mRegisteredCompletenessStates.TryAdd(series_completeness_state, false))
                {
                    series_completeness_state.PropertyChanged += CompletenessStateInterface_PropertyChanged;
                }
            }

            // patient_plans is a deferred query, so the foreach and Count() each run it against
            // GetPlans again.
            var patient_plans =
                _data_model.GetPlans()
                .Where(plan => plan.Patient == _patient);

            // Subscribe to all plans CompletenessState property change.
            foreach (var plan in patient_plans)

            {
                RegisterPlanEvents(plan);
            }

            // Once plan states are registered the set is recomputed once more; because mObjects
            // already holds the earlier result, SetObjects only replaces it if the data changed in
            // between.
            if (patient_plans.Count() > 0)
            {
                SetObjects();
            }
        }

        #endregion

        #region NonPlanObjects Implementation

        public event EventHandler<EventArgs> NonPlanObjectsUpdated;

        /// <summary>
        /// Returns a fresh copy on every call, so callers cannot alter the internal set, and each
        /// read allocates a new set.
        /// </summary>
        public HashSet<IDataCommon> Objects => new HashSet<IDataCommon>(mObjects);

        /// <summary>
        /// Detaches the same handlers the constructor and add handlers attached, then clears the
        /// dictionary so a second call finds no states left to detach.
        /// </summary>
        public void Release()
        {
            DataModel.StructureSetAdded -= DataModel_StructureSetAdded;
            DataModel.StructureSetRemoved -= Datamodel_StructureSetRemoved;
            DataModel.PlanAdded -= DataModel_PlanAdded;
            DataModel.PlanRemoved -= Datamodel_PlanRemoved;
            DataModel.SeriesAdded -= DataModel_SeriesAdded;
            foreach (var item in mRegisteredCompletenessStates)
            {
                item.Key.PropertyChanged -= CompletenessStateInterface_PropertyChanged;
            }
            mRegisteredCompletenessStates.Clear();
        }

        /// <summary>
        /// Returns the later of the newest series date and the newest structure-set date; if one
        /// side has no date, the other is returned. Example: series 10:00 and structure set 11:00
        /// give 11:00; equal dates return the structure-set value.
        /// </summary>
        public DateTime? GetNewestDateTime(IDatedBL _dated_bl)
        {
            if (_dated_bl == null)
            {
                return default(DateTime?);
            }
            // A null snapshot means nothing has been computed yet, so that side counts as having
            // no date.
            var series_date = mSeries != null ? _dated_bl.GetNewestDateTime(mSeries) : default(DateTime?);
            var structure_set_date = mStructureSets != null ? _dated_bl.GetNewestDateTime(mStructureSets) : default(DateTime?);
            if (!series_date.HasValue)
            {
                return structure_set_date;
            }
            else if (!structure_set_date.HasValue)
            {
                return series_date;
            }
            else if(series_date > structure_set_date)
            {
                return series_date;
            }
            else
            {
                return structure_set_date;
            }
        }
        #endregion // NonPlanObjects Implementation

        #region Properties

        private IDataModel DataModel { get; set; }
        private IPatient Patient { get; set; }

        #endregion

        #region Methods
        private void DataModel_PlanAdded(
       object sender,
       Usuals.EventTools.AddedEventArgs<IPlan> e)
        {
            // Filter plans for this patient.
            if (e.ObjectAdded.Patient != Patient)
            {
                return;
            }
            RegisterPlanEvents(e.ObjectAdded);
            SetObjects();
        }
        /// <summary>
        /// Registers the plan's completeness state so that changes to it trigger SetObjects and
        /// Release can later detach it.
        /// </summary>
        private void RegisterPlanEvents(IPlan _plan)
        {
            // Subscribe to plan's CompletenessState property change.
            if (_plan.CompletenessStateInterface is ICompletenessState plan_completeness_state)
            {
                plan_completeness_state.PropertyChanged += CompletenessStateInterface_PropertyChanged;
                mRegisteredCompletenessStates.TryAdd(_plan.CompletenessStateInterface, false);
            }
        }
        /// <summary>
        /// The handler is attached for series of every patient, before the patient check; only the
        /// recompute is limited to this patient's series.
        /// </summary>
        private void DataModel_SeriesAdded(
        object sender,
        Usuals.EventTools.AddedEventArgs<ISeries> e)
        {
            // Subscribe to series's CompletenessState property change.
            if (e.ObjectAdded.CompletenessStateInterface is ICompletenessState series_completeness_state)
            {
                series_completeness_state.PropertyChanged += CompletenessStateInterface_PropertyChanged;
                mRegisteredCompletenessStates.TryAdd(e.ObjectAdded.CompletenessStateInterface, false);
            }
            if (e.ObjectAdded.Patient != Patient)
            {
                return;
            }
            SetObjects();
        }
        /// <summary>
        /// Only a change of the CompletenessState property triggers a recompute; other property
        /// names, and senders that are not ICompletenessState, are ignored.
        /// </summary>
        private void CompletenessStateInterface_PropertyChanged(object _sender, PropertyChangedEventArgs _e)
        {
            if (_sender is ICompletenessState completeness_state)
            {
                if (_e.PropertyName == nameof(ICompletenessState.CompletenessState))
                {
                    SetObjects();
                }
            }
        }
        private void DataModel_StructureSetAdded(
            object sender,
            Usuals.EventTools.AddedEventArgs<IStructureSet> e)
        {
            // Filter structure sets for this patient.
            if (e.ObjectAdded.Patient != Patient)
            {
                return;
            }
            SetObjects();
        }

        /// <summary>
        /// There is no patient check here: any removal triggers a recompute, and SetObjects raises
        /// the event only if this patient's set actually changed.
        /// </summary>
        private void Datamodel_StructureSetRemoved(object sender, Usuals.EventTools.RemovedEventArgs<IStructureSet> e)
        {
            SetObjects();
        }

        /// <summary>
        /// A null removed plan is ignored; for a plan whose state was never registered, TryRemove
        /// just returns false.
        /// </summary>
        private void Datamodel_PlanRemoved(object sender, Usuals.EventTools.RemovedEventArgs<IPlan> e)
        {
            var plan = e.ObjectRemoved;
            if (plan == null)
            {
                return;
            }
            plan.CompletenessStateInterface.PropertyChanged -= CompletenessStateInterface_PropertyChanged;
            mRegisteredCompletenessStates.TryRemove(plan.CompletenessStateInterface, out bool _);
            SetObjects();
        }

        /// <summary>
        /// A series qualifies when it belongs to the patient, has a non-RT modality, is Complete,
        /// and is not referenced by a structure set used by one of the patient's Complete plans
        /// whose structure set is also Complete. Example: a Complete CT series referenced by such a
        /// plan's structure set is excluded, but it stays in the set while that plan is not
        /// Complete.
        /// </summary>
        private IEnumerable<ISeries> UpdateSeries()
        {
            var plans_with_sset =
                DataModel.GetPlans()
                .Where(plan => plan.Patient == Patient
                      && plan.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete
                      && plan.StructureSet?.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete);

            IEnumerable<IStructureSet> ssets =
                DataModel.GetStructureSets()
                .Where(structure_set => structure_set.Patient == Patient
                       && plans_with_sset.Any(plan => plan.StructureSet == structure_set)
                );

            mSeries = DataModel.GetSeries()
                    .Where(serie =>
                        serie.Patient == Patient
                        && IsNonPlanSeriesModality(serie.Modality)
                        && serie?.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete
                        && !ssets.Any(
                            sset => sset.ReferencedSeries.Contains(serie)
                        )
                    ).ToImmutableHashSet();

            return mSeries;
        }

        /// <summary>
        /// A structure set of this patient qualifies unless a Complete plan of the same patient
        /// uses it and the structure set itself is Complete, so an incomplete structure set stays
        /// in the set.
        /// </summary>
        private IEnumerable<IStructureSet> UpdateStructureSets()
        {
            var plans_with_sset =
                DataModel.GetPlans()
                .Where(plan =>
                    plan.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete
                    && plan.StructureSet?.CompletenessStateInterface.CompletenessState == CompletenessStateType.Complete
                );

            var structure_sets = DataModel.GetStructureSets()
                            .Where(
                                structure_set => structure_set.Patient == Patient
                                             && !plans_with_sset.Any(
                                                  item => item.Patient == structure_set.Patient && item.StructureSet == structure_set)
                            );
            mStructureSets = new HashSet<IStructureSet>(structure_sets).ToImmutableHashSet();
            return mStructureSets;
        }

        private void UpdateNonPlanObjects()
        {
            UpdateSeries();
            UpdateStructureSets();
        }

        /// <summary>
        /// As an iterator, this runs UpdateNonPlanObjects on each enumeration rather than on the
        /// call, so every enumeration refreshes both snapshots and yields series first, then
        /// structure sets.
        /// </summary>
        private IEnumerable<IDataCommon> GetNonPlanObjects()
        {
            UpdateNonPlanObjects();
            if (mSeries != null)
            {
                foreach (var item in mSeries)
                {
                    yield return item;
                }
            }

            if (mStructureSets != null)
            {
                foreach (var item in mStructureSets)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Swaps in a new set only when its membership differs, so NonPlanObjectsUpdated fires only
        /// on real changes; it passes null as the event args.
        /// </summary>
        private void SetObjects()
        {
            var objects = GetNonPlanObjects();
            if (!mObjects.SetEquals(objects))
            {
                mObjects = new HashSet<IDataCommon>(objects);
                NonPlanObjectsUpdated?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Uses an exact, case-sensitive match: the four RT modalities are excluded, and any other
        /// value, including null, counts as a non-plan modality.
        /// </summary>
        private bool IsNonPlanSeriesModality(string _modality)
        {
            if (
                _modality == "RTSTRUCT" ||
                _modality == "RTDOSE" ||
                _modality == "RTPLAN" ||
                _modality == "RTIMAGE"
                )
            {
                return false;
            }
            return true;
        }


        #endregion // Methods
    }
}
