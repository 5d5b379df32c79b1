using BLCommon;
using DM;
using Usuals;
using Pop;
using ReconstructionService;
using System.Collections.Generic;


namespace BL
{
    /// <summary>
    /// One factory serves four factory interfaces. Each Create call builds a new object and nothing
    /// is cached, except that setup goes through SetupBL.CreateObject.
    /// </summary>
    public class BLClassFactory : IBLClassFactory, IBLRoiClassFactory, IDoseStatisticsClassFactory, IReconstructionServiceFactory
    {
        #region BLClassFactory IBLClassFactory implementations
        /// <summary>
        /// Creates an instance of setup business logic object.
        /// </summary>
        /// <param name="_setup">setup object required for instantiation.</param>
        /// <param name="_folder_factory">folder factory object required for instantiation.</param>
        /// <param name="_setup_dm"></param>
        /// <returns>an instance of setup business logic object.</returns>
        public ISetupBL CreateSetupBL(ISetup _setup, ISetupDMFactory _folder_factory, ISetupDM _setup_dm)
        {
            // Setup creation is delegated to SetupBL's own factory method rather than a
            // constructor.
            return SetupBL.CreateObject(_setup, _folder_factory, _setup_dm);
        }

        /// <summary>
        /// Creates an instance of plan business logic object.
        /// </summary>
        /// <param name="_doseDBL">dose object required for instantiation.</param>
        /// <param name="_class_factoryBL">BL factory object required for instantiation.</param>
        /// <returns>an instance of plan business logic object.</returns>
        public IPlanDBL CreatePlanDBL(IDoseDBL _doseDBL, IBLClassFactory _class_factoryBL)
        {
            // The dose logic and BL factory are passed through unchanged; the plan logic gets both
            // from the caller.
            return new PlanDBL(_doseDBL, _class_factoryBL);
        }

        /// <summary>
        /// Creates an instance of beam business logic object.
        /// </summary>
        /// <param name="_data_factory">data factory object required for instantiation.</param>
        /// <returns>an instance of beam business logic object.</returns>
        public IBeamDBL CreateBeamDBL(IDataFactory _data_factory)
        {
            // The data factory is passed straight to the beam constructor.
            return new BeamDBL(_data_factory);
        }

        /// <summary>
        /// Creates an instance of patient business logic object.
        /// </summary>
        /// <returns>an instance of patient business logic object.</returns>
        public IPatientDBL CreatePatientDBL()
        {
            return new PatientDBL();
        }

        /// <summary>
        /// Creates an instance of export business logic object.
        /// </summary>
        /// <returns>an instance of export business logic object.</returns>
        public IExportDBL CreateExportDBL()
        {
            return new ExportDBL();
        }

        /// <summary>
        /// Creates an instance of non-plan objects business logic object.
        /// </summary>
        /// <param name="_patient">patient object required for instantiation.</param>
        /// <param name="_data_model">data factory object required for instantiation.</param>
        /// <returns>an instance of non-plan objects business logic object.</returns>
        public INonPlanObjectsBL CreateNonPlanObjectsBL(IPatient _patient, IDataModel _data_model)
        {
            return new NonPlanObjectsBL(_patient, _data_model);
        }


        /// <summary>
        /// Creates an instance of image business logic object.
        /// </summary>
        /// <returns>an instance of image business logic object.</returns>
        public IImageDBL CreateImageDBL()
        {
            return new ImageDBL();
        }


        /// <summary>
        /// Creates an instance of a dose business logic object.
        /// </summary>
        /// <param name="_bl_class_factory">BL factory object required for instantiation.</param>
        /// <returns>an instance of a dose business logic object.</returns>
        public IDoseDBL CreateDoseDBL(IBLClassFactory _bl_class_factory)
        {
            return new DoseDBL(_bl_class_factory);
        }

        /// <summary>
        /// Series logic is bound to the given data framework.
        /// </summary>
        public ISeriesDBL CreateSeriesDBL(IDataFramework _data_framework)
        {
            return new SeriesDBL(_data_framework);
        }

        public IVolumeCube CreateVolumeCube(IDataProvider _data_provider)
        {
            return new VolumeCube(_data_provider);
        }

        /// <summary>
        /// The summed cube is built over the given cubes in the order supplied.
        /// </summary>
        public IVolumeCube CreateSummedVolumeCube(IEnumerable<IVolumeCube> _volume_cubes)
        {
            return new VolumeCubeSummed(_volume_cubes);
        }

        /// <summary>
        /// Creates an instance of a structure set business logic object of object.
        /// </summary>
        /// <returns>an instance of a structure set business logic object.</returns>
        public IStructuresetDBL CreateStructureSetDBL(IRoiCalculationManager _calculation_manager)
        {
            // Structure set logic uses the calculation manager passed in, not one made here.
            return new StructureSetDBL(_calculation_manager);
        }


