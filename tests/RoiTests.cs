using System;
using System.Collections.Generic;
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

        /// <summary>
        /// A GUID keeps each test's files apart.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "roi_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void Volume_OfBoxRoi_InCm3_AfterContoursLoadAsAdditionalData()
        {
            var study = TestFiles.NewStudy();
            // Box is 40×40 mm on all five slices, and Flat is the same square on the single slice
            // z = 6.
            WriteCtAndStructureSet(mFolder, study, TestFiles.BoxRoi(1, "Box", "ORGAN", Z, -20, -20, 20, 20),
                TestFiles.BoxRoi(2, "Flat", "ORGAN", new[] { 6.0 }, -20, -20, 20, 20));
            DataModelPopulator populator = Load(mFolder);
            IStructureSet structure_set = Assert.Single(populator.DataModel.GetStructureSets());
            var factory = new BLClassFactory();
            IStructuresetDBL structure_set_bl = new StructureSetDBL(factory.CreateRoiCalculationManager(factory));
            foreach (IROI roi in structure_set.ROIs)
            {
                // The updaters are attached before the contours load, so the contours that
                // StartPopulateAdditionalData sets reach the calculation services.
                factory.CreateRoiUpdater(roi, structure_set_bl.RoiCalculationManager.GetRoiCalculationServices(roi));
            }

            populator.StartPopulateAdditionalData(structure_set, new ActionInfo());

            IROI box = structure_set.ROIs.First(), flat = structure_set.ROIs.Last();
            // 40×40 mm is 16 cm², and five slices 3 mm thick give 1.5 cm, so 16 × 1.5 = 24 cm³.
            // The ?? 0 turns a missing volume into a failed comparison.
            Assert.Equal(24.0, WaitForVolume(structure_set_bl, box) ?? 0, 6);
            Assert.True(structure_set_bl.IsVolumeValid(box));
            WaitForVolume(structure_set_bl, flat);
            Assert.True(structure_set_bl.IsVolumeCalculated(flat));
            // A contour on one slice is calculated but gives no valid volume.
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
            var factory = new BLClassFactory();
            IStructuresetDBL structure_set_bl = new StructureSetDBL(factory.CreateRoiCalculationManager(factory));
            // Each ROI is expected to raise PropertyChanged once when its contours are set, so
            // three signals mean all three ROIs have contours.
            var contours_set = new CountdownEvent(3);
            foreach (IROI roi in structure_set.ROIs)
            {
                roi.PropertyChanged += (s, e) => contours_set.Signal();
            }
            populator.StartPopulateAdditionalData(structure_set, new ActionInfo());
            Assert.True(contours_set.Wait(TimeSpan.FromSeconds(30)));

            IROI[] rois = structure_set.ROIs.ToArray();
            // With 2 mm pixels and its origin at z = 6, this view lies on the slice at 6 mm. The
            // PTV has exactly one contour there, and all its points must lie on that plane.
            var px_to_3D = new CoordinateSystem(new Point3D(-32, -32, 6), new Vector3D(2, 0, 0), new Vector3D(0, 2, 0), new Vector3D(0, 0, 1));
            IContour contour = Assert.Single(structure_set_bl.GetContours(rois[1], px_to_3D.Invert()));
            Assert.All(contour.Points, point => Assert.Equal(6, point.Z));
            // A view of 0.5859375 mm pixels at z = 9, whose inverse carries a rounding error of about 2e-15 mm.
            var fine_px_to_3D = new CoordinateSystem(new Point3D(-150, -150, 9), new Vector3D(0.5859375, 0, 0), new Vector3D(0, 0.5859375, 0), new Vector3D(0, 0, 0.5859375));
            // The view's inverse carries a small rounding error, and the slice at z = 9 must still
            // be matched.
            Assert.All(Assert.Single(structure_set_bl.GetContours(rois[1], fine_px_to_3D.Invert())).Points, point => Assert.Equal(9, point.Z));
            Assert.Equal(new[] { RT_ROIInterpretedType.ORGAN, RT_ROIInterpretedType.PTV, RT_ROIInterpretedType.EXTERNAL },
                rois.Select(roi => structure_set_bl.GetROIInterpretedType(roi.ROIObservationsList.Single().RTROIInterpretedType)));
            // ORGAN maps to OTHER, PTV to TARGET and EXTERNAL to EXTERNAL.
            Assert.Equal(new[] { ROITypeGroup.OTHER, ROITypeGroup.TARGET, ROITypeGroup.EXTERNAL }, rois.Select(structure_set_bl.GetROIType));
        }

        /// <summary>
        /// Contours change while a rebuild runs, then while another runs and the services are disposed: the older
        /// rebuild's grid is disposed and not used, and so is a grid finished after Dispose.
        /// </summary>
        [Fact]
        public void OverlappingRebuilds_KeepTheNewestGrid_AndDisposeTheOthers()
        {
            Directory.CreateDirectory(mFolder);
            var gated = new GatedReconstruction();
            var roi = new ROI(null, 1, "Box", new IROIObservation[0]);
            var services = new RoiCalculationServices(roi, gated);

            // The first change starts rebuild 1, which is odd-numbered and blocks in Initialize on
            // the gate.
            roi.ContoursList = new IContour[0];
            Assert.True(SpinWait.SpinUntil(() => gated.Made.Count == 1, TimeSpan.FromSeconds(5)));
            // The second change starts rebuild 2, which has no gate, finishes and becomes the
            // available grid.
            roi.ContoursList = new IContour[0];
            Assert.True(SpinWait.SpinUntil(() => services.ReconstructionAvailable, TimeSpan.FromSeconds(5)));
            // Releasing the gate lets rebuild 1 finish late. Its grid must be disposed, and the
            // volume stays 2, the number of rebuild 2.
            gated.Gate.Release();
            Assert.True(SpinWait.SpinUntil(() => gated.Made[0].Disposed, TimeSpan.FromSeconds(5)));
            Assert.Equal(2, services.CalculateVolume());

            // The third change starts rebuild 3, which is gated. The services are disposed while
            // it waits, and its grid, finished after Dispose, must be disposed too; after Dispose
            // no reconstruction is available.
            roi.ContoursList = new IContour[0];
            Assert.True(SpinWait.SpinUntil(() => gated.Made.Count == 3, TimeSpan.FromSeconds(5)));
            services.Dispose();
            gated.Gate.Release();
            Assert.True(SpinWait.SpinUntil(() => gated.Made.All(made => made.Disposed), TimeSpan.FromSeconds(5)));
            Assert.False(services.ReconstructionAvailable);
        }

        /// <summary>Reconstructions whose volume is their number; the odd-numbered ones wait in Initialize for the gate.</summary>
        private class GatedReconstruction : IReconstructionServiceFactory, IReconstructionService
        {
            public SemaphoreSlim Gate = new SemaphoreSlim(0);
            public readonly List<GatedReconstruction> Made = new List<GatedReconstruction>();
            public int Number;
            public bool Disposed;

            /// <summary>
            /// Every gated reconstruction shares the factory's semaphore, so each Release lets one
            /// waiting Initialize through.
            /// </summary>
            public IReconstructionService CreateReconstructionService()
            {
                // The one made here is returned, not Made.Last(): a newer rebuild may add its own in between.
                var made = new GatedReconstruction { Number = Made.Count + 1, Gate = Made.Count % 2 == 0 ? Gate : null };
                Made.Add(made);
                return made;
            }

            /// <summary>
            /// Reconstructions without a gate return at once.
            /// </summary>
            public void Initialize(IEnumerable<IEnumerable<Point3D>> _polylines, double _slice_thickness) => Gate?.Wait();
            public double CalculateVolume() => Number;
            public bool GetRandomROIPoints(uint _count, out IList<Point3D> _points) { _points = null; return false; }
            public bool GetCorners(out IList<Point3D> _corners) { _corners = null; return false; }
            public void Dispose() => Disposed = true;
        }

        /// <summary>Writes a CT series on Z and a structure set with the ROIs; returns the series and structure set UIDs.</summary>
        internal static (string SeriesUid, string StructureSetUid) WriteCtAndStructureSet(string _folder, TestFiles.Study _study, params TestFiles.Roi[] _rois)
        {
            Directory.CreateDirectory(_folder);
            string series_uid = TestFiles.NewUid();
            var ct = TestFiles.WriteCtSeries(_folder, _study, series_uid, 8, 8, new[] { 10.0, 10.0 }, Z, 3, (s, r, c) => 0, 1, -1024, -35, -35);
            // The structure set references the series and its images, and its contours use the
            // same Z as the CT slices.
            return (series_uid, TestFiles.WriteStructureSet(_folder, _study, series_uid, ct.Uids, Z, _rois).Uid);
        }

        /// <summary>Loads the folder as the program does; the ROIs' contours are left for StartPopulateAdditionalData.</summary>
        internal static DataModelPopulator Load(string _folder)
        {
            var populator = new DataModelPopulator(new DataModel(), new ObjectMap());
            // Only the one folder is loaded; per the summary, ROI contours are left for a later
            // StartPopulateAdditionalData call.
            populator.PopulateFromFolders(new Directories(new[] { _folder }), new ActionInfo(), CancellationToken.None, null, new GeneratorID(),
                new FilePathCollector(), new LoadingInformations(), 1, 1);
            return populator;
        }

        /// <summary>The ROI's volume in cm³ once it is calculated (at most 20 s).</summary>
        internal static double? WaitForVolume(IStructuresetDBL _structure_set_bl, IROI _roi)
        {
            // The result of SpinUntil is ignored: on timeout the volume is still read and may be
            // null.
            SpinWait.SpinUntil(() => _structure_set_bl.IsVolumeCalculated(_roi), TimeSpan.FromSeconds(20));
            return _structure_set_bl.GetVolume(_roi);
        }
    }
}
