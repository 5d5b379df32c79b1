using DM;

namespace BL
{
    /// <summary>
    /// Creates the ROI calculation objects. The manager is handed the factory so it can create
    /// services and updaters.
    /// </summary>
    public interface IBLRoiClassFactory
    {
        IRoiCalculationManager CreateRoiCalculationManager(IBLRoiClassFactory _bl_class_factory);
        IRoiCalculationServices CreateRoiCalculationServices(IROI _roi);
        IRoiUpdater CreateRoiUpdater(IROI _roi, IRoiCalculationServices _roi_calculation_services);
    }
}
