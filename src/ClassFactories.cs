/*
 * Two factory interfaces through which the business layer gets its services, volume cubes, caches
 * and ROI calculation helpers as interfaces, so that callers depend on no concrete class. Some
 * methods take a factory as an argument (CreatePlanDBL, CreateDoseDBL,
 * CreateRoiCalculationManager), which lets the created object build further objects through it.
 */
using BL;
using BLCommon;
using DM;
using MathNet.Spatial.Euclidean;
using System.Collections.Generic;

namespace BL
{
    public interface IBLClassFactory
    {
        ISetupBL CreateSetupBL(ISetup _setup, ISetupDMFactory _setup_dm_factory, ISetupDM _setup_dm);
        IPlanDBL CreatePlanDBL(IDoseDBL _doseDBL, IBLClassFactory _class_factoryBL);
        IBeamDBL CreateBeamDBL(IDataFactory _data_factory); 
        IPatientDBL CreatePatientDBL();
        IExportDBL CreateExportDBL();
        IImageDBL CreateImageDBL();
        IDoseDBL CreateDoseDBL(IBLClassFactory _bl_class_factory);
        IVolumeCube CreateVolumeCube(IDataProvider _data_provider);
        IVolumeCube CreateSummedVolumeCube(IEnumerable<IVolumeCube> _volume_cubes);
        ISeriesDBL CreateSeriesDBL(IDataFramework _data_framework);
        IStructuresetDBL CreateStructureSetDBL(IRoiCalculationManager _calculation_manager);
        INonPlanObjectsBL CreateNonPlanObjectsBL(IPatient _patient, IDataModel _data_model);
        /// <summary>
        /// The cached database and the record cache both take a maximum cache size, and the record
        /// processor is built around an existing record cache and a context provider.
        /// </summary>
        IDatabaseBL CreateDbBLCached(IDataFramework _data_framework, int _max_cache_size);
        IRecordCache CreateRecordCache(int _max_cache_size);
        IRecordProcessor CreateRecordProcessor(IRecordCache _record_cache, IDBContextProvider _context_provider);
        ILicenseBL CreateLicenseBL(ISetup _setup);
        IDatedBL CreateDatedBL();
        IFoldersBL CreateFoldersBL(ISetupBL _setup_bl, IDatabaseBL _database_bl);
    }
}

namespace BL
{
    public interface IBLRoiClassFactory
    {
        IRoiCalculationManager CreateRoiCalculationManager(IBLRoiClassFactory _bl_class_factory);
        /// <summary>
        /// ROI calculation services are made per ROI, and an updater needs both the ROI and the
        /// services made for it.
        /// </summary>
        IRoiCalculationServices CreateRoiCalculationServices(IROI _roi);
        IRoiUpdater CreateRoiUpdater(IROI _roi, IRoiCalculationServices _roi_calculation_services);
    }
}