        /// <summary>
        /// Creates an instance of database business logic object of cached type.
        /// </summary>
        /// <param name="_data_framework">data framework object required for instantiation.</param>
        /// <param name="_max_cache_size">number of objects in the cache.</param>
        /// <returns>an instance of database business logic object of cached type.</returns>
        public IDatabaseBL CreateDbBLCached(IDataFramework _data_framework, int _max_cache_size)
        {
            // _max_cache_size is passed through unchanged as the cache's object limit.
            return new DatabaseBLCached(_data_framework, _max_cache_size);
        }


        public IRecordCache CreateRecordCache(int _max_cache_size)
        {
            return new RecordCache(_max_cache_size);
        }

        /// <summary>
        /// The processor works on the cache instance it is given, so callers that pass one cache
        /// share it.
        /// </summary>
        public IRecordProcessor CreateRecordProcessor(IRecordCache _record_cache, IDBContextProvider _context_provider)
        {
            return new RecordProcessor(_record_cache, _context_provider);
        }


        /// <summary>
        /// Creates an instance of license business logic object.
        /// </summary>
        /// <param name="_setup">setup object required for instantiation.</param>
        /// <returns>an instance of license business logic object.</returns>
        public ILicenseBL CreateLicenseBL(ISetup _setup)
        {
            // Each call wraps a new QuickLicenseManager.
            return new LicenseBL(new QuickLicenseManager());
        }

        /// <summary>
        /// Creates an instance of dated business logic object.
        /// </summary>
        /// <returns>an instance of dated business logic object.</returns>
        public IDatedBL CreateDatedBL()
        {
            return new DatedBL();
        }


        /// <summary>
        /// Creates an instance of folders business logic object.
        /// </summary>
        /// <param name="_setup_bl">setup business logic object required for instantiation.</param>
        /// <param name="_database_bl">database business logic object required for instantiation.</param>
        /// <returns>an instance of folders business logic object.</returns>
        public IFoldersBL CreateFoldersBL(ISetupBL _setup_bl, IDatabaseBL _database_bl)
        {
            return new FoldersBL(_setup_bl, _database_bl);
        }

        #endregion

        #region BLRoiClassFactory IBLRoiClassFactory implementations

        /// <summary>
        /// The manager receives the factory argument, which need not be this instance.
        /// </summary>
        public IRoiCalculationManager CreateRoiCalculationManager(IBLRoiClassFactory _bl_class_factory)
        {
            return new RoiCalculationManager(_bl_class_factory);
        }

        public IRoiCalculationServices CreateRoiCalculationServices(IROI _roi)
        {
            // Passes this instance as the ROI factory for the new services.
            return new RoiCalculationServices(_roi, this);
        }

        #endregion


        #region BLRoiClassFactory IReconstructionServiceFactory implementations

        public IReconstructionService CreateReconstructionService()
        {
            // Fully qualified because the namespace and the class share one name.
            return new ReconstructionService.ReconstructionService();
        }

        #endregion
        /// <summary>
        /// The updater is tied to the given ROI and its calculation services.
        /// </summary>
        public IRoiUpdater CreateRoiUpdater(IROI _roi, IRoiCalculationServices _roi_calculation_services)
        {
            return new RoiUpdater(_roi, _roi_calculation_services);
        }

        #region BLRoiClassFactory IDoseStatisticsClassFactory implementations

        /// <summary>
        /// Creates an instance of dose statistics business logic object.
        /// </summary>
        /// <param name="_structureset_bl">structure set business logic object required for instantiation.</param>
        /// <param name="_plan_bl">plan business logic object required for instantiation.</param>
        /// <param name="_histogram_algorithm"></param>
        /// <returns>an instance of dose statistics business logic object.</returns>
        public IDoseStatisticsBL CreateDoseStatisticsBL(IStructuresetDBL _structureset_bl, IPlanDBL _plan_bl, IHistogram _histogram_algorithm)
        {
            // The histogram algorithm is chosen by the caller and passed through.
            return new DoseStatisticsBL(_structureset_bl, _plan_bl, _histogram_algorithm);
        }

        /// <summary>
        /// Arguments are forwarded in the same order to the DVHUpdater constructor.
        /// </summary>
        public IDVHUpdater CreateDVHUpdater(IROI _roi, IPlan _plan, IDataModel _data_model, IDataFactory _data_factory, IPlanDBL _plan_bl, IRoiCalculationServices _calculation_service, IDoseStatisticsBL _dose_statisctics_bl)
        {
            return new DVHUpdater(_roi, _plan, _data_model, _data_factory, _plan_bl, _calculation_service, _dose_statisctics_bl);
        }

        #endregion
    }
}
