/*
 * Declares a factory for the dose-statistics service and for per-ROI DVH updaters. An updater
 * takes a dose-statistics service, so callers create that service before any updater.
 */
using DM;

namespace BL {
    public interface IDoseStatisticsClassFactory {
        IDoseStatisticsBL CreateDoseStatisticsBL(IStructuresetDBL _structureset_bl, IPlanDBL _plan_bl, IHistogram _histogram_algorithm );
        IDVHUpdater CreateDVHUpdater(IROI _roi, IPlan _plan, IDataModel _data_model, IDataFactory _data_factory, IPlanDBL _plan_bl, IRoiCalculationServices _calculation_service, IDoseStatisticsBL _dose_statisctics_bl );
    }
}
