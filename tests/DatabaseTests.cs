/*
 * Tests the database layer with no SQL server. StoredRecords, a DispatchProxy over IDatabaseBL,
 * answers the few calls the loaders make. It keeps the records that a folder load adds, and then
 * serves DbObjects built from those records to the database loader. Describe turns each model into
 * text, so the model loaded from files can be compared with the one rebuilt from the records.
 * Other tests check that connecting without a server leaves no connection, and that RecordCache
 * hands records out in order and holds a producer back when full.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BLCommon;
using DM;
using Pop;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// The database part without a server: the records the loader gives and DataBaseLoader building them back, the record cache.
    /// </summary>
    public class DatabaseTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "database_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(mFolder))
            {
                Directory.Delete(mFolder, true);
            }
        }

        /// <summary>
        /// A connected database as the loaders see it: AddRecord keeps the records; the object reads answer with Objects.
        /// </summary>
        public class StoredRecords : DispatchProxy
        {
            /// <summary>
            /// AddRecord locks this list, so calls arriving from more than one thread do not
            /// corrupt it.
            /// </summary>
            public List<(IDataCommon Object, FileProperties File, DCMInfo Info)> Records { get; } = new List<(IDataCommon, FileProperties, DCMInfo)>();

            public List<DbObject> Objects { get; } = new List<DbObject>();

            /// <summary>
            /// Every interface call arrives here and is dispatched by name, with property getters
            /// named get_X; any other member throws NotSupportedException naming it, so a loader
            /// that starts using a new call fails visibly.
            /// </summary>
            protected override object Invoke(MethodInfo _method, object[] _args)
            {
                switch (_method.Name)
                {
                    case "get_DbConnectionInitialized":
                        return true;
                    case "AddRecord":
                        lock (Records)
                        {
                            // The third argument is a nullable DCMInfo; .Value throws
                            // InvalidOperationException if a record arrives without one.
                            Records.Add(((IDataCommon)_args[0], (FileProperties)_args[1], ((DCMInfo?)_args[2]).Value));
                        }
                        return true;
                    case "GetNewReaderDataContext":
                        return new rtmedes_dbEntities("metadata=res://*/EntityDataModel.csdl|res://*/EntityDataModel.ssdl|res://*/EntityDataModel.msl;"
                            + "provider=System.Data.SqlClient;provider connection string=\"Data Source=(localdb)\\none;Initial Catalog=x\"");
                    case "GetObjectsForOtherModalities":
                        // The argument is the set of modalities to leave out; objects of every
                        // other modality are returned.
                        return Objects.Where(o => !((ICollection<string>)_args[0]).Contains(o.Modality)).ToList();
                    case "GetObjectsByModality":
                        return Objects.Where(o => o.Modality == (string)_args[0]).ToList();
                    default:
                        throw new NotSupportedException(_method.Name);
                }
            }
        }

        /// <summary>
        /// The patient, series, images, structure set, plan with beams and doses of a model, as text.
        /// </summary>
        private static string Describe(IDataModel _model)
        {
            // Gives one line per patient, series, structure set, plan and dose. Series, structure
            // sets, plans and doses are ordered by UID, objects by UID, beams by number and dose
            // lists by UID. This way two models filled in a different order give the same text;
            // patients are listed in model order.
            return string.Join("\n", _model.GetPatients().Select(p => $"{p.ID} {p.Name} {p.BirthDateTime}")
                .Concat(_model.GetSeries().OrderBy(s => s.UID).Select(s => $"{s.UID} {s.Modality} {s.SeriesNumber} {s.Description} {s.SeriesDateTime} {s.FOR?.FrameOfReferenceUID} {s.Patient?.ID}: "
                    + string.Join(";", s.Objects.OrderBy(o => o.UID).Select(o => $"{o.UID} {o.CreationDateTime}" + (o is IImage i ? $" {i.Position} {i.OrientationRow} {i.OrientationColumn} {i.Rows} {i.PixelSpacingRow} {i.SliceLocation} {i.SliceThickness}" : "")))))
                .Concat(_model.GetStructureSets().OrderBy(s => s.UID).Select(s => $"{s.UID} {s.Name} {s.StructureSetDateTime} {string.Join(",", s.ROIs.Select(r => r.ROINumber + r.ROIName + r.ROIObservationsList.Count))} "
                    + $"{string.Join(",", s.ReferencedContourImages.Select(r => r.Item2?.UID))} {string.Join(",", s.ReferencedSeries.Select(r => r.UID))}"))
                .Concat(_model.GetPlans().OrderBy(p => p.UID).Select(p => $"{p.UID} {p.Label} {p.PlanType} {p.ExternalSubtype} {p.StructureSet?.UID} {string.Join(",", p.Doses.Select(d => d.UID).OrderBy(u => u))}: "
                    + string.Join(";", p.Beams.Values.OrderBy(b => b.BeamNumber).Select(b => $"{b.BeamNumber} {b.BeamName} {b.BeamType} {b.BeamTechnique} {string.Join(",", b.Doses.Select(d => d.UID).OrderBy(u => u))}"))))
                .Concat(_model.GetDoses().OrderBy(d => d.UID).Select(d => $"{d.UID} {d.GetPlan()?.UID} {d.DoseSummationType} {d.DoseGridScaling} {d.Position} {d.NumberOfFrames} {string.Join(",", d.GridFrameOffsetVector)}")));
        }

        [Fact]
        public void LoadedFilesRecords_BuiltBackByDataBaseLoader_GiveTheSameModel()
        {
            TestFiles.Patient written = TestFiles.WritePatient(mFolder);
            // Create returns an IDatabaseBL backed by a StoredRecords, and the cast reaches its
            // Records and Objects lists.
            StoredRecords database = DispatchProxy.Create<IDatabaseBL, StoredRecords>() as StoredRecords;
            var from_files = new DataModelPopulator(new DataModel(), new ObjectMap());
            from_files.PopulateFromFolders(new Directories(new[] { mFolder }), new ActionInfo(), CancellationToken.None, (IDatabaseBL)database, new GeneratorID(), new FilePathCollector(), new LoadingInformations(), 1, 1);

            // Each object loaded from the folder gives one AddRecord call, so eight records are
            // expected.
            Assert.Equal(8, database.Records.Count);
            var plan_record = database.Records.Single(r => r.Info.modality == "RTPLAN");
            Assert.Equal(written.PlanUid, plan_record.Object.UID);
            // The file record must hold the folder as root, the bare file name as relative path,
            // the real file size and a checksum of 32 characters.
            Assert.Equal((mFolder, Path.GetFileName(written.PlanPath), new FileInfo(written.PlanPath).Length, 32),
                (plan_record.File.Path.Root, plan_record.File.Path.Relative, plan_record.File.Size, plan_record.File.CheckSum.Length));
            Assert.Equal((TestFiles.PlanClass, written.PlanUid), (plan_record.Info.sop_class_uid, plan_record.Info.sop_instance_uid));
            // The form DatabaseBLCommon.GetXMLDicomValue reads: E elements with the tag (decimal group,element), index and value.
            Assert.Equal("PAT1", XElement.Parse(plan_record.Info.xml_data).Descendants("E")
                .Single(e => (string)e.Attribute("t") == Tags.PatientID && (string)e.Attribute("i") == "0").Attribute("v").Value);

            // IDs start at 100 and rise by one per record, so the plan's ObjectID can be traced
            // back to the DbObject it came from.
            long id = 100;
            // Each record becomes a DbObject whose Data is the record's XML and whose single file
            // joins the relative path to a folder holding the root.
            database.Objects.AddRange(database.Records.Select(r => new DbObject
            {
                ID = id++,
                SOPClassUID = r.Info.sop_class_uid,
                SOPInstanceUID = r.Info.sop_instance_uid,
                Modality = r.Info.modality,
                Data = r.Info.xml_data,
                Files = new List<DbFile> { new DbFile { Path = r.File.Path.Relative, Folder = new DbFolder { Path = r.File.Path.Root } } },
            }));
            var from_database = new DataModelPopulator(new DataModel(), new ObjectMap());
            bool finished = false;
            // The handler is attached before the load, so the flag shows the database load ran to
            // its end.
            from_database.InitializationFinished += (s, e) => finished = true;
            from_database.PopulateFromDataBase(new ActionInfo(), CancellationToken.None, (IDatabaseBL)database, new LoadingInformations());

            Assert.True(finished);
            // Equal Describe text means the rebuilt model matches the one read from files in every
            // field listed there.
            Assert.Equal(Describe(from_files.DataModel), Describe(from_database.DataModel));
            IPlan plan = Assert.Single(from_database.DataModel.GetPlans());
            Assert.Equal(database.Objects.Single(o => o.Modality == "RTPLAN").ID, plan.ObjectID);
            // The plan's single source is the root joined with the relative path, given as a full
            // path.
            Assert.Equal(Path.GetFullPath(written.PlanPath), Assert.Single(plan.DataSourceInfoInterface.Sources).Source);
        }

        [Fact]
        public void ConnectToDb_WithoutServer_LeavesNoConnection()
        {
            Directory.CreateDirectory(mFolder);
            var framework = new DataFramework(Path.Combine(mFolder, "settings.xml"));
            var database = (DatabaseBLCached)framework.DatabaseBL;

            bool connected = false;
            // Any exception from the attempt is swallowed, so connected stays false whether
            // ConnectToDb returns false or throws; the test only asks that no connection is left
            // afterwards.
            Record.Exception(() => connected = database.ConnectToDb(mFolder));

            Assert.False(connected);
            Assert.False(database.DbConnectionInitialized);
            Assert.Null(database.GetNewWriteDataContext());
            // The framework is stopped and waited for before Dispose deletes the folder that holds
            // its settings file.
            framework.StopAsync().Wait();
        }

        [Fact]
        public void RecordCache_RecyclesInOrder_AndBlocksProducersPastItsSize()
        {
            // With size 1, the first two calls below return at once, and the third waits until
            // Recycle drains the cache.
            var cache = new RecordCache(1);
            int added = 0;
            cache.RecordAdded += (s, e) => added++;
            cache.InsertRecord(null, new FileProperties(), null);
            cache.RemoveRecord(5, new List<long> { 7 });

            // The third producer runs on another thread, because it blocks; Wait(300) returning
            // false shows that it is held.
            Task blocked = Task.Run(() => cache.RemoveFolderRecord(new FolderInfo("f", "/f", 0, DateTime.MinValue)));
            Assert.False(blocked.Wait(300));
            // Recycle returns the pending records in the order they were added, and emptying the
            // cache lets the blocked call finish.
            Assert.Equal(new[] { RecordElementAction.AddObject, RecordElementAction.RemoveObjectAndFiles }, cache.Recycle().Select(r => r.Item1));
            Assert.True(blocked.Wait(5000));

            Tuple<RecordElementAction, object> folder = Assert.Single(cache.Recycle());
            Assert.Equal("/f", ((UselessFolderRecordElement)folder.Item2).FolderInfo.Path);
            Assert.Equal(0, cache.Count);
            // RecordAdded fired once for each of the three calls, including the one that had to
            // wait.
            Assert.Equal(3, added);

            // Disposed while its worker still runs, the processor waits for it.
            new RecordProcessor(cache, null).Dispose();
        }
    }
}
