/*
 * Keeps a SQL Server or LocalDB database of watched root folders, their files and the objects read
 * from those files, and hands out Entity Framework contexts over it. ConnectToDb must succeed
 * first: it creates the instance, database, tables and indexed views as needed, brings the stored
 * schema version to RequiredDatabaseVersion and sets DbConnectionInitialized. Until that flag is
 * set, GetNewReaderDataContext and GetNewWriteDataContext return null. New records are queued in
 * RecordCache, while folder edits, path rewrites and deletions write straight to the tables
 * through short-lived write contexts; DeleteSourceObject and DeleteFilesWithoutObjects flush the
 * record processor first. ResetDb and Dispose both recycle the cache, stop the processor, close
 * the raw connection and stop a LocalDB instance, and ResetDb then also drops the database.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.SqlLocalDb;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using DataModelAbstraction;
using DM;
using Usuals.EventTools;
using Log;
using BLCommon;
using System.Threading;

namespace BL
{
	/// <summary>
	/// Every context returned by GetNewReaderDataContext or GetNewWriteDataContext is a new object
	/// owned by the caller, who must dispose it; the class keeps none of them.
	/// </summary>
	public class DatabaseBLCached : IDatabaseBL, IDisposable, INotifyPropertyChanged, IDBContextProvider
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Lets Dispose run its teardown only once.
		/// </summary>
		private bool disposedValue = false;

		/// <summary>
		/// Schema version this code expects. A new database is stamped with it, and ConnectToDb
		/// migrates any database whose stored version differs; a missing or empty DbVersion table
		/// counts as 0.
		/// </summary>
		private long RequiredDatabaseVersion = 28;
		/// <summary>
		/// Backing field for DbConnectionInitialized, written only through that property so that
		/// PropertyChanged fires.
		/// </summary>
		private bool mDbConnectionInitialized;
		/// <summary>
		/// {0} is the database name, put in brackets. CreateDbTables uses it when the raw
		/// connection was opened without a catalog.
		/// </summary>
		private string mSqlUseDb = @"USE [{0}]";

		/// <summary>
		/// PreCreateTable sends these before the table scripts. ANSI_PADDING is turned on again in
		/// CreateDbIndexedViews before the view indexes, because SQL Server needs that setting for
		/// indexes on views.
		/// </summary>
		private string mSqlSetAnsiNulls = @"SET ANSI_NULLS ON";
		private string mSqlSetQuotedIdentifiers = @"SET QUOTED_IDENTIFIER ON";
		private string mSqlSetAnsiPaddingOn = @"SET ANSI_PADDING ON";
		private string mSqlSetAnsiPaddingOff = @"SET ANSI_PADDING OFF";

		/// <summary>
		/// Used for a non-LocalDB server: {0} is the database name, and the server decides where
		/// the files go.
		/// </summary>
		private string mSqlCreateDbInstance = @"
				 CREATE DATABASE
			         [{0}]";

		/// <summary>
		/// LocalDB form. {0} is the target folder and {1} the database name, which also names the
		/// logical files; folder C:\db and name X give C:\db\X.mdf and C:\db\X.ldf.
		/// </summary>
		private string mSqlCreateLocalDbInstance = @"
				 CREATE DATABASE
			         [{1}]
			     ON PRIMARY (
			        NAME={1}_data,
			        FILENAME = '{0}\{1}.mdf'
			     )
			     LOG ON (
			         NAME={1}_log,
			         FILENAME = '{0}\{1}.ldf'
			     )";

		/// <summary>
		/// {0} is the table name and also prefixes the key and index names, so Objects gives
		/// PK_Objects and IX_Objects_SeriesID. PatientID and SeriesID are plain indexed BIGINT
		/// columns with no foreign key in this script.
		/// </summary>
		private string mSqlCreateTableObjects = @"
		CREATE TABLE {0}
		(
			ID BIGINT IDENTITY(1,1) NOT NULL,
			Timestamp TIMESTAMP NULL,
			SOPClassUID VARCHAR(64) NOT NULL,
			SOPInstanceUID VARCHAR(64) NOT NULL,
			Modality VARCHAR(20) NULL,
			Data XML NULL,
			PatientID BIGINT NULL,
			SeriesID BIGINT NULL,
			CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED (ID),
			INDEX IX_{0}_SOP_INST_UID NONCLUSTERED (SOPInstanceUID),
            INDEX IX_{0}_SOP_CLASS_UID NONCLUSTERED (SOPClassUID),
            INDEX IX_{0}_PatientID NONCLUSTERED (PatientID),
            INDEX IX_{0}_SeriesID NONCLUSTERED (SeriesID)
		)
";

		/// <summary>
		/// Files rows point at an Objects row and a Folders row, both with cascading delete, so
		/// those tables must exist first. Removing a folder or object row also removes its file
		/// rows. PathHash stores CHECKSUM of Path, and IX_{0}_Path seeks on RootFolderID and
		/// PathHash while carrying Path, since an NVARCHAR(MAX) column can't be an index key. The
		/// last index names [dbo].[Files] literally, so the script fits only when {0} is Files, as
		/// CreateDbTables passes.
		/// </summary>
		private string mSqlCreateTableFiles = @"
		CREATE TABLE {0}
		(
			ID bigint IDENTITY(1,1) NOT NULL,
			Timestamp timestamp NULL,
			RootFolderID bigint NULL,
			Path NVARCHAR(MAX) NULL,
            PathHash AS (checksum([Path])) PERSISTED,
			DateTime datetime2(7) NULL,
			RealTimeStamp datetime2(7) NULL,
			Size bigint NULL,
			Checksum varchar(32) NULL,
			ObjectId BIGINT NULL,
			ParentFile int NULL,
			CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED (ID),
			CONSTRAINT FK_{0}_Objects FOREIGN KEY (ObjectId) REFERENCES Objects(ID)
			ON UPDATE CASCADE
			ON DELETE CASCADE,
			CONSTRAINT FK_{0}_Folders FOREIGN KEY (RootFolderID) REFERENCES Folders(ID)
			ON UPDATE CASCADE
			ON DELETE CASCADE,
            INDEX IX_{0}_ObjectID NONCLUSTERED (ObjectId));
        CREATE NONCLUSTERED INDEX [IX_{0}_Path] ON {0}
        (
            [RootFolderID] ASC,
	        [PathHash] ASC
        ) INCLUDE ([Path]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY];
        CREATE NONCLUSTERED INDEX [_dta_index_Files_10_2099048__K10_K3_K1_2_4_5_6_7_8_9_11] ON [dbo].[Files]
        (
	        [ObjectId] ASC,
	        [RootFolderID] ASC,
	        [ID] ASC
        )
        INCLUDE ( 	[Timestamp],
	        [Path],
	        [PathHash],
	        [DateTime],
	        [RealTimeStamp],
	        [Size],
	        [Checksum],
	        [ParentFile]) WITH (SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF) ON [PRIMARY];
        ";


        /// <summary>
        /// One row per watched root; LockedState defaults to 0, and Path is again indexed through
        /// its CHECKSUM. The IX_Path index name doesn't include {0}, so only one table per database
        /// can be made from this script.
        /// </summary>
        private string mSqlCreateTableFolders = @"
            CREATE TABLE [dbo].[{0}](
                   [ID] [bigint] IDENTITY(1,1) NOT NULL,
                   [SymbolicName] [nvarchar](400) NULL,
                   [Path] [nvarchar](max) NULL,
                   [PathHash] AS (checksum([Path])) PERSISTED,
                   [Active] [bit] NULL,      
	               [LockedState] [int] DEFAULT 0,
	               [LockedSince] [datetime2],    
                   PRIMARY KEY (ID));
            CREATE NONCLUSTERED INDEX[IX_Path] ON {0}
            (
                [PathHash] ASC
            ) INCLUDE([Path]) WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY]
            ";

        /// <summary>
        /// {0} is the function name. It returns CHECKSUM of an NVARCHAR(MAX) input, the same
        /// expression and type that fill the PathHash columns, so its values are comparable with
        /// them.
        /// </summary>
        private string mSqlCreateFunctionChecksumString = @"
            Create FUNCTION [dbo].[{0}](@input NVarChar(max)) RETURNS int
            AS
            BEGIN
               Declare @output int
               select @output = CheckSum(@input)
               return @output
            End
        ";

        /// <summary>
        /// Views over Objects joined to Plans. SQL Server requires WITH SCHEMABINDING and two-part
        /// [dbo] names before a view can be indexed; the indexes come from mSqlCreateViewIndexes.
        /// </summary>
        private string mSqlCreateView2 = @"
            CREATE VIEW [dbo].[_dta_mv_2] WITH SCHEMABINDING
             AS 
            SELECT  [dbo].[Objects].[PatientID] as _col_1,  [dbo].[Plans].[PlanDateTime] as _col_2,  [dbo].[Plans].[ID] as _col_3 FROM  [dbo].[Objects],  [dbo].[Plans]   WHERE  [dbo].[Objects].[ID] = [dbo].[Plans].[ObjectID];
            ";
        /// <summary>
        /// Grouped by PatientID. An indexed view with GROUP BY must include COUNT_BIG(*), which
        /// here counts the joined plan rows per patient.
        /// </summary>
        private string mSqlCreateView9 = @"
            CREATE VIEW [dbo].[_dta_mv_9] WITH SCHEMABINDING
             AS 
            SELECT  [dbo].[Objects].[PatientID] as _col_1,  count_big(*) as _col_2 FROM  [dbo].[Objects],  [dbo].[Plans]   WHERE  [dbo].[Objects].[ID] = [dbo].[Plans].[ObjectID]  GROUP BY  [dbo].[Objects].[PatientID];
            ";
        /// <summary>
        /// Carries every Objects column beside the Plans ID, which is the key of its clustered
        /// index later.
        /// </summary>
        private string mSqlCreateView18 = @"
            CREATE VIEW[dbo].[_dta_mv_18]
                    WITH SCHEMABINDING
             AS
            SELECT[dbo].[Objects].[PatientID] as _col_1,  [dbo].[Objects].[ID] as _col_2,  [dbo].[Objects].[Timestamp] as _col_3,  [dbo].[Objects].[SOPClassUID] as _col_4,  [dbo].[Objects].[SOPInstanceUID] as _col_5,  [dbo].[Objects].[Modality] as _col_6,  [dbo].[Objects].[Data] as _col_7,  [dbo].[Objects].[SeriesID] as _col_8,  [dbo].[Plans].[ID] as _col_9 FROM[dbo].[Objects],  [dbo].[Plans] WHERE[dbo].[Objects].[ID] = [dbo].[Plans].[ObjectID];
            ";
        /// <summary>
        /// Each view gets its unique clustered index before any nonclustered one, the order SQL
        /// Server demands for views. The clustered keys are the Plans ID column for _dta_mv_2 and
        /// _dta_mv_18 and PatientID for _dta_mv_9, and creation fails if a key value repeats.
        /// </summary>
        private string mSqlCreateViewIndexes = @"
CREATE UNIQUE CLUSTERED INDEX [_dta_index__dta_mv_2_c_10_1410104064__K3] ON [dbo].[_dta_mv_2]
(
	[_col_3] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY];

CREATE NONCLUSTERED INDEX [_dta_index__dta_mv_2_10_1666104976__K1] ON [dbo].[_dta_mv_2]
(
	[_col_1] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY];

CREATE UNIQUE CLUSTERED INDEX [_dta_index__dta_mv_9_c_10_1522104463__K1] ON [dbo].[_dta_mv_9]
(
	[_col_1] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY];

    CREATE UNIQUE CLUSTERED INDEX[_dta_index__dta_mv_18_c_10_974626515__K9] ON[dbo].[_dta_mv_18]
        (

      [_col_9] ASC

  ) WITH(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY];

CREATE NONCLUSTERED INDEX [_dta_index__dta_mv_18_10_974626515__K1] ON [dbo].[_dta_mv_18]
(
	[_col_1] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY];
";
		/// <summary>
		/// Treats two DbObject instances as equal when their ID values match, whatever their other
		/// fields hold. Two nulls are equal, a null and a non-null are not, and a null hashes to 0.
		/// </summary>
		private class DbObjectComparer : IEqualityComparer<DbObject>
		{
			bool IEqualityComparer<DbObject>.Equals(DbObject x, DbObject y)
			{
				if (object.ReferenceEquals(x, y))
					return true;

				if (object.ReferenceEquals(x, null) || object.ReferenceEquals(y, null))
					return false;

				return x.ID == y.ID;
			}

			int IEqualityComparer<DbObject>.GetHashCode(DbObject x)
			{
				if (object.ReferenceEquals(x, null))
					return 0;

				return x.ID.GetHashCode();
			}
		}

		/// <summary>
		/// The cache is created first because the processor is built around it and this instance.
		/// The empty SqlConnection makes DbSrvrConnectionSql non-null before ConnectToDb opens a
		/// real one. _max_cache_size goes to the factory unchanged.
		/// </summary>
		public DatabaseBLCached(IDataFramework _data_framework, int _max_cache_size)
		{
			DataFramework = _data_framework;
			DbSrvrConnectionSql = new SqlConnection();

			RecordCache = DataFramework.BLClassFactory.CreateRecordCache(_max_cache_size);
			RecordProcessor = DataFramework.BLClassFactory.CreateRecordProcessor(RecordCache, this);

			InitializeMigrationSteps();
		}

		/// <summary>
		/// Runs lazily: the reader context opens only when enumeration starts, and all folders are
		/// copied to a list before the first item is yielded. Before ConnectToDb the context is
		/// null, so nothing is yielded. A null LockedState reads as Locked, and a null LockedSince
		/// as default(DateTime).
		/// </summary>
		public IEnumerable<FolderInfo> GetFoldersToWatch()
		{
			IList<DbFolder> model_folders = new List<DbFolder>();
			using (var db_context = GetNewReaderDataContext())
			{
				if (db_context != null)
				{
					try
					{
						model_folders = GetRootFolders(db_context).ToList();
					}
					catch (Exception _e)
					{
						throw _e;
					}
				}
			}

			if (model_folders == null)
			{
				yield break;
			}

			foreach (var model_folder in model_folders)
			{
				yield return new FolderInfo(model_folder.SymbolicName, model_folder.Path, model_folder.LockedState ?? (int)LockedState.Locked, model_folder.LockedSince ?? new DateTime());
			}
		}

		/// <summary>
		/// Returns false when no connection is initialized. Otherwise it returns AddFolder's
		/// result, which is false when a folder with the same Path is already stored.
		/// </summary>
		public bool AddFolderToWatch(FolderInfo _folder)
		{
			using (var db_context = GetNewWriteDataContext())
			{
				if (db_context == null)
				{
					return false;
				}

				return CommonWriteDatabase(_folder, AddFolder, db_context);
			}
		}
        /// <summary>
        /// Works in two phases. First, for each root in ParsedFiles, it reads every stored relative
        /// path under that root and keeps those missing from the collected list. Then it closes the
        /// reader and deletes each missing file through DeleteSourceObject, one transaction per
        /// file. Example: stored a, b, c and collected a, c give b. A read error is logged, and
        /// then nothing is deleted.
        /// </summary>
        public void ProcessNotExistingFiles(IFilePathCollector _collected_paths, CancellationToken _token)
        {
            Dictionary<string, IEnumerable<string>> absent_files = new Dictionary<string, IEnumerable<string>>();

            using (var db_context = GetNewReaderDataContext())
            {
                if (db_context != null && _collected_paths != null)
                {
                    try
                    {
                        foreach (var parsed_pair in _collected_paths.ParsedFiles)
                        {
                            // Cancelling during the read phase stops the scan, but paths already
                            // found are still handled below.
                            if (_token.IsCancellationRequested)
                            { break; }

                            // Except runs in memory, so every path of the root is loaded. It also
                            // yields distinct values, so a path stored twice leads to a single
                            // delete call.
                            IEnumerable<string> absents = (from record in db_context.DbFiles
                                                                 where record.Folder.Path == parsed_pair.Key
                                                                 select record.Path
                                                                   ).AsEnumerable().Except(parsed_pair.Value).ToList();
                            
                            if (absents.Any())
                            {
                                absent_files[parsed_pair.Key] = absents;
                            }
                        }
                    }
                    catch (Exception _e)
                    {
                        ILogger lgr = LogManager.GetLogger();
                        if (lgr != null)
                        {
                            lgr.Error(_e);
                        }

                        return;
                    }
                }
            }

            foreach(var descr_names_pair in absent_files)
            {
                foreach(var absent_file in descr_names_pair.Value)
                {
                    // break leaves only the inner loop, but each later root hits this check on its
                    // first path, so no deletion follows a cancellation.
                    if (_token.IsCancellationRequested)
                    { break; }

                    DeleteSourceObject(descr_names_pair.Key, absent_file);
                }
            }
        }

        /// <summary>
        /// Because of the &amp;&amp;, the folder row is removed only after the files and objects of
        /// that root were removed; if that step returns false, the folder stays.
        /// </summary>
        public bool RemoveFolderToWatch(FolderInfo _folder)
		{
			if (DataFramework == null)
			{
				return false;
			}

			return (DatabaseBLCommon.DeleteFilesAndObjectsByRootFolder(_folder.Path, GetNewWriteDataContext(), RemoveRecord) && DatabaseBLCommon.DeleteFolder(_folder, (record) => RemoveFolder(record)));

		}

		/// <summary>
		/// Updates the single folder row whose Path equals _folder.Path. Returns false when there
		/// is no such row or more than one.
		/// </summary>
		public bool ModifyFolderToWatch(FolderInfo _folder)
		{
			using (var db_context = GetNewWriteDataContext())
			{
				return CommonWriteDatabase(_folder, ModifyFolder, db_context);
			}
		}

		/// <summary>
		/// Replaces the prefix old_path with new_path in each file path under the folder whose Path
		/// is _root. ModifyPath's result is not passed on, so this always returns true.
		/// </summary>
		public bool ModifyFolderPath(string _root, string _old_path, string _new_path)
		{
			PathChange change = new PathChange { root = _root, old_path = _old_path, new_path = _new_path };
			using (var db_context = GetNewWriteDataContext())
			{
				CommonWriteDatabase(change, ModifyPath, db_context);
			}

			return true;
		}

		/// <summary>
		/// Like ModifyFolderPath, but matches only file rows whose whole relative path equals
		/// _old_path.
		/// </summary>
		public bool UpdateRelativePath(string _root, string _old_path, string _new_path)
		{
			PathChange change = new PathChange { root = _root, old_path = _old_path, new_path = _new_path };
			using (var db_context = GetNewWriteDataContext())
			{
				CommonWriteDatabase(change, UpdateRelativePath, db_context);
			}

			return true;
		}

		/// <summary>
		/// Raised by NotifyInitializationFinished.
		/// </summary>
		public event EventHandler<AddedEventArgs<IDatabaseBL>> OutdatedObjectsDeletionFinished;

		/// <summary>
		/// Without a configured connection string, it first connects to the server without a
		/// catalog. It creates the LocalDB instance when the server is (localdb), creates the
		/// database and its tables when _create_new_db allows, then closes that connection. In
		/// every case it reopens with the catalog, creates tables if there are no user tables,
		/// marks the connection initialized, stamps or migrates the version and reads one row from
		/// each entity set.
		/// </summary>
		public bool ConnectToDb(string _db_dir, bool _create_new_db = true)
		{
			bool new_db_was_created = false;

			if (DataFramework == null)
			{
				return false;
			}
			// A configured connection string skips the creation steps here, so the database must
			// already exist; its tables are still created below when none are found.
			if (!DataFramework.SetupBL.DbConnectionStringDefined())
			{
				if (IsLocalDB())
				{
					if (!CreateDbServerInstance())
					{
						return false;
					}
				}

				if (!OpenDbServerInstanceConnection(false))
				{
					return false;
				}

				if (!DbExists())
				{
					if (!_create_new_db)
					{ return false; }

					if (!CreateDb(_db_dir))
					{
						return false;
					}

					// The name is passed so the script starts with USE, because this connection
					// has no initial catalog.
					if (!CreateDbTablesAndIndexedViews(DataFramework.SetupBL.GetDbName()))
					{
						return false;
					}

					new_db_was_created = true;
				}

				// Closing also clears DbConnectionInitialized, which is set again only after the
				// reopen below.
				CloseDbServerInstanceConnection();
			}

			if (!OpenDbServerInstanceConnection(true))
			{
				return false;
			}

			if (!DbTablesExists())
			{
				// null skips the USE statement, since this connection opened on the catalog. A
				// failure limited to the indexed views still counts as success.
				if (!CreateDbTablesAndIndexedViews(null))
				{
					return false;
				}
			}

			// Must come before any context is requested, because both context factories return
			// null while this flag is false.
			DbConnectionInitialized = true;
			using BLCommon.rtmedes_dbEntities db_context = GetNewReaderDataContext();

			// A fresh database gets RequiredDatabaseVersion written directly, so the comparison
			// below finds it current and no migration runs.
			if (new_db_was_created)
			{
				InitializeVersion(RequiredDatabaseVersion);
			}

			long current_db_version = GetCurrentDbVersion(db_context);

			// Any difference, older or newer, goes through MigrateDb. A stored 26 with 28 required
			// runs the steps keyed 26 and 27, then writes 28.
			if (current_db_version != RequiredDatabaseVersion)
			{
				MigrateDb(current_db_version, RequiredDatabaseVersion);
			}

			(from o in db_context.DbObjects
			 select o).FirstOrDefault();

			(from o in db_context.DbFiles
			 select o).FirstOrDefault();

			(from o in db_context.DbFolders
			 select o).FirstOrDefault();

			(from o in db_context.DbVersions
			 select o).FirstOrDefault();

			(from o in db_context.DbUpgradeJournals
			 select o).FirstOrDefault();

			(from o in db_context.DbPatients
			 select o).FirstOrDefault();

			(from o in db_context.DbSeries
			 select o).FirstOrDefault();

			(from o in db_context.DbFORs
			 select o).FirstOrDefault();

			(from o in db_context.DbImages
			 select o).FirstOrDefault();

			(from o in db_context.DbStructureSets
			 select o).FirstOrDefault();

			(from o in db_context.DbStrSetRefImages
			 select o).FirstOrDefault();

			(from o in db_context.DbStrSetRefStubImages
			 select o).FirstOrDefault();

			(from o in db_context.DbPlans
			 select o).FirstOrDefault();

			(from o in db_context.DbBeams
			 select o).FirstOrDefault();

			(from o in db_context.DbPlanStrSets
			 select o).FirstOrDefault();

			(from o in db_context.DbPlanStubStrSets
			 select o).FirstOrDefault();

			(from o in db_context.DbStubStrSets
			 select o).FirstOrDefault();

			(from o in db_context.DbStubBeams
			 select o).FirstOrDefault();

			(from o in db_context.DbDoseStubBeams
			 select o).FirstOrDefault();

			(from o in db_context.DbRTImages
			 select o).FirstOrDefault();

			(from o in db_context.DbRTImageBeams
			 select o).FirstOrDefault();

			(from o in db_context.DbRTImagePlans
			 select o).FirstOrDefault();

			(from o in db_context.DbRTImageStubBeams
			 select o).FirstOrDefault();

			(from o in db_context.DbRTImageStubPlans
			 select o).FirstOrDefault();

			(from o in db_context.DbApplicationSetups
			 select o).FirstOrDefault();

			(from o in db_context.DbStubImages
			 select o).FirstOrDefault();

			// Reached after one row was read and discarded from each entity set above. An error in
			// any of those reads propagates instead, and the reader context is disposed when the
			// method exits either way.
			return true;
		}

		/// <summary>
		/// Does nothing for a non-LocalDB server. For LocalDB it stops the instance named in the
		/// setup, and errors propagate.
		/// </summary>
		public void StopDbSrvrInstance()
		{
			if (DataFramework == null)
			{
				return;
			}

			try
			{
				if (IsLocalDB())
				{
					SqlLocalDbApi.StopInstance(DataFramework.SetupBL.GetDbSrvrInstanceName());
				}
			}
			catch (Exception _e)
			{
				throw _e;
			}
		}

		/// <summary>
		/// Order matters: the cache is recycled and the processor replaced before the connection
		/// closes. The existence check uses a fresh catalog-less connection, and the instance is
		/// stopped before DropDb opens its own connection. The new processor keeps the same
		/// RecordCache. db_exists stays false unless the check runs, and only a true result leads
		/// to the drop.
		/// </summary>
		public void ResetDb()
		{
			this.RecordCache.Recycle();

			this.RecordProcessor.Stop();
			this.RecordProcessor.Dispose();
			this.RecordProcessor = DataFramework.BLClassFactory.CreateRecordProcessor(this.RecordCache, this);

			CloseDbServerInstanceConnection();

			bool db_exists = false;
			if (OpenDbServerInstanceConnection(false))
			{
				db_exists = DbExists();
				CloseDbServerInstanceConnection();
			}

			StopDbSrvrInstance();

			if (db_exists)
			{
				DropDb();
			}
		}

		/// <summary>
		/// Only queues the record in RecordCache and always returns true; nothing is written to the
		/// tables in this call.
		/// </summary>
		public bool AddRecord(IDataCommon _object, FileProperties _fileInfo, DCMInfo? _dcmInfo)
		{
			this.RecordCache.InsertRecord(_object, _fileInfo, _dcmInfo);
			return true;
		}

		/// <summary>
		/// Passes the ids to RecordCache. RemoveFolderToWatch hands this method to DatabaseBLCommon
		/// as its callback.
		/// </summary>
		public void RemoveRecord(long? _object_id, IList<long> _file_ids)
		{
			this.RecordCache.RemoveRecord(_object_id, _file_ids);
		}

		/// <summary>
		/// RemoveFolderToWatch calls this through a lambda once the folder's files and objects are
		/// gone.
		/// </summary>
		public void RemoveFolder(FolderInfo _folder)
		{
			this.RecordCache.RemoveFolderRecord(_folder);
		}

		/// <summary>
		/// Counts Files rows that carry an ObjectId, not Objects rows, so an object referenced by
		/// two files counts twice. Count returns an int, which is widened to long.
		/// </summary>
		public long GetObjectCount()
		{
			using (var db_context = GetNewReaderDataContext())
			{
				try
				{
					var query = (from o in db_context.DbFiles
								 where o.ObjectId != null
								 select o);
					if (query != null)
					{
						return query.Count();
					}
					else
					{
						return 0;
					}
				}
				catch (Exception _e)
				{
					throw _e;
				}
			}
		}

		/// <summary>
		/// Takes the larger of the highest ObjectId in Files and the highest ID in Objects, with an
		/// empty table counting as 0. Example: 40 and 42 give 42; both tables empty give 0.
		/// </summary>
		public long GetMaxObjectID()
		{
			using (var db_context = GetNewReaderDataContext())
			{
				try
				{
					long max_object_id_file_table = db_context.DbFiles.Max(f => f.ObjectId) ?? 0;
					// The cast to long? makes Max return null on an empty table instead of
					// throwing, so ?? can supply 0.
					long max_object_id_object_table = db_context.DbObjects.Max(o => (long?)o.ID) ?? 0;

					return Math.Max(max_object_id_file_table, max_object_id_object_table);
				}
				catch (Exception _e)
				{
					throw _e;
				}
			}
		}

		/// <summary>
		/// Trims trailing whitespace from the root and adds a separator when none ends it, so
		/// C:\data and C:\data\ both become C:\data\. That string must equal Folders.Path exactly.
		/// All rows are read into a DataSet before the first file is yielded, and the connection
		/// stays open until enumeration ends.
		/// </summary>
		public IEnumerable<FileProperties> GetFiles(string _root_folder)
		{
			if (DataFramework == null)
			{
				yield break;
			}

			string root_folder = _root_folder.TrimEnd();
			if (!(root_folder.EndsWith(Path.DirectorySeparatorChar.ToString()) || root_folder.EndsWith(Path.AltDirectorySeparatorChar.ToString())))
			{
				root_folder += Path.DirectorySeparatorChar;
			}

			#region method implementation. use connection

			// Uses its own connection with the catalog instead of an Entity Framework context, so
			// it doesn't check DbConnectionInitialized.
			using (SqlConnection connection = new SqlConnection(GetConnectionString(true)))
			{
				// open connection
				try
				{
					connection.Open();
				}
				catch (Exception _e)
				{
					throw _e;
				}

				// set parameters for command
				string query_string = string.Format(@"
				SELECT A.{0}, A.{1}, A.{2}, A.{3} FROM dbo.{4} A
				INNER JOIN	dbo.{5}	B
				ON A.{6} = B.{7}
				WHERE B.{8} = @RootFolder", nameof(DbFile.Path), nameof(DbFile.Size), nameof(DbFile.DateTime), nameof(DbFile.Checksum), "Files", "Folders", nameof(DbFile.RootFolderID), "ID", "Path");

				// The transaction only wraps the read. The finally below disposes it right after
				// Fill, without a commit.
				using (SqlTransaction transaction = connection.BeginTransaction("GetFiles"))
				{
					using (SqlCommand sql_cmd = new SqlCommand(query_string, connection, transaction))
					{
						// The root is bound as an NVARCHAR(MAX) parameter, not placed in the SQL
						// text. The column names in that text come from nameof on DbFile, so they
						// must equal its property names.
						sql_cmd.Parameters.Add("@RootFolder", SqlDbType.NVarChar, -1).Value = root_folder;

						// create new adapter
						SqlDataAdapter adapter = new SqlDataAdapter(sql_cmd);
						// create new dataset
						DataSet ds = new DataSet();

						try
						{
							adapter.Fill(ds, nameof(DbFile));
						}
						catch (Exception _e)
						{
							throw _e;
						}
						finally
						{
							transaction.Dispose();
						}

						// Fill named the result table after DbFile. Each row becomes a
						// FileProperties with Root set to the normalized root and Relative set to
						// the stored path.
						DataTable tbl = ds.Tables[nameof(DbFile)];
						foreach (DataRow row in tbl.Rows)
						{
							FileProperties file = new FileProperties();
							file.Path.Relative = (string)row[nameof(DbFile.Path)];
							file.Path.Root = root_folder;
							file.Size = (long)row[nameof(DbFile.Size)];
							file.ModifiedAt = (DateTime)row[nameof(DbFile.DateTime)];
							file.CheckSum = (string)row[nameof(DbFile.Checksum)];

							yield return file;
						}
					}
				}
				connection.Close();
			}
			#endregion

		}
		/// <summary>
		/// Returns a lazy sequence of objects with this modality, each with its Files and their
		/// Folder, read in packets of 5000. _db_context must stay undisposed until enumeration
		/// ends. The try/catch covers only building the query, not running it.
		/// </summary>
		public IEnumerable<DbObject> GetObjectsByModality(string _modality, BLCommon.rtmedes_dbEntities _db_context)
		{
			try
			{
				IEnumerable<DbObject> objects = _db_context.DbObjects
													.Where(o => o.Modality == _modality)
													.Include(nameof(DbObject.Files) + "." + nameof(DbFile.Folder));
				return EnumerateInPackets(objects);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Joins Objects with the id list, so only matching IDs come back; an ID listed twice
		/// yields its object twice.
		/// </summary>
		public IEnumerable<DbObject> GetObjectsByObjectID(IEnumerable<long> _object_ids, BLCommon.rtmedes_dbEntities _db_context)
		{
			try
			{
				IEnumerable<DbObject> objects = _db_context.DbObjects.Join(_object_ids, o => o.ID, object_id => object_id, (o, object_id) => o)
															   .Include(nameof(DbObject.Files) + "." + nameof(DbFile.Folder));

				return EnumerateInPackets(objects);
			}
			catch
			{
				throw;
			}
		}
		/// <summary>
		/// Returns objects whose Modality is not in _modalities. Contains becomes a SQL IN list, so
		/// the collection is read when the query runs.
		/// </summary>
		public IEnumerable<DbObject> GetObjectsForOtherModalities(ICollection<string> _modalities, BLCommon.rtmedes_dbEntities _db_context)
		{
			try
			{
				IEnumerable<DbObject> objects = _db_context.DbObjects
													.Where(o => !_modalities.Contains(o.Modality))
													.Include(nameof(DbObject.Files) + "." + nameof(DbFile.Folder));

				return EnumerateInPackets(objects);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Joins DataSource and InitialCatalog with a backslash: (localdb)\inst and db1 give
		/// (localdb)\inst\db1. With a configured string, the result is whatever that string names.
		/// </summary>
		public string GetFullDbPath()
		{
			var builder = GetConnectionStringBuilder(true);
			string res_path = string.Empty;
			if (builder != null)
			{
				res_path = string.Format("{0}\\{1}", builder.DataSource, builder.InitialCatalog);
			}

			return res_path;
		}

		/// <summary>
		/// Stops the processor without replacing it, unlike ResetDb.
		/// </summary>
		public void StopRecorder()
		{
			this.RecordProcessor.Stop();
		}

		/// <summary>
		/// Flushes the record processor; RecordCache itself is not recycled here.
		/// </summary>
		public void ClearRecordCache()
		{
			this.RecordProcessor.Flush();
		}

		/// <summary>
		/// Finds one file row by its folder path and relative path and removes it. When no other
		/// file row points at its object, the object is removed too, all in one transaction.
		/// Example: an object referenced by files A and B survives deleting A and is removed with
		/// B.
		/// </summary>
		public void DeleteSourceObject(string _root_folder, string _relative_path)
		{
			if (DataFramework == null)
			{
				return;
			}

			// The flush comes before the transaction opens. Records added through AddRecord go to
			// RecordCache, while this method reads and deletes in the tables directly.
			RecordProcessor.Flush();

			using (var db_context = GetNewWriteDataContext())
			{
				using (var tr = db_context.Database.BeginTransaction())
				{
					//remove record from files table
					var file_record = (from file in db_context.DbFiles
									   where file.Folder.Path == _root_folder && file.Path == _relative_path
									   select file).FirstOrDefault();

					// Returning here disposes the transaction without a commit; nothing has been
					// changed yet.
					if (file_record == null)
					{
						return;
					}
					var object_record = (from obj in db_context.DbObjects
										 where obj.ID == file_record.ObjectId
										 select obj).FirstOrDefault();

					db_context.DbFiles.Remove(file_record);
					// Saved before the check below, so that query no longer counts this file.
					db_context.SaveChanges();

					//remove record from objects table and rows from related tables for the object
					if (object_record != null)
					{
						if (!db_context.DbFiles.Where(file => file.ObjectId == object_record.ID).Any())
						{					
							// BeforeObjectDelete and AfterObjectDelete bracket the object's
							// removal and its save, with the object row passed to both.
							DatabaseBLCommon.BeforeObjectDelete(object_record, db_context);
							db_context.DbObjects.Remove(object_record);
							db_context.SaveChanges();							
							DatabaseBLCommon.AfterObjectDelete(object_record, db_context);
						}
					}
					// The saves above become lasting only here; an exception before this line
					// disposes the transaction and rolls it back.
					tr.Commit();
				}
			}
		}

		/// <summary>
		/// Removes file rows without an object whose folder path plus relative path starts with
		/// _full_path. Example: folder C:\root\ and file a\b.dcm give C:\root\a\b.dcm, which
		/// matches C:\root\a. No separator is added between the two parts.
		/// </summary>
		public void DeleteFilesWithoutObjects(string _full_path)
		{
			if (DataFramework == null)
			{
				return;
			}

			RecordProcessor.Flush();

			try
			{
				using (var db_context = GetNewWriteDataContext())
				{
					var model_files = db_context.DbFiles;
					var model_folders = db_context.DbFolders;

					var mp_model_files =
						from file_record in model_files
						join folder_record in model_folders on file_record.RootFolderID equals folder_record.ID
						where
						file_record.ObjectId == null &&
						(folder_record.Path + file_record.Path).StartsWith(_full_path)
						select file_record;

					// RemoveRange enumerates the query and loads every matching row, then
					// SaveChanges deletes them.
					db_context.DbFiles.RemoveRange(mp_model_files);

					db_context.SaveChanges();
				}
			}
			catch (Exception _e)
			{
				throw _e;
			}
		}

		/// <summary>
		/// These accessors return the context's sets as IQueryable, so filtering runs in the
		/// database. This one and the next three return null for a null context.
		/// </summary>
		public IQueryable<DbPatient> GetPatients(BLCommon.rtmedes_dbEntities _data_context)
		{
			if (_data_context == null)
			{
				return null;
			}

			return _data_context.DbPatients;
		}

		public IQueryable<DbPlan> GetPlans(BLCommon.rtmedes_dbEntities _data_context)
		{
			if (_data_context == null)
			{
				return null;
			}

			return _data_context.DbPlans;
		}

		public IQueryable<DbStructureSet> GetStructureSets(BLCommon.rtmedes_dbEntities _data_context)
		{
			if (_data_context == null)
			{
				return null;
			}
			return _data_context.DbStructureSets;
		}
		public IQueryable<IObjectDMA> GetObjects(BLCommon.rtmedes_dbEntities _data_context)
		{
			if (_data_context == null)
			{
				return null;
			}

			return _data_context.DbObjects;
		}

		/// <summary>
		/// From here on the accessors have no null check and need a live context.
		/// </summary>
		public IQueryable<IDosePlanDMA> GetDosePlans(BLCommon.rtmedes_dbEntities _data_context)
		{

			return _data_context.DbDosePlans;
		}

		public IQueryable<IDoseDMA> GetDoses(BLCommon.rtmedes_dbEntities _data_context)
		{

			return _data_context.DbDoses;
		}

		public IQueryable<DbApplicationSetup> GetApplicationSetups(BLCommon.rtmedes_dbEntities _data_context)
		{


			return _data_context.DbApplicationSetups;
		}
		public IQueryable<IBeamDMA> GetBeams(BLCommon.rtmedes_dbEntities _data_context)
		{


			return _data_context.DbBeams;

		}

		public IQueryable<IPlanStrSetDMA> GetPlanStrSets(BLCommon.rtmedes_dbEntities _data_context)
		{

			return _data_context.DbPlanStrSets;
		}
		public IQueryable<IPlanStubStrSetDMA> GetPlanStubStrSets(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbPlanStubStrSets;
		}

		public IQueryable<IDoseBeamDMA> GetDoseBeams(BLCommon.rtmedes_dbEntities _data_context)
		{


			return _data_context.DbDoseBeams;
		}

		public IQueryable<IImageDMA> GetImages(BLCommon.rtmedes_dbEntities _data_context)
		{

			return _data_context.DbImages;
		}

		public IQueryable<ISeriesDMA> GetSeries(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbSeries;
		}

		public IQueryable<IStrSetRefImageDMA> GetStrSetRefImages(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbStrSetRefImages;
		}

		public IQueryable<IStrSetRefStubImageDMA> GetStrSetRefStubImages(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbStrSetRefStubImages;
		}

		public IQueryable<IStubPlanDMA> GetStubPlans(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbStubPlans;
		}

		public IQueryable<IStubImageDMA> GetStubImages(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbStubImages;
		}

		public IQueryable<IRTImageDMA> GetRTImages(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbRTImages;
		}

		public IQueryable<IRTImageBeamDMA> GetRTImageBeams(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbRTImageBeams;
		}

		public IQueryable<IRTImagePlanDMA> GetRTImagePlans(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbRTImagePlans;
		}

		public IQueryable<IRTImageStubPlanDMA> GetRTImageStubPlans(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbRTImageStubPlans;
		}

		public IQueryable<IDoseStubPlan_DMA> GetDoseStubPlans(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbDoseStubPlans;
		}


		/// <summary>
		/// Returns the Files set itself; the GetFiles overload taking a root folder reads through
		/// raw SQL instead.
		/// </summary>
		public IQueryable<IFileDMA> GetFiles(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbFiles;
		}

		public IQueryable<IFolderDMA> GetFolders(BLCommon.rtmedes_dbEntities _data_context)
		{
			return _data_context.DbFolders;
		}

		/// <summary>
		/// Each call builds a new context from the catalog connection string. It returns null until
		/// ConnectToDb sets DbConnectionInitialized, and again after
		/// CloseDbServerInstanceConnection clears it. Change tracking stays on, so edits to loaded
		/// entities reach SaveChanges.
		/// </summary>
		public BLCommon.rtmedes_dbEntities GetNewWriteDataContext()
		{
			BLCommon.rtmedes_dbEntities db_context = null;

			if (DbConnectionInitialized)
			{
				string connection_string = GetConnectionString(true);
				string entity_connection_string = GenerateEntityConnectionString(connection_string);

				if (entity_connection_string != null)
				{
					db_context = new BLCommon.rtmedes_dbEntities(entity_connection_string);
				}
			}

			return db_context;
		}

		/// <summary>
		/// Like the write context but set up for reading. Automatic change detection and lazy
		/// loading are off, so related rows must come through Include, and edits aren't picked up
		/// unless changes are detected explicitly.
		/// </summary>
		public BLCommon.rtmedes_dbEntities GetNewReaderDataContext()
		{
			BLCommon.rtmedes_dbEntities db_context = null;
			if (DbConnectionInitialized)
			{
				string connection_string = GetConnectionString(true);
				string entity_connection_string = GenerateEntityConnectionString(connection_string);

				if (entity_connection_string != null)
				{
					db_context = new BLCommon.rtmedes_dbEntities(entity_connection_string);
					db_context.Configuration.AutoDetectChangesEnabled = false;
					// Function and command calls on this context run without a wrapping
					// transaction.
					db_context.Configuration.EnsureTransactionsForFunctionsAndCommands = false;
					db_context.Configuration.LazyLoadingEnabled = false;
				}
			}
			return db_context;
		}

		/// <summary>
		/// RecordCache lives as long as this object; ResetDb replaces RecordProcessor.
		/// </summary>
		private IRecordCache RecordCache { get; }
		private IRecordProcessor RecordProcessor { get; set; }
		private IDataFramework DataFramework { get; }

		
		/// <summary>
		/// Creates the LocalDB instance named in the setup and returns true; errors from the API
		/// propagate.
		/// </summary>
		private bool CreateDbServerInstance()
		{
			SqlLocalDbApi.CreateInstance(DataFramework.SetupBL.GetDbSrvrInstanceName());
			return true;
		}

		/// <summary>
		/// Replaces DbSrvrConnectionSql with a newly opened connection, with or without the
		/// catalog. The old connection is not closed here; ConnectToDb and ResetDb close it before
		/// reopening.
		/// </summary>
		private bool OpenDbServerInstanceConnection(bool _useInitialCatalog)
		{
			if (DataFramework == null)
			{
				return false;
			}

			string connection_string = GetConnectionString(_useInitialCatalog);

			DbSrvrConnectionSql = new SqlConnection(connection_string);
			if (DbSrvrConnectionSql == null)
			{
				return false;
			}

			DbSrvrConnectionSql.Open();

			return true;
		}

		/// <summary>
		/// Clears DbConnectionInitialized even when the connection wasn't open, so every later
		/// context request returns null until ConnectToDb runs again.
		/// </summary>
		private bool CloseDbServerInstanceConnection()
		{
			DbConnectionInitialized = false;

			try
			{
				if (DbSrvrConnectionSql != null && DbSrvrConnectionSql.State == System.Data.ConnectionState.Open)
				{
					DbSrvrConnectionSql.Close();
				}
			}
			catch (Exception _e)
			{
				throw _e;
			}
			return true;
		}

		/// <summary>
		/// An empty _db_dir returns false for either server kind, though only the LocalDB script
		/// uses it. CREATE DATABASE runs outside any transaction on the catalog-less connection.
		/// </summary>
		private bool CreateDb(string _db_dir)
		{
			if (DbSrvrConnectionSql == null || DataFramework == null || _db_dir == "")
			{
				return false;
			}

			string command_string;

			if (IsLocalDB())
			{
				command_string = string.Format(mSqlCreateLocalDbInstance, _db_dir, DataFramework.SetupBL.GetDbName());
			}
			else
			{
				command_string = string.Format(mSqlCreateDbInstance, DataFramework.SetupBL.GetDbName());
			}

			using (SqlCommand create_db_command = new SqlCommand(command_string, DbSrvrConnectionSql))
			{
				try
				{
					create_db_command.ExecuteNonQuery();
				}
				catch (Exception _e)
				{
					throw _e;
				}
			}
			return true;
		}

		/// <summary>
		/// Opens a catalog-less connection of its own; failures are logged as warnings, not raised.
		/// </summary>
		private void DropDb()
		{
			using (SqlConnection db_connection = new SqlConnection(GetConnectionString(false)))
			{
				try
				{
					db_connection.Open();

					// turn off auto update statistics
					// see https://msdn.microsoft.com/en-us/library/ms190930(v=sql.90).aspx
					TurnOffAutoUpdateStats(db_connection);
					DropDb(db_connection);
				}
				catch (Exception _e)
				{
					LogManager.GetLogger().Warn(_e);
				}
			}
		}

		/// <summary>
		/// The raw connection used by the creation and existence checks. Which database it points
		/// at depends on the last OpenDbServerInstanceConnection call.
		/// </summary>
		private SqlConnection DbSrvrConnectionSql { get; set; }

		/// <summary>
		/// Only the table step decides the result; CreateDbIndexedViews can return false, but that
		/// value is ignored here.
		/// </summary>
		private bool CreateDbTablesAndIndexedViews(string _db_name)
		{
			if (!CreateDbTables(_db_name))
			{
				return false;
			}
			CreateDbIndexedViews();

			return true;
		}

		/// <summary>
		/// All table scripts run through one SqlCommand bound to one transaction, so an error rolls
		/// back every table made so far and is rethrown. Objects and Folders come before Files,
		/// whose foreign keys reference them. A non-null _db_name adds a USE first, for a
		/// connection opened without a catalog.
		/// </summary>
		private bool CreateDbTables(string _db_name)
		{
			if (DbSrvrConnectionSql == null)
			{
				return false;
			}

			using (SqlTransaction transaction = DbSrvrConnectionSql.BeginTransaction("CreateTables"))
			{
				// create command
				SqlCommand command = new SqlCommand(string.Empty, DbSrvrConnectionSql, transaction);

				try
				{
					if (_db_name != null)
					{
						string sql_use = string.Format(mSqlUseDb, _db_name);
						ExecuteCommand(command, sql_use);
					}

					PreCreateTable(command);
					CreateTable(command, DbSQLStatements.SqlCreateTableVersionScript, "DbVersion");
					CreateTable(command, DbSQLStatements.SqlCreateTableDbUpgradeJournalScript, "DbUpgradeJournal");

					CreateTable(command, DbSQLStatements.SqlCreateTablePatientsScript, "Patients");
					CreateTable(command, DbSQLStatements.SqlCreateTableSeriesScript, "Series");

					CreateTable(command, DbSQLStatements.SqlCreateTableFORsScript, "FORs");

					CreateTable(command, mSqlCreateTableObjects, "Objects");
					CreateTable(command, DbSQLStatements.SqlCreateTableImagesScript, "Images");
					CreateTable(command, DbSQLStatements.SqlCreateTablePlansScript, "Plans");
					CreateTable(command, DbSQLStatements.SqlCreateTableApplicationSetupsScript, "ApplicationSetups");

					CreateTable(command, DbSQLStatements.SqlCreateTableBeamsScript, "Beams");
					CreateTable(command, DbSQLStatements.SqlCreateTableStubPlanScript, "StubPlans");
					CreateTable(command, DbSQLStatements.SqlCreateTableStubBeamsScript, "StubBeams");



					CreateTable(command, DbSQLStatements.SqlCreateTableDosesScript, "Doses");
					CreateTable(command, DbSQLStatements.SqlCreateTableDosePlansScript, "DosePlans");
					CreateTable(command, DbSQLStatements.SqlCreateTableDoseBeamsScript, "DoseBeams");
					CreateTable(command, DbSQLStatements.SqlCreateTableDoseStubPlansScript, "DoseStubPlans");
					CreateTable(command, DbSQLStatements.SqlCreateTableDoseStubBeamsScript, "DoseStubBeams");

					CreateTable(command, DbSQLStatements.SqlCreateTableRTImagesScript, "RTImages");
					CreateTable(command, DbSQLStatements.SqlCreateTableRTImagePlansScript, "RTImagePlans");
					CreateTable(command, DbSQLStatements.SqlCreateTableRTImageBeamsScript, "RTImageBeams");
					CreateTable(command, DbSQLStatements.SqlCreateTableRTImageStubPlansScript, "RTImageStubPlans");
					CreateTable(command, DbSQLStatements.SqlCreateTableRTImageStubBeamsScript, "RTImageStubBeams");


					CreateTable(command, DbSQLStatements.SqlCreateTableStructureSetsScript, "StructureSets");
					CreateTable(command, DbSQLStatements.SqlCreateTablePlanStrSetsScript, "PlanStrSets");
					CreateTable(command, DbSQLStatements.SqlCreateTableStubStrSetsScript, "StubStrSets");
					CreateTable(command, DbSQLStatements.SqlCreateTablePlanStubStrSetsScript, "PlanStubStrSets");

					CreateTable(command, DbSQLStatements.SqlCreateTableStrSetRefImagesScript, "StrSetRefImages");
					CreateTable(command, DbSQLStatements.SqlCreateTableStubImagesScript, "StubImages");
					CreateTable(command, DbSQLStatements.SqlCreateTableStrSetRefStubImagesScript, "StrSetRefStubImages");


					CreateTable(command, mSqlCreateTableFolders, "Folders");
					CreateTable(command, mSqlCreateTableFiles, "Files");

					// ANSI_PADDING goes back off after the tables; CreateDbIndexedViews turns it
					// on again.
					PostCreateTable(command);

					// The checksum function is created last, inside the same transaction as the
					// tables.
					CreateFunction(command, mSqlCreateFunctionChecksumString, "ufnChecksumString");
				}
				catch (Exception)
				{
					transaction.Dispose();
					throw;
				}

				transaction.Commit();
			}

			return true;
		}

		/// <summary>
		/// Creates the three views and then their indexes in one transaction; any failure disposes
		/// it, rolling back, and returns false instead of throwing. The scripts name no database,
		/// so this relies on the USE and the SET options that CreateDbTables left on this
		/// connection.
		/// </summary>
		private bool CreateDbIndexedViews()
		{
			if (DbSrvrConnectionSql == null)
			{
				return false;
			}

			using (SqlTransaction transaction = DbSrvrConnectionSql.BeginTransaction("CreateIndexedViews"))
			{
				// create command
				SqlCommand command = new SqlCommand(string.Empty, DbSrvrConnectionSql, transaction);

				//	create all views
				try
				{
					ExecuteCommand(command, mSqlCreateView2);
					ExecuteCommand(command, mSqlCreateView9);
					ExecuteCommand(command, mSqlCreateView18);

					// Indexes on views need ANSI_PADDING on, and PostCreateTable turned it off.
					ExecuteCommand(command, mSqlSetAnsiPaddingOn);
					ExecuteCommand(command, mSqlCreateViewIndexes);
				}
				catch (Exception)
				{
					transaction.Dispose();
					return false;
				}

				// commit transaction
				try
				{
					transaction.Commit();
				}
				catch (Exception)
				{
					transaction.Dispose();
					return false;
				}
			}
			return true;
		}
		/// <summary>
		/// Session options for creating the tables. They stay in effect for later commands on the
		/// same connection.
		/// </summary>
		private void PreCreateTable(SqlCommand _command)
		{
			// execute T-SQL command
			ExecuteCommand(_command, mSqlSetAnsiNulls);

			ExecuteCommand(_command, mSqlSetQuotedIdentifiers);

			ExecuteCommand(_command, mSqlSetAnsiPaddingOn);
		}

		private void PostCreateTable(SqlCommand _command)
		{
			ExecuteCommand(_command, mSqlSetAnsiPaddingOff);
		}

		/// <summary>
		/// Formats the table name into {0} with string.Format, so any literal braces in a script
		/// must be doubled.
		/// </summary>
		private void CreateTable(SqlCommand _command, string iSQLCommand, string iTableName)
		{
			// generate command string
			string command_string = string.Format(iSQLCommand, iTableName);

			// execute T-SQL command
			ExecuteCommand(_command, command_string);
		}

		/// <summary>
		/// Reusing one command keeps every statement on its transaction; only CommandText changes.
		/// </summary>
		private void ExecuteCommand(SqlCommand _command, string _command_string)
		{
			_command.CommandText = _command_string;

			_command.ExecuteNonQuery();
		}

		/// <summary>
		/// Formats the function name into the script and runs it on the command's transaction.
		/// </summary>
		private void CreateFunction(SqlCommand command, string iSQLCommand, string iFunctionName)
		{
			// generate command string
			string commandString = string.Format(iSQLCommand, iFunctionName);
			// set command text
			command.CommandText = commandString;
			// execute T-SQL command
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Same pattern as CreateFunction, for any script with one {0} placeholder.
		/// </summary>
		private void ExecuteNonQuery(SqlCommand command, string iSQLCommand, string iProcedureName)
		{
			// generate command string
			command.CommandText = string.Format(iSQLCommand, iProcedureName);
			// execute T-SQL command
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Looks up a table named DbVersion through INFORMATION_SCHEMA on the raw connection, so it
		/// sees whichever database that connection last opened.
		/// </summary>
		private bool VersionTableExists()
		{
			if (DbSrvrConnectionSql == null)
			{
				return false;
			}

			using (SqlCommand command = new SqlCommand(string.Format(@"SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES
					WHERE TABLE_NAME = @TableName"), DbSrvrConnectionSql))
			{
				command.Parameters.Add("@TableName", System.Data.SqlDbType.VarChar, -1).Value = nameof(DbVersion);

				object table_name = command.ExecuteScalar();
				return table_name != null;
			}
		}

		/// <summary>
		/// Returns 0 when the version table is missing or empty, which makes ConnectToDb migrate
		/// from 0. The existence check runs on the raw connection and the read on the given
		/// context.
		/// </summary>
		private long GetCurrentDbVersion(BLCommon.rtmedes_dbEntities _db_context)
		{

			try
			{
				if (!VersionTableExists())
				{
					return 0;
				}

				var db_version = (from version in _db_context.DbVersions
								  select version).FirstOrDefault();

				return db_version?.Version ?? 0;
			}
			catch (Exception _e)
			{
				throw _e;
			}
		}

		/// <summary>
		/// True when the database has at least one user table of any name, not one of this schema
		/// in particular; COUNT(*) comes back as an int.
		/// </summary>
		private bool DbTablesExists()
		{
			if (DbSrvrConnectionSql == null)
			{
				return false;
			}

			bool is_DbTablesExists = false;

			try
			{
				using (SqlCommand check_existing_tables_command = new SqlCommand(
					@"SELECT COUNT(*)
                      FROM  sys.objects AS sOBJ
                      WHERE sOBJ.is_ms_shipped = 0x0 AND sOBJ.type = 'U'", DbSrvrConnectionSql))
				{
					object result = check_existing_tables_command.ExecuteScalar();
					if (result != null && result is int && (int)result != 0)
					{
						is_DbTablesExists = true;
					}
				}
			}
			catch (Exception _e)
			{
				is_DbTablesExists = false;

				throw _e;
			}
			return is_DbTablesExists;
		}

		/// <summary>
		/// Looks the configured name up in sys.databases; a found row has a positive database_id. A
		/// null name throws before any query runs.
		/// </summary>
		private bool DbExists()
		{
			if (DbSrvrConnectionSql == null)
			{
				return false;
			}

			bool result = false;
			try
			{
				// create command
				using (SqlCommand command = new SqlCommand(string.Format(@"SELECT database_id FROM sys.databases WHERE Name = @DbName"), DbSrvrConnectionSql))
				{
					var db_name = DataFramework.SetupBL.GetDbName();
					if (db_name == null)
						throw new System.NullReferenceException();
					command.Parameters.Add("@DbName", System.Data.SqlDbType.VarChar, -1).Value = db_name;

					// execute T-SQL command
					object answer = command.ExecuteScalar();
					int db_id = 0;
					if (answer != null)
					{
						int.TryParse(answer.ToString(), out db_id);
					}

					result = db_id > 0;
				}
			}
			catch (Exception _e)
			{
				result = false;
				throw _e;
			}
			return result;
		}

		/// <summary>
		/// Exact, case-sensitive match on (localdb); any other server name counts as a full server.
		/// </summary>
		private bool IsLocalDB()
		{
			return DataFramework.SetupBL.GetDbSrvrName() == "(localdb)";
		}

		/// <summary>
		/// Builds the data source as server\instance, so (localdb) and inst give (localdb)\inst,
		/// with Windows authentication and MARS on. The catalog is set only when requested.
		/// </summary>
		private SqlConnectionStringBuilder GenerateConnectionStringBuilder(bool _useInitialCatalog)
		{
			var builder = new SqlConnectionStringBuilder();
			builder.DataSource = DataFramework.SetupBL.GetDbSrvrName() + "\\" + DataFramework.SetupBL.GetDbSrvrInstanceName();
			// MARS lets a query stay open while other commands run on the same connection, as in
			// RemoveObjectsNotReferencedInFileTable, which saves inside its loop.
			builder.MultipleActiveResultSets = true;
			// Implicit Unbind detaches the connection from an ambient transaction when that
			// transaction ends.
			builder.TransactionBinding = "Implicit Unbind";
			builder.IntegratedSecurity = true;
			if (_useInitialCatalog)
			{
				builder.InitialCatalog = DataFramework.SetupBL.GetDbName();
			}
			return builder;
		}

		private SqlConnectionStringBuilder GetConnectionStringBuilder(bool _useInitialCatalog)
		{
			SqlConnectionStringBuilder builder = null;

			// With a configured connection string, a request without a catalog gets the configured
			// string with its catalog cleared.
			if (DataFramework.SetupBL.DbConnectionStringDefined())
			{
				if (_useInitialCatalog)
				{
					try
					{
						builder = new SqlConnectionStringBuilder(DataFramework.SetupBL.GetDbConnectionString());
					}
					catch (Exception)
					{
						throw;
					}
				}
				else
				{
					builder = new SqlConnectionStringBuilder(DataFramework.SetupBL.GetDbConnectionString()) { InitialCatalog = string.Empty };
				}
			}
			else
			{
				builder = GenerateConnectionStringBuilder(_useInitialCatalog);
			}

			return builder;
		}

		/// <summary>
		/// Returns null only when the builder is null.
		/// </summary>
		private string GetConnectionString(bool _useInitialCatalog)
		{
			var builder = GetConnectionStringBuilder(_useInitialCatalog);
			return builder?.ConnectionString;
		}

		/// <summary>
		/// Deletes file rows whose folder's Path equals _root_folder and saves at once; Objects
		/// rows are left as they are.
		/// </summary>
		private void DeleteFilesByRootFolder(string _root_folder, BLCommon.rtmedes_dbEntities _context)
		{
			if (DataFramework == null)
			{
				return;
			}

			try
			{
				var model_files = _context.DbFiles;
				var model_folders = _context.DbFolders;

				var match_files =
							from file in model_files
							join folder in model_folders on file.RootFolderID equals folder.ID
							where folder.Path == _root_folder
							select file;

				_context.DbFiles.RemoveRange(match_files);
				_context.SaveChanges();
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Deletes every Objects row whose ID no file row references, saving once per object
		/// between the two hooks. The query stays open during those saves, which needs MARS on the
		/// connection. Throws when the processor or the context is null.
		/// </summary>
		private void RemoveObjectsNotReferencedInFileTable(BLCommon.rtmedes_dbEntities _context)
		{
			if (this.RecordProcessor == null || _context == null)
			{
				throw new NullReferenceException();
			}

			var object_table = _context.DbObjects;

			var referenced_object_ids = _context.DbFiles.Select(file => file.ObjectId).Distinct();

			var unreferenced_objects =
					from obj in object_table
					where !referenced_object_ids
							.Any(referenced_object_id => referenced_object_id == obj.ID)
					select obj;


			foreach (var object_record in unreferenced_objects)
			{
				DatabaseBLCommon.BeforeObjectDelete(object_record, _context);

				_context.DbObjects.Remove(object_record);
				_context.SaveChanges();
				DatabaseBLCommon.AfterObjectDelete(object_record, _context);
			}
		}

		/// <summary>
		/// When there are subscribers, raises OutdatedObjectsDeletionFinished with this instance as
		/// both sender and payload.
		/// </summary>
		private void NotifyInitializationFinished()
		{
			if (OutdatedObjectsDeletionFinished != null)
			{
				OutdatedObjectsDeletionFinished(this, new AddedEventArgs<IDatabaseBL>(this));
			}
		}

		/// <summary>
		/// Runs its teardown once, in ResetDb's order without the drop: recycle the cache, stop and
		/// dispose the processor, close the connection and stop a LocalDB instance. Called with
		/// false, it only sets the flag.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					this.RecordCache.Recycle();

					this.RecordProcessor.Stop();
					this.RecordProcessor.Dispose();

					CloseDbServerInstanceConnection();

					StopDbSrvrInstance();

				}
				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Maps a FolderInfo to a new folder row; Active is always true.
		/// </summary>
		BLCommon.DbFolder DbFolder(FolderInfo _folder)
		{
			return new BLCommon.DbFolder()
			{
				SymbolicName = _folder.Name,
				Path = _folder.Path,
				Active = true,
				LockedState = _folder.LockedState,
				LockedSince = _folder.LockedSince
			};
		}

		/// <summary>
		/// Journal entry for one upgrade, stamped with UTC time.
		/// </summary>
		BLCommon.DbUpgradeJournal DbUpgradeJournal(long _old_version, long _new_version)
		{
			return new BLCommon.DbUpgradeJournal()
			{
				FromVersion = _old_version,
				ToVersion = _new_version,
				UpgradedOn = DateTime.UtcNow
			};
		}

		/// <summary>
		/// The single row that SetVersion keeps in the version table.
		/// </summary>
		BLCommon.DbVersion DbVersion(long _version)
		{
			return new BLCommon.DbVersion()
			{
				Version = _version,
				ID = 0
			};
		}

		/// <summary>
		/// Signature shared by AddFolder, ModifyFolder, ModifyPath, UpdateRelativePath and the
		/// two-argument InitializeVersion, so CommonWriteDatabase can run any of them on a context.
		/// </summary>
		private delegate bool inner_call<T>(BLCommon.rtmedes_dbEntities _db, T _param);
		/// <summary>
		/// Runs _method on _db and returns its result; exceptions pass through.
		/// </summary>
		private bool CommonWriteDatabase<T>(T _param, inner_call<T> _method, BLCommon.rtmedes_dbEntities _db)
		{
			bool is_success = false;
			try
			{
				is_success = _method(_db, _param);
			}
			catch (Exception _e)
			{
				throw _e;
			}

			return is_success;
		}

		/// <summary>
		/// Adds a row only when no folder with this Path exists; a duplicate path returns false.
		/// </summary>
		bool AddFolder(BLCommon.rtmedes_dbEntities _db, FolderInfo _folder)
		{
			bool is_success = false;
			using (var db_context = GetNewWriteDataContext())
			{
				if (db_context.DbFolders.Where(record => record.Path == _folder.Path).Any() == false)
				{
					BLCommon.DbFolder record = DbFolder(_folder);
					db_context.DbFolders.Add(record);

					db_context.SaveChanges();

					is_success = true;
				}
				else
				{
					is_success = false;
				}
			}

			return is_success;
		}

		/// <summary>
		/// Matches on Path, so the path itself can't change here; only name, active flag and lock
		/// state are written. Two rows with the same path make it return false.
		/// </summary>
		bool ModifyFolder(BLCommon.rtmedes_dbEntities _db, FolderInfo _folder)
		{
			var query = _db.DbFolders.Where(record => record.Path == _folder.Path);
			var record_folder = query.FirstOrDefault();
			if (record_folder != null && query.Count() == 1)
			{
				record_folder.Path = _folder.Path;
				record_folder.SymbolicName = _folder.Name;
				record_folder.Active = true;
				record_folder.LockedState = _folder.LockedState;
				record_folder.LockedSince = _folder.LockedSince;
				_db.SaveChanges();
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns all folders when _folder_path is null, otherwise those whose Path equals it
		/// exactly.
		/// </summary>
		private IQueryable<DbFolder> GetRootFolders(BLCommon.rtmedes_dbEntities _db_context, string _folder_path = null)
		{
			if (_folder_path == null)
			{
				return from record in _db_context.DbFolders
					   select record;
			}
			else
			{
				return from record in _db_context.DbFolders
					   where record.Path == _folder_path
					   select record;
			}
		}

		/// <summary>
		/// Arguments for ModifyPath and UpdateRelativePath: root is the folder's Path, and the
		/// other two are relative file paths.
		/// </summary>
		struct PathChange
		{
			public string root;
			public string old_path;
			public string new_path;
		}
		/// <summary>
		/// Replaces the leading old_path of each matching file path with new_path: old a\b\ and new
		/// x\ turn a\b\c.dcm into x\c.dcm. Rows are read 5000 at a time in ID order, and each page
		/// is saved before the next is read.
		/// </summary>
		bool ModifyPath(BLCommon.rtmedes_dbEntities _db, PathChange _change)
		{
			long? root = (from record in _db.DbFolders
						  where record.Path == _change.root
						  select record.ID).FirstOrDefault();

			if (root != null)
			{
				string suffix;
				// Pages by ID, so rewritten records that still match are not read again.
				long last_id = 0;
				// The query captures last_id, so each pass of the loop runs it with the ID reached
				// in the previous pass.
				var query = (from record in _db.DbFiles
							 where record.RootFolderID == root
								&& record.Path.StartsWith(_change.old_path)
								&& record.ID > last_id
							 orderby record.ID
							 select record).Take(5000);
				bool something_left = false;
				// The loop stops after a pass that returned no rows, so there is always one final
				// empty read.
				do
				{
					something_left = false;

					foreach (var record in query)
					{
						something_left = true;
						last_id = record.ID;
						suffix = record.Path.Remove(0, _change.old_path.Length);
						record.Path = _change.new_path + suffix;
					}

					_db.SaveChanges();
				} while (something_left);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns false without writing when the stored version already equals _db_version; a
		/// failed write is logged and also returns false.
		/// </summary>
		private bool InitializeVersion(BLCommon.rtmedes_dbEntities _db, long _db_version)
		{
			long current_version = GetCurrentDbVersion(_db);
			if (_db_version == current_version)
			{
				return false;
			}

			try
			{
				SetVersion(_db, _db_version, true);
			}
			catch (Exception _e)
			{
				LogManager.GetLogger().Error(_e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Deletes every version row and adds one with the new version, so the table ends with a
		/// single row. With _commit_changes false, saving is left to the caller, as MigrateDb does
		/// inside its transaction.
		/// </summary>
		private void SetVersion(BLCommon.rtmedes_dbEntities _db, long _new_db_version, bool _commit_changes)
		{
			try
			{
				var version_records = _db.DbVersions.ToList();
				foreach (var version_record in version_records)
				{
					_db.DbVersions.Remove(version_record);
				}

				var new_version_record = DbVersion(_new_db_version);
				_db.DbVersions.Add(new_version_record);

				if (_commit_changes)
				{
					_db.SaveChanges();
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Rewrites whole relative paths equal to old_path, paging by ID as ModifyPath does: old
		/// a\b.dcm and new x\b.dcm change every such row under the root.
		/// </summary>
		bool UpdateRelativePath(BLCommon.rtmedes_dbEntities _db, PathChange _change)
		{
			long? root = (from record in _db.DbFolders
						  where record.Path == _change.root
						  select record.ID).FirstOrDefault();

			if (root != null)
			{
				// Pages by ID, so rewritten records that still match are not read again.
				long last_id = 0;
				var query = (from record in _db.DbFiles
							 where record.RootFolderID == root
								&& record.Path == _change.old_path
								&& record.ID > last_id
							 orderby record.ID
							 select record).Take(5000);
				bool something_left = false;
				do
				{
					something_left = false;

					foreach (var record in query)
					{
						something_left = true;
						last_id = record.ID;
						record.Path = _change.new_path;
					}

					_db.SaveChanges();
				} while (something_left);

				return true;
			}

			return false;
		}

		/// <summary>
		/// Public to read, private to write. ConnectToDb sets it true;
		/// CloseDbServerInstanceConnection sets it false.
		/// </summary>
		public bool DbConnectionInitialized
		{
			get { return mDbConnectionInitialized; }
			private set
			{
				// PropertyChanged fires only on an actual change, so repeated closes raise
				// nothing.
				if (value != mDbConnectionInitialized)
				{
					mDbConnectionInitialized = value;
					NotifyPropertyChanged();
				}
			}
		}

		/// <summary>
		/// CallerMemberName supplies the property name, here DbConnectionInitialized.
		/// </summary>
		private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Reads both auto-update flags of the database and issues ALTER DATABASE only when
		/// asynchronous statistics updates are on. The name is bracketed with any ] doubled, so a]b
		/// becomes [a]]b]; in the WHERE it is bound as a parameter instead.
		/// </summary>
		private void TurnOffAutoUpdateStats(SqlConnection _con)
		{
			string db_name = DataFramework.SetupBL.GetDbName();
			using (SqlCommand command = new SqlCommand(string.Format(@"DECLARE @AutoUpdateStatsAsync AS BIT;
			SELECT @AutoUpdateStatsAsync = 
				CASE WHEN(is_auto_update_stats_on = 0) THEN 0 
				ELSE CASE WHEN(is_auto_update_stats_async_on = 0) THEN 0 
				ELSE 1 
			END
			END
			FROM sys.databases WHERE name = @DbName
			IF(@AutoUpdateStatsAsync = 1) BEGIN
			ALTER DATABASE {0} SET AUTO_UPDATE_STATISTICS_ASYNC OFF;
			END", "[" + (db_name ?? string.Empty).Replace("]", "]]") + "]"), _con))
			{
				command.Parameters.Add("@DbName", SqlDbType.NVarChar, -1).Value = (object)db_name ?? DBNull.Value;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other sessions so the
		/// DROP in the same batch can run. The name is bracketed as in TurnOffAutoUpdateStats.
		/// </summary>
		private void DropDb(SqlConnection _con)
		{
			string db_name = DataFramework.SetupBL.GetDbName();
			using (SqlCommand command = new SqlCommand(string.Format(@"ALTER DATABASE {0} SET SINGLE_USER WITH ROLLBACK IMMEDIATE DROP DATABASE {0}",
				"[" + (db_name ?? string.Empty).Replace("]", "]]") + "]"), _con))
			{
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Yields the source in packets of _packet_size, re-running Skip and Take for each packet.
		/// A packet with items always triggers one more read, so 12000 items with size 5000 give
		/// packets of 5000, 5000, 2000 and an empty one. A packet size of zero or less yields
		/// nothing, and an error in the Any check is logged and ends enumeration.
		/// </summary>
		private IEnumerable<T> EnumerateInPackets<T>(IEnumerable<T> _enumerable_query, int _packet_size = 5000)
		{
			if (DataFramework == null)
			{
				yield break;
			}

			if (_packet_size <= 0)
			{
				yield break;
			}

			int packet_index = 0;
			bool need_next_packet = false;
			do
			{
				// The source is typed as IEnumerable, so these are the in-memory Skip and Take,
				// and each packet enumerates the source again from its start.
				var part = _enumerable_query.Skip(packet_index * _packet_size).Take(_packet_size);

				foreach (var object_record in part)
				{
					yield return object_record;
				}

				packet_index++;

				// Any enumerates part once more; it is true whenever the packet just yielded had
				// items.
				try
				{
					// prevent additional request if not need to
					need_next_packet = part.Any();
				}
				catch (Exception _e)
				{
					ILogger lgr = LogManager.GetLogger();
					if (lgr == null)
					{
						break;
					}
					lgr.Error(_e);
					break;
				}

			} while (need_next_packet);
		}

		/// <summary>
		/// Opens its own write context and runs the two-argument overload through
		/// CommonWriteDatabase.
		/// </summary>
		private bool InitializeVersion(long _new_db_version)
		{
			using (var db_context = GetNewWriteDataContext())
			{
				return CommonWriteDatabase(_new_db_version, InitializeVersion, db_context);
			}
		}

		/// <summary>
		/// One migration step, run on the shared migration context before the version is written.
		/// </summary>
		private delegate void migration(BLCommon.rtmedes_dbEntities _db);

		/// <summary>
		/// The table starts empty here, and with no entries MigrateDb only rewrites the version and
		/// adds a journal row.
		/// </summary>
		private void InitializeMigrationSteps()
		{
			mMigrationSteps = new SortedDictionary<long, migration>();
		}

		/// <summary>
		/// Keys are versions a step starts from; SortedDictionary enumerates them in ascending
		/// order.
		/// </summary>
		private SortedDictionary<long, migration> mMigrationSteps;

		/// <summary>
		/// Adds the journal row without saving; MigrateDb saves it along with the version change.
		/// </summary>
		private void AddNewDbUpgradeRecord(BLCommon.rtmedes_dbEntities _db, long _from_version, long _to_version)
		{
			var upgrade_journal_record = DbUpgradeJournal(_from_version, _to_version);
			_db.DbUpgradeJournals.Add(upgrade_journal_record);
		}

		/// <summary>
		/// Runs, in ascending order, every step whose key is at least _from_version and below
		/// _to_version. Then it sets the version and journals the change, all in one transaction
		/// committed at the end. Example: 26 to 28 runs steps 26 and 27; 30 to 28 runs none but
		/// still writes 28.
		/// </summary>
		private void MigrateDb(long _from_version, long _to_version)
		{
			if (mMigrationSteps == null)
			{
				throw new NullReferenceException();
			}

			using (var db_context = GetNewWriteDataContext())
			{
				using (var transaction = db_context.Database.BeginTransaction())
				{
					foreach (var step in mMigrationSteps)
					{
						if (step.Key >= _to_version)
						{
							break;
						}
						if (step.Key < _from_version)
						{
							continue;
						}

						// migrate to step version
						step.Value(db_context);
					}

					SetVersion(db_context, _to_version, false);
					AddNewDbUpgradeRecord(db_context, _from_version, _to_version);
					db_context.SaveChanges();
					transaction.Commit();
				}
			}
		}

		/// <summary>
		/// Wraps the SQL connection string for Entity Framework, naming SqlClient as the provider
		/// and the EntityDataModel conceptual, storage and mapping resources, looked up in any
		/// loaded assembly.
		/// </summary>
		private string GenerateEntityConnectionString(string _connection_string)
		{
			var builder = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder()
			{
				Provider = "System.Data.SqlClient",
				ProviderConnectionString = _connection_string,
				Metadata = "res://*/EntityDataModel.csdl|" +
						   "res://*/EntityDataModel.ssdl|" +
						   "res://*/EntityDataModel.msl"
			};

			return builder.ConnectionString;
		}

	}
}
