using System;
using System.IO;
using System.Linq;
using System.Threading;
using DM;
using MathNet.Spatial.Euclidean;
using Pop;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Dose values through DoseDBL and its volume cube, on dose files the test writes.
    /// </summary>
    public class DoseTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "dose_" + Guid.NewGuid().ToString("N"));

        public DoseTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>Loads a folder with the program's loader.</summary>
        internal static IDataModel Load(string _folder)
        {
            var model = new DataModel();
            new Loader().LoadDICOMFromFolder(new ListedDirectory(_folder), model, null, new ObjectMap(), CancellationToken.None, null, new GeneratorID(), null, null, 1);
            return model;
        }

        /// <summary>A view on the transverse plane at z: 3D to view pixels, one pixel per mm from (x0, y0).</summary>
        internal static CoordinateSystem View(double _z, double _x0 = -10, double _y0 = -10)
        {
            // Invert turns the view-to-patient system into the mapping from 3D to view pixels.
            return new CoordinateSystem(new Point3D(_x0, _y0, _z), UnitVector3D.XAxis.ToVector3D(), UnitVector3D.YAxis.ToVector3D(), UnitVector3D.ZAxis.ToVector3D()).Invert();
        }

        [Fact]
        public void DoseValues_AtVoxelCentres_BetweenThem_AndOutside()
        {
            // 3 rows 2 mm apart, 4 columns 5 mm apart, frames at z = 10 and 14; first voxel centred at (1, 2, 10).
            var study = TestFiles.NewStudy();
            // The spacing is 2 mm between rows (y) and 5 mm between columns (x), with frames at
            // offsets 0 and 4. Stored values are 1000(f+1)+100r+10c, scaled by 0.001.
            TestFiles.WriteDose(mFolder, study, TestFiles.NewUid(), null, new[] { 1.0, 2.0, 10.0 }, 3, 4, new[] { 2.0, 5.0 }, new[] { 0.0, 4.0 }, 0.001,
                (f, r, c) => 1000 * (f + 1) + 100 * r + 10 * c);
            IDose dose = Load(mFolder).GetDoses().Single();
            var factory = new BLClassFactory();
            IDoseDBL dose_dbl = factory.CreateDoseDBL(factory);
            var loaded = new ManualResetEventSlim();
            // The event is filtered to this dose. It is subscribed before the first lookup, which
            // may start the load.
            dose_dbl.DoseLoaded += (s, e) => { if (e.Dose == dose) loaded.Set(); };

            for (int f = 0; f < 2; f++)
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 4; c++)
                        Assert.Equal((1000 * (f + 1) + 100 * r + 10 * c) * 0.001, dose_dbl.GetDoseValue(new Point3D(1 + 5 * c, 2 + 2 * r, 10 + 4 * f), dose).Value, 9);

            IVolumeCube cube = dose_dbl.GetVolumeCube(dose);
            // (3.5, 3, 12) lies halfway between columns 0 and 1, rows 0 and 1 and both frames, so
            // the value is 1.5 + 0.05 + 0.005.
            Assert.Equal(1.5 + 0.05 + 0.005, cube.GetValue3Linear(new Point3D(1 + 2.5, 2 + 1, 12)).Value, 9);
            // x = 30 lies past the last column centre at 16, and z = 20 past the last frame at 14.
            Assert.Null(cube.GetValue(new Point3D(30, 2, 10)));
            Assert.Null(cube.GetValue3Linear(new Point3D(1, 2, 20)));
            Assert.True(cube.IsInVolume(new Point3D(5, 5, 12)));
            Assert.False(cube.IsInVolume(new Point3D(5, 5, 20)));
            Assert.Equal(new[] { 10.0, 14.0 }, cube.OriginalPositions().Select(cs => cs.Origin.Z).OrderBy(z => z));
            // The nearest frame to z = 13 is at 14, 1 mm away.
            Assert.Equal(1.0, cube.GetDistanceToClosestFrame(View(13)).Value, 9);
            Assert.True(cube.GetRawDataPositionAndSize(View(13), out int width, out int height, out CoordinateSystem frame));
            Assert.Equal((4, 3, 14.0), (width, height, frame.Origin.Z));
            // Index 1 * width + 3 is row 1, column 3 of the frame at 14: 2130 * 0.001.
            Assert.Equal(2.0 + 0.1 + 0.03, cube.GetData(View(13), width, height)[1 * width + 3], 9);
            Assert.True(cube.UpdateMinMaxRange());
            // The smallest stored value is 1000, at frame 0, row 0, column 0.
            Assert.Equal(1.0, cube.MinValue.Value, 9);

            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(dose_dbl.IsDoseInitialized(dose));
        }

        [Fact]
        public void VolumeCube_WithoutFrames_FindsNothing_AndFindsAFrameAddedAfterALookup()
        {
            TestFiles.WriteDose(mFolder, TestFiles.NewStudy(), TestFiles.NewUid(), null, new[] { 1.0, 2.0, 10.0 }, 3, 4, new[] { 2.0, 5.0 }, new[] { 0.0 }, 0.001, (f, r, c) => 7);
            IDose dose = Load(mFolder).GetDoses().Single();
            var factory = new BLClassFactory();
            IVolumeCube cube = factory.CreateDoseDBL(factory).GetVolumeCube(dose);
            // A cube made straight from the data provider has no frames until AddFrame.
            IVolumeCube empty = factory.CreateVolumeCube(dose.DataProvider);
            Assert.Null(empty.GetValue(new Point3D(1, 2, 10)));
            Assert.Null(empty.GetData(View(10), 4, 3));
            Assert.False(empty.IsInVolume(new Point3D(1, 2, 10)));

            Assert.Equal(0.007, cube.GetValue(new Point3D(1, 2, 10)).Value, 9);
            CoordinateSystem frame = cube.OriginalPositions().Single();
            // The added frame sits 4 mm above the only one and reuses its data. A lookup made
            // earlier must not keep it from being found.
            cube.AddFrame(new CoordinateSystem(frame.Origin + new Vector3D(0, 0, 4), frame.XAxis, frame.YAxis, frame.ZAxis), dose.DataProvider.Frames().Single());
            Assert.Equal(0.007, cube.GetValue(new Point3D(1, 2, 14)).Value, 9);
        }

        [Fact]
        public void EqualGeometry_FalseForAShiftedGrid()
        {
            var study = TestFiles.NewStudy();
            string plan_uid = TestFiles.NewUid();
            Func<double, string> write = x => TestFiles.WriteDose(mFolder, study, plan_uid, null, new[] { x, 0.0, 0.0 }, 2, 2, new[] { 3.0, 3.0 }, new[] { 0.0 }, 0.01, (f, r, c) => 1).Uid;
            // Two grids are identical and one is shifted 1.5 mm in x, half a column step.
            string[] uids = { write(0), write(0), write(1.5) };
            // The doses are put back in written order, since the load order is not relied on.
            var doses = Load(mFolder).GetDoses().OrderBy(dose => Array.IndexOf(uids, dose.UID)).ToArray();
            var factory = new BLClassFactory();
            IDoseDBL dose_dbl = factory.CreateDoseDBL(factory);

            Assert.True(dose_dbl.EqualGeometry(doses[0], doses[1]));
            Assert.False(dose_dbl.EqualGeometry(doses[0], doses[2]));
        }
    }
}
