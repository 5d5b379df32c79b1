/*
 * Checks that DatedBL reports the newest date of a series, a structure set and a list of data. The
 * files come from TestFiles in a fresh temp folder, two of them get later creation dates, and the
 * folder is loaded as the program loads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BLCommon;
using DM;
using Pop;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// Newest dates of series, structure sets and lists through DatedBL, on loaded files.
    /// </summary>
    public class DatedTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test writes into its own folder.
        /// </summary>
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "dated_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        /// <summary>
        /// Loads the folders (and their subfolders) into a new data model as the program does.
        /// </summary>
        internal static DataModelPopulator Load(params string[] _folders)
        {
            var populator = new DataModelPopulator(new DataModel(), new ObjectMap());
            populator.PopulateFromFolders(new Directories(_folders), new ActionInfo(), CancellationToken.None, null, new GeneratorID(), new FilePathCollector(), new LoadingInformations(), 1, 1);
            return populator;
        }

        /// <summary>
        /// Sets the instance creation date of a file that TestFiles wrote (the first "20240101" in it).
        /// </summary>
        internal static void SetCreationDate(string _path, string _date)
        {
            byte[] bytes = File.ReadAllBytes(_path);
            // ASCII gives one character per byte, so the text index is also the byte offset; _date
            // must be eight characters to overwrite in place, and a file without "20240101" makes
            // IndexOf return -1 and CopyTo throw.
            string text = Encoding.ASCII.GetString(bytes);
            Encoding.ASCII.GetBytes(_date).CopyTo(bytes, text.IndexOf("20240101", StringComparison.Ordinal));
            File.WriteAllBytes(_path, bytes);
        }

        [Fact]
        public void GetNewestDateTime_SeriesStructureSetAndList()
        {
            TestFiles.Patient written = TestFiles.WritePatient(mFolder);
            // One CT image moves to March and the structure set to February; every other file
            // keeps 2024-01-01.
            SetCreationDate(written.CtPaths[1], "20240301");
            SetCreationDate(written.StructureSetPath, "20240201");
            IDataModel model = Load(mFolder).DataModel;
            ISeries ct = model.GetSeries().Single(series => series.UID == written.SeriesUid);
            IStructureSet structure_set = model.GetStructureSets().Single();
            IPlan plan = model.GetPlans().Single();
            IDatedBL dated = new DatedBL();

            var newest_image = new DateTime(2024, 3, 1, 9, 30, 0);
            Assert.Equal(newest_image, dated.GetNewestDateTime(ct));
            // Expected to be the March image date, not the structure set's own February date.
            Assert.Equal(newest_image, dated.GetNewestDateTime(structure_set));
            // The null entry is skipped and the plan keeps its unchanged January date.
            Assert.Equal(new DateTime(2024, 1, 1, 9, 30, 0), dated.GetNewestDateTime(new IDataCommon[] { null, plan }));
            Assert.Equal(newest_image, dated.GetNewestDateTime(new IDataCommon[] { plan, ct }));
            // An empty list has no newest date.
            Assert.Null(dated.GetNewestDateTime(new IDataCommon[0]));
        }
    }
}
