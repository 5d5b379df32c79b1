using System;
using System.IO;
using System.Linq;
using System.Threading;
using BLCommon;
using DM;
using MathNet.Spatial.Euclidean;
using Pop;
using ReconstructionService;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Structure sets and ROI volumes on files the test writes, loaded by DataModelPopulator and Pop.Loader.
    /// </summary>
    public class RoiTests : IDisposable
    {
        /// <summary>The CT slices: five, 3 mm apart.</summary>
        internal static readonly double[] Z = { 0, 3, 6, 9, 12 };

        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "roi_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void Volume_OfBoxRoi_InCm3_AfterContoursLoadAsAdditionalData()
        {
            var study = TestFiles.NewStudy();
            WriteCtAndStructureSet(mFolder, study, TestFiles.BoxRoi(1, "Box", "ORGAN", Z, -20, -20, 20, 20),
                TestFiles.BoxRoi(2, "Flat", "ORGAN", new[] { 6.0 }, -20, -20, 20, 20));
            DataModelPopulator populator = Load(mFolder);
            IStructureSet structure_set = Assert.Single(populator.DataModel.GetStructureSets());
            var factory = new RoiClassFactory();
            IStructuresetDBL structure_set_bl = new StructureSetDBL(factory.CreateRoiCalculationManager(factory));
            foreach (IROI roi in structure_set.ROIs)
            {
                factory.CreateRoiUpdater(roi, structure_set_bl.RoiCalculationManager.GetRoiCalculationServices(roi));
            }

            populator.StartPopulateAdditionalData(structure_set, new ActionInfo());

            IROI box = structure_set.ROIs.First(), flat = structure_set.ROIs.Last();
            Assert.Equal(24.0, WaitForVolume(structure_set_bl, box) ?? 0, 6);
            Assert.True(structure_set_bl.IsVolumeValid(box));
            WaitForVolume(structure_set_bl, flat);
            Assert.True(structure_set_bl.IsVolumeCalculated(flat));
            Assert.False(structure_set_bl.IsVolumeValid(flat));
        }

        [Fact]
        public void ContoursOnViewedSlice_AndRoiTypes()
        {
            var study = TestFiles.NewStudy();
            WriteCtAndStructureSet(mFolder, study, TestFiles.BoxRoi(1, "Cord", "ORGAN", Z, -5, -5, 5, 5),
                TestFiles.BoxRoi(2, "PTV", "PTV", Z, -10, -10, 10, 10), TestFiles.BoxRoi(3, "Body", "EXTERNAL", Z, -30, -30, 30, 30));
            DataModelPopulator populator = Load(mFolder);
            IStructureSet structure_set = Assert.Single(populator.DataModel.GetStructureSets());
            var factory = new RoiClassFactory();
            IStructuresetDBL structure_set_bl = new StructureSetDBL(factory.CreateRoiCalculationManager(factory));
            var contours_set = new CountdownEvent(3);
            foreach (IROI roi in structure_set.ROIs)
            {
                roi.PropertyChanged += (s, e) => contours_set.Signal();
            }
            populator.StartPopulateAdditionalData(structure_set, new ActionInfo());
            Assert.True(contours_set.Wait(TimeSpan.FromSeconds(30)));

            IROI[] rois = structure_set.ROIs.ToArray();
            var px_to_3D = new CoordinateSystem(new Point3D(-32, -32, 6), new Vector3D(2, 0, 0), new Vector3D(0, 2, 0), new Vector3D(0, 0, 1));
            IContour contour = Assert.Single(structure_set_bl.GetContours(rois[1], px_to_3D.Invert()));
            Assert.All(contour.Points, point => Assert.Equal(6, point.Z));
            Assert.Equal(new[] { RT_ROIInterpretedType.ORGAN, RT_ROIInterpretedType.PTV, RT_ROIInterpretedType.EXTERNAL },
                rois.Select(roi => structure_set_bl.GetROIInterpretedType(roi.ROIObservationsList.Single().RTROIInterpretedType)));
            Assert.Equal(new[] { ROITypeGroup.OTHER, ROITypeGroup.TARGET, ROITypeGroup.EXTERNAL }, rois.Select(structure_set_bl.GetROIType));
        }

        /// <summary>Writes a CT series on Z and a structure set with the ROIs; returns the series and structure set UIDs.</summary>
        internal static (string SeriesUid, string StructureSetUid) WriteCtAndStructureSet(string _folder, TestFiles.Study _study, params TestFiles.Roi[] _rois)
        {
            Directory.CreateDirectory(_folder);
            string series_uid = TestFiles.NewUid();
            var ct = TestFiles.WriteCtSeries(_folder, _study, series_uid, 8, 8, new[] { 10.0, 10.0 }, Z, 3, (s, r, c) => 0, 1, -1024, -35, -35);
            return (series_uid, TestFiles.WriteStructureSet(_folder, _study, series_uid, ct.Uids, Z, _rois).Uid);
        }

        /// <summary>Loads the folder as the program does; the ROIs' contours are left for StartPopulateAdditionalData.</summary>
        internal static DataModelPopulator Load(string _folder)
        {
            var populator = new DataModelPopulator(new DataModel(), new ObjectMap());
            populator.PopulateFromFolders(new Directories(new[] { _folder }), new ActionInfo(), CancellationToken.None, null, new GeneratorID(),
                new FilePathCollector(), new LoadingInformations(), 1, 1);
            return populator;
        }

        /// <summary>The ROI's volume in cm³ once it is calculated (at most 20 s).</summary>
        internal static double? WaitForVolume(IStructuresetDBL _structure_set_bl, IROI _roi)
        {
            SpinWait.SpinUntil(() => _structure_set_bl.IsVolumeCalculated(_roi), TimeSpan.FromSeconds(20));
            return _structure_set_bl.GetVolume(_roi);
        }

        /// <summary>Creates the ROI objects as BLClassFactory does (BLClassFactory is not in the build yet).</summary>
        internal class RoiClassFactory : IBLRoiClassFactory, IReconstructionServiceFactory
        {
            public IRoiCalculationManager CreateRoiCalculationManager(IBLRoiClassFactory _bl_class_factory)
            {
                return new RoiCalculationManager(_bl_class_factory);
            }

            public IRoiCalculationServices CreateRoiCalculationServices(IROI _roi)
            {
                return new RoiCalculationServices(_roi, this);
            }

            public IRoiUpdater CreateRoiUpdater(IROI _roi, IRoiCalculationServices _roi_calculation_services)
            {
                return new RoiUpdater(_roi, _roi_calculation_services);
            }

            public IReconstructionService CreateReconstructionService()
            {
                return new ReconstructionService.ReconstructionService();
            }
        }
    }
}
