/*
 * Writes small CT series into a temporary folder, loads them, and checks how ISeriesDBL maps frame
 * indices to positions, slice locations and planes, and that it raises ImageLoaded for the images.
 * Each test writes the files first, finds the series by its UID, and then queries a SeriesDBL
 * built on a settings file inside the same folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DM;
using MathNet.Spatial.Euclidean;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Series navigation through SeriesDBL and ImageDBL, on a CT series the test writes.
    /// </summary>
    public class SeriesTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own folder, and
        /// Dispose removes it together with the written files.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "series_" + Guid.NewGuid().ToString("N"));

        public SeriesTests()
        {
            Directory.CreateDirectory(mFolder);
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        [Fact]
        public void FrameIndices_Positions_AndSliceLocations_MatchTheImagesWritten()
        {
            // 4 rows 2 mm apart, 6 columns 3 mm apart, first pixel centred at (-7, -5, z), z = 0, 3, 6.
            string series_uid = TestFiles.NewUid();
            TestFiles.WriteCtSeries(mFolder, TestFiles.NewStudy(), series_uid, 4, 6, new[] { 2.0, 3.0 }, new[] { 0.0, 3.0, 6.0 }, 3, (s, r, c) => s, 1, 0, -7, -5);
            ISeries series = DoseTests.Load(mFolder).GetSeries().Single(s => s.UID == series_uid);
            ISeriesDBL series_dbl = new DataFramework(Path.Combine(mFolder, "settings.xml")).SeriesDBL;
            // This reaches zero only after three ImageLoaded events for this series that carry a
            // non-null image; the final wait fails the test if that takes more than 30 s.
            var loaded = new CountdownEvent(3);
            series_dbl.ImageLoaded += (s, e) => { if (e.Series == series && e.Image != null) loaded.Signal(); };

            Assert.Equal(CanOpenSeriesState_BL.SERIES_TO_OPEN, series_dbl.EvaluateCanOpenSeriesState(series));
            Assert.Equal((0, 2), (series_dbl.GetMinIndex(series), series_dbl.GetMaxIndex(series)));
            // Frames run from the highest slice down; each frame spans the image from the corner of its first pixel.
            for (int frame = 0; frame < 3; frame++)
            {
                CoordinateSystem position = series_dbl.GetFramePosition(series, frame);
                // The corner sits half a pixel before the first centre: x = -7 - 3/2 = -8.5 and y
                // = -5 - 2/2 = -6. The axes span 6 columns × 3 mm = 18 and 4 rows × 2 mm = 8.
                Assert.Equal(new Point3D(-8.5, -6, 6 - 3 * frame), position.Origin);
                Assert.Equal((18.0, 8.0), (position.XAxis.X, position.YAxis.Y));
                Assert.Equal(6 - 3 * frame, series_dbl.GetSliceLocation(series, frame));
                Assert.Equal(frame, series_dbl.GetFrameIndex(series, position));
            }
            Assert.Equal(new[] { 0.0, 3.0, 6.0 }, series_dbl.GetImagePlanes(series).Select(plane => -plane.D).OrderBy(z => z));
            Assert.Equal(3, series_dbl.GetInitialPosition(series).Origin.Z);
            // A plane at z = 5 lies between the slices at 3 and 6, and it is expected to give the
            // frame at z = 6, the closer one.
            Assert.Equal(6, series_dbl.GetCoordinateSystemFromPlane(series, new Plane(new Point3D(0, 0, 5), UnitVector3D.ZAxis)).Origin.Z);
            Assert.True(loaded.Wait(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void ClearCache_WhileLoading_ThenShownAgain_LoadsEveryImage()
        {
            string series_uid = TestFiles.NewUid();
            double[] z = Enumerable.Range(0, 24).Select(i => 3.0 * i).ToArray();
            TestFiles.WriteCtSeries(mFolder, TestFiles.NewStudy(), series_uid, 256, 256, new[] { 1.0, 1.0 }, z, 3, (s, r, c) => r + c);
            ISeries series = DoseTests.Load(mFolder).GetSeries().Single(s => s.UID == series_uid);
            ISeriesDBL series_dbl = new DataFramework(Path.Combine(mFolder, "settings.xml")).SeriesDBL;
            // Keyed by image, so repeated events for the same image count once, and the test
            // passes only when all 24 distinct images have loaded within 20 s.
            var loaded = new System.Collections.Concurrent.ConcurrentDictionary<IImage, bool>();

            // This call runs before ClearCache, so the cache is cleared after the series has been
            // touched. The handler is attached only afterwards, so only loads reported after the
            // clear are counted.
            series_dbl.GetMaxIndex(series);
            series_dbl.ClearCache(series);
            series_dbl.ImageLoaded += (s, e) => { if (e.Series == series && e.Image != null) loaded[e.Image] = true; };
            Assert.Equal(z.Length - 1, series_dbl.GetMaxIndex(series));
            Assert.True(SpinWait.SpinUntil(() => loaded.Count == z.Length, TimeSpan.FromSeconds(20)));
        }
    }
}
