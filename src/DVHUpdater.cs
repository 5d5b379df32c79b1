/*
 * Keeps one ROI's DVH for one plan current, computing it on construction and again whenever the
 * ROI's geometry changes or the plan's dose is first initialized. Each update finds or creates the
 * DVH in the data model, sets fixed histogram settings and runs the cumulative calculation from
 * DoseStatisticsBL on a background task. A static counter tracks instances constructed but not yet
 * finalized.
 */
using System.Threading.Tasks;
using Usuals.EventTools;

namespace BL
{
    public class DVHUpdater : IDVHUpdater
    {
        private static long mInstanceCount;

        public DVHUpdater(DM.IROI _roi, DM.IPlan _plan, DM.IDataModel _data_model, DM.IDataFactory _dm_class_factory, IPlanDBL _plan_bl, IRoiCalculationServices _calculation_service, IDoseStatisticsBL _dose_statisctics_bl)
        {
            System.Threading.Interlocked.Increment(ref mInstanceCount);

            Roi = _roi;
            Plan = _plan;
            PlanBL = _plan_bl;
            DataModel = _data_model;
            RoiCalculationService = _calculation_service;
            DoseStatisticsBL = _dose_statisctics_bl;
            DMClassFactory = _dm_class_factory;

            // These subscriptions keep the instance reachable from both services, so its finalizer
            // cannot run while they hold the handlers.
            RoiCalculationService.RoiGeometryChanged += RoiCalculationService_RoiGeometryChanged;
            PlanBL.DoseInitialized += PlanBL_DoseInitialized;

            UpdateDVH();
        }

        ~DVHUpdater()
        {
            System.Threading.Interlocked.Decrement(ref mInstanceCount);
        }

        public static long InstanceCount { get { return mInstanceCount; } }

        private DM.IROI Roi { get; }
        private DM.IPlan Plan { get; }
        private DM.IDataModel DataModel { get; }
        private IPlanDBL PlanBL { get; }
        private IRoiCalculationServices RoiCalculationService { get; }
        private IDoseStatisticsBL DoseStatisticsBL { get; }
        private DM.IDataFactory DMClassFactory { get; set; }

        private void RoiCalculationService_RoiGeometryChanged(object sender, AddedEventArgs<DM.IROI> e)
        {
            if (e.ObjectAdded == Roi)
                UpdateDVH();
        }
        private void PlanBL_DoseInitialized(object sender, PlanDataUpdatedEventArgs e)
        {
            if (e.Plan == Plan)
            {
                // Detaching makes only the first dose initialization of this plan trigger an
                // update; the geometry handler stays attached.
                PlanBL.DoseInitialized -= PlanBL_DoseInitialized;
                UpdateDVH();
            }
        }

        private void UpdateDVH()
        {
            // When either check fails nothing is written; a later geometry change or the first
            // dose initialization calls this again.
            if (RoiCalculationService.ReconstructionAvailable && PlanBL.AreNeededDosesInitialized(Plan))
            {
                DM.IDVH dvh = DataModel.GetDVH(Roi, Plan);
                if (dvh == null)
                {
                    dvh = DMClassFactory.CreateDVH(Roi);
                    DataModel.AddDVH(dvh, Roi, Plan);
                }

                HistogamSettings settings = new HistogamSettings();
                // 900 bins of 0.1 from 0 cover doses up to 90 in the plan's dose units, with
                // higher doses going to the overflow bin.
                settings.BinsCount = 900; settings.BinSize = 0.1;
                settings.LowerBound = 0;
                settings.SamplesCount = 1000;

                // The calculation runs in the background and writes to the shared DVH, so readers
                // may see CALCULATING until the task ends. Repeated triggers take turns on the same
                // DVH, so the last one to run leaves its data and state.
                Task.Run(()=> {
                    lock (dvh)
                    {
                        dvh.CalculationState = DM.DVH_CALCULATION_STATE.CALCULATING;
                        // A false result ends in FAILURE instead of leaving the DVH CALCULATING.
                        if (DoseStatisticsBL.CalculateDVHCumulative(dvh, Plan, settings))
                            dvh.CalculationState = DM.DVH_CALCULATION_STATE.SUCCESS;
                        else
                            dvh.CalculationState = DM.DVH_CALCULATION_STATE.FAILURE;
                    }
                });
            }
        }
    }
}
