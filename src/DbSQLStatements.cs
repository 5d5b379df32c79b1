/*
 * Holds SQL Server scripts as static string properties, one per table. Each script creates a
 * table, and the caller must put a table name in place of the {0} placeholder before running it.
 * Most content tables hang off an Objects table through a cascading foreign key. The stub tables
 * keep only a SOP instance UID. Two-column link tables join doses, RT images, plans and structure
 * sets to plans, beams, images or their stubs. Foreign keys name their target tables directly, so
 * each target must exist first: Objects, StubPlans, StubStrSets and StubImages before the tables
 * that point at them, Beams before DoseBeams and RTImageBeams, and StubBeams before its links.
 */
namespace BL
{
    // This class holds SQL statements, used by DBManager
    // It is marked as internal, to prevent access from outside of this assembly
    // Its members are static, so it can be used out of the box, without any initialization
    internal class DbSQLStatements
    {
        /// <summary>
        /// With only this private constructor and no instance members, no instance can be made
        /// outside the class. Every script is read through a static property.
        /// </summary>
        private DbSQLStatements()
        {
        }

        /// <summary>
        /// Each setup row belongs to an Objects row through PlanObjectID, and deleting that object
        /// also deletes its setups. {0} goes only into the table and index names.
        /// PK_ApplicationSetupID and FK_ApplicationSetup_Objects are fixed names, and SQL Server
        /// needs constraint names to be unique within a schema. So this script can succeed only
        /// once per schema, whatever name is substituted; the same holds for every script here with
        /// fixed constraint names.
        /// </summary>
        internal static string SqlCreateTableApplicationSetupsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						PlanObjectID BIGINT NOT NULL,
						ApplicationSetupNumber INT,
						ApplicationSetupName VARCHAR(128),
                        ApplicationSetupType VARCHAR(128),
						CONSTRAINT PK_ApplicationSetupID PRIMARY KEY (ID),
						CONSTRAINT FK_ApplicationSetup_Objects FOREIGN KEY (PlanObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_PlanObjectID NONCLUSTERED (PlanObjectID)
						);";
            }
        }

        /// <summary>
        /// BeamTechniqueType, DicomBeamType and RadiationType are NOT NULL with no default, so
        /// every insert must give all three. Deleting the owning Objects row deletes the beams, and
        /// the cascade carries on into DoseBeams and RTImageBeams only where their own keys allow
        /// it.
        /// </summary>
        internal static string SqlCreateTableBeamsScript
        {
            get
            {
                // The batch runs two statements: CREATE TABLE, then a second index keyed on
                // PlanObjectID, Number and ID that includes the other columns. A query filtering
                // on those keys can then be answered from the index alone. The second statement
                // names [dbo].[Beams] outright rather than using {0}. The index is created on that
                // table whatever name is substituted, so the batch only succeeds if a Beams table
                // exists by then.
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						PlanObjectID BIGINT NOT NULL,
						Number INT,
						Name VARCHAR(128),
						Description VARCHAR(128),
						BeamTechniqueType INT  NOT NULL,
						DicomBeamType INT NOT NULL,
						RadiationType INT NOT NULL,
						CONSTRAINT PK_BeamID PRIMARY KEY (ID),
						CONSTRAINT FK_Beams_Objects FOREIGN KEY (PlanObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_PlanObjectID NONCLUSTERED (PlanObjectID)
						);
                        CREATE NONCLUSTERED INDEX [IX_{0}_dta_index_Beams_9_965578478__K2_K3_K1_4_5_6_7_8] ON [dbo].[Beams]
                        (
	                        [PlanObjectID] ASC,
	                        [Number] ASC,
	                        [ID] ASC
                        )
                        INCLUDE ( 	[Name],
	                        [Description],
	                        [BeamTechniqueType],
	                        [DicomBeamType],
	                        [RadiationType]) WITH (SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF) ON [PRIMARY];
";
            }
        }

        /// <summary>
        /// Stub beams point at StubPlans(ID), not Objects, so StubPlans must be created first.
        /// Deleting a stub plan deletes its stub beams. That delete then spreads into DoseStubBeams
        /// and RTImageStubBeams, whose StubBeamID keys also cascade.
        /// </summary>
        internal static string SqlCreateTableStubBeamsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						StubPlanObjectID BIGINT NOT NULL,
						Number INT,
						CONSTRAINT PK_StubBeamID PRIMARY KEY (ID),
						CONSTRAINT FK_StubBeams_StubPlans FOREIGN KEY (StubPlanObjectID) REFERENCES StubPlans(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_StubPlanObjectID NONCLUSTERED (StubPlanObjectID)
						);";
            }
        }

        /// <summary>
        /// The index on FrameOfReferenceUID is not unique, so the same UID can be stored twice
        /// unless the caller checks first. The FORID columns in Images, Plans and Doses have no
        /// foreign key to this table, so their values are never checked against it. This script
        /// also has no trailing semicolon.
        /// </summary>
        internal static string SqlCreateTableFORsScript
        {
            get
            {
                return @"CREATE TABLE {0}
						( 
							ID BIGINT NOT NULL IDENTITY(1,1),
							FrameOfReferenceUID VARCHAR(128) NOT NULL,
							CONSTRAINT PK_FORID PRIMARY KEY (ID),
                            INDEX IX_{0}_FrameOfReferenceUID NONCLUSTERED (FrameOfReferenceUID)
						)";
            }
        }

        /// <summary>
        /// ObjectID ties each image to an Objects row and cascades on delete, while ID is the
        /// table's own identity. Link tables such as StrSetRefImages point at Objects(ID), not at
        /// this ID. All geometry and size columns are nullable, so a row with only some of them
        /// filled is accepted.
        /// </summary>
        internal static string SqlCreateTableImagesScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID bigint NOT NULL IDENTITY(1,1),
						ObjectID bigint NOT NULL,
						ImgColumns INT,
						ImgRows INT,
						FORID BIGINT,
						CreationDateTime DATETIME2,
						PositionX FLOAT,
						PositionY FLOAT,
						PositionZ FLOAT,
						RowX FLOAT,
						RowY FLOAT,
						RowZ FLOAT,
						ColumnX FLOAT,
						ColumnY FLOAT,
						ColumnZ FLOAT,
						PixelSpacingX FLOAT,
						PixelSpacingY FLOAT,
						SliceLocation FLOAT,
						SliceThickness FLOAT,
						CONSTRAINT PK_ImageID PRIMARY KEY (ID),
						CONSTRAINT FK_Images_Objects FOREIGN KEY (ObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_ObjectID NONCLUSTERED (ObjectID)
						);";
            }
        }

        /// <summary>
        /// The Timestamp column uses SQL Server's timestamp (rowversion) type. The server sets it
        /// and changes it on every update of the row, so inserts and updates must leave it out.
        /// </summary>
        internal static string SqlCreateTablePatientsScript
        {
            get
            {
                // The second statement names both the index and [dbo].[Patients] without {0}, so
                // it always targets that table. It is keyed on PersonID and includes ID and
                // PatientFullName. A lookup by PersonID that reads only those columns can then
                // skip the table. Unlike the composite index above it, this one leads with
                // PersonID, so it serves searches that do not give a name.
                return @"CREATE TABLE {0} (
				ID bigint NOT NULL IDENTITY(1,1),
				PatientFullName VARCHAR(128),
				PersonID VARCHAR(64),
                Birthdate DATETIME2,
                Timestamp timestamp NULL,
				CONSTRAINT PK_PatientID PRIMARY KEY (ID),
                INDEX IX_{0}_PatientFullNamePersonID NONCLUSTERED (PatientFullName, PersonID)
				);
                CREATE NONCLUSTERED INDEX[_dta_index_Patients_10_677577452__K3_1_2] ON[dbo].[Patients]
                (
                   [PersonID] ASC
                )
                INCLUDE([ID], [PatientFullName]) WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON[PRIMARY];
                ";
            }
        }

        /// <summary>
        /// BrachyTreatmentType and PlanType are NOT NULL with no default, so inserts must supply
        /// them. ExternalSubtype falls back to 0 when left out. ApprovalStatus and the three date
        /// columns may be NULL. PlanDateTime has its own index, which serves filtering or ordering
        /// by that date.
        /// </summary>
        internal static string SqlCreateTablePlansScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						ObjectID bigint NOT NULL,
						FORID BIGINT,
						Name VARCHAR(128),
						Label VARCHAR(128),
						Description VARCHAR(128),
						Intent VARCHAR(128),
						BrachyTreatmentType INT NOT NULL,
						PlanType INT NOT NULL,
                        ExternalSubtype INT NOT NULL DEFAULT 0,
						ApprovalStatus INT NULL, 
						ReviewerName VARCHAR(128),
						PlanDateTime DATETIME2,
						CreationDateTime DATETIME2,
						ReviewDateTime DATETIME2,
						CONSTRAINT PK_PlanID PRIMARY KEY (ID),
						CONSTRAINT FK_Plans_Objects FOREIGN KEY (ObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_ObjectID NONCLUSTERED (ObjectID),
                        INDEX IX_{0}_PlanDateTime NONCLUSTERED (PlanDateTime)
						);
 ";
            }
        }

        /// <summary>
        /// A stub plan row keeps only a SOP instance UID and has no link to Objects. StubBeams,
        /// DoseStubPlans and RTImageStubPlans point here through the fixed name StubPlans. The UID
        /// index is not unique, so duplicates are accepted.
        /// </summary>
        internal static string SqlCreateTableStubPlanScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						SOPInstanceUID VARCHAR(64) NOT NULL,
						CONSTRAINT PK_StubPlan PRIMARY KEY (ID),
                        INDEX IX_{0}_SOPInstanceUID NONCLUSTERED (SOPInstanceUID)
						);";
            }
        }

        /// <summary>
        /// DoseSummationType and Units become 0 when an insert leaves them out. Every other column
        /// besides ObjectID is nullable.
        /// </summary>
        internal static string SqlCreateTableDosesScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						ObjectID BIGINT NOT NULL,
						FORID BIGINT,
                        DoseType VARCHAR(64),						
                        DoseComment VARCHAR(128),
                        DoseSummationType INT NOT NULL DEFAULT 0,
                        CreationDateTime DATETIME2,
                        PositionX FLOAT,
                        PositionY FLOAT,
                        PositionZ FLOAT,
                        OrientationColumnX FLOAT,
                        OrientationColumnY FLOAT,
                        OrientationColumnZ FLOAT,
                        Columns INT,
                        Rows INT,
                        NumberOfFrames INT,
                        PixelSpacingRow FLOAT,
                        PixelSpacingColumn FLOAT,
                        DoseGridScaling FLOAT,
                        Units INT NOT NULL DEFAULT 0,
						CONSTRAINT PK_DoseID PRIMARY KEY (ID),
						CONSTRAINT FK_Doses_Objects FOREIGN KEY (ObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_ObjectID NONCLUSTERED (ObjectID)
						);";
            }
        }

        /// <summary>
        /// Both keys point at Objects and neither cascades, so an Objects row cannot be deleted
        /// while a link row here still names it. If both keys cascaded, SQL Server would see two
        /// delete paths from Objects into this table, which it rejects. The composite primary key
        /// turns away a second row with the same DoseID and PlanID.
        /// </summary>
        internal static string SqlCreateTableDosePlansScript
        {
            get
            {
                // The clustered key already sorts rows by DoseID first. So the separate DoseID
                // index repeats that leading column, and the PlanID index serves lookups from the
                // plan side.
                return @"CREATE TABLE {0}(
						DoseID BIGINT NOT NULL,
						PlanID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([DoseID], [PlanID]),
						CONSTRAINT FK_DosePlans_Objects_DoseID FOREIGN KEY (DoseID) REFERENCES Objects(ID),
						CONSTRAINT FK_DosePlans_Objects_PlanID FOREIGN KEY (PlanID) REFERENCES Objects(ID),
                        INDEX IX_{0}_PlanID NONCLUSTERED (PlanID),
                        INDEX IX_{0}_DoseID NONCLUSTERED (DoseID)
                        );
						";
            }
        }

        /// <summary>
        /// BeamID points at Beams(ID), so Beams must be created first. Beams already cascades from
        /// Objects, and DoseID points at Objects. Neither key cascades here, so deleting a dose
        /// object or a beam fails while link rows remain.
        /// </summary>
        internal static string SqlCreateTableDoseBeamsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						DoseID BIGINT NOT NULL,
						BeamID BIGINT NOT NULL,
						CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([DoseID], [BeamID]),
						CONSTRAINT FK_DoseBeams_Objects_DoseID FOREIGN KEY (DoseID) REFERENCES Objects(ID),
						CONSTRAINT FK_DoseBeams_Beams_BeamID FOREIGN KEY (BeamID) REFERENCES Beams(ID),
                        INDEX IX_{0}_DoseID NONCLUSTERED (DoseID),
                        INDEX IX_{0}_BeamID NONCLUSTERED (BeamID)
						);
                        ";
            }
        }

        /// <summary>
        /// Both keys cascade. This works because StubBeams comes down from StubPlans, not Objects,
        /// so only one delete path from Objects reaches this table. Deleting either the dose object
        /// or the stub beam removes the link. The leading newline in the script is only whitespace.
        /// </summary>
        internal static string SqlCreateTableDoseStubBeamsScript
        {
            get
            {
                return @"
                        CREATE TABLE {0}(
						DoseID BIGINT NOT NULL,
						StubBeamID BIGINT NOT NULL,
						CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([DoseID], [StubBeamID]),
						CONSTRAINT FK_DoseStubBeams_Objects_DoseID FOREIGN KEY (DoseID) REFERENCES Objects(ID)
                        ON DELETE CASCADE,
						CONSTRAINT FK_DoseStubBeams_StubBeams_StubBeamID FOREIGN KEY (StubBeamID) REFERENCES StubBeams(ID)
                        ON DELETE CASCADE,
                        INDEX IX_{0}_DoseID NONCLUSTERED (DoseID),
                        INDEX IX_{0}_StubBeamID NONCLUSTERED (StubBeamID)
						);
                        ";
            }
        }

        /// <summary>
        /// Both keys cascade, giving a single delete path from Objects and another from StubPlans.
        /// Removing a dose object or a stub plan clears its links here.
        /// </summary>
        internal static string SqlCreateTableDoseStubPlansScript
        {
            get
            {
                return @"
                        CREATE TABLE {0}(
						DoseID BIGINT NOT NULL,
						StubPlanID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([DoseID], [StubPlanID]),
                        CONSTRAINT FK_DoseStubPlans_DoseID FOREIGN KEY (DoseID) REFERENCES Objects(ID)
                        ON DELETE CASCADE,
						CONSTRAINT FK_DoseStubPlans_StubPlanID FOREIGN KEY (StubPlanID) REFERENCES StubPlans(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_DoseID NONCLUSTERED (DoseID),
                        INDEX IX_{0}_StubPlanID NONCLUSTERED (StubPlanID)
						);
                        ";
            }
        }

        /// <summary>
        /// Like Images, this table ties each row to an Objects row by ObjectID with a cascading
        /// delete. The link tables below point at Objects(ID), not at this ID. The three isocenter
        /// coordinates are nullable FLOATs.
        /// </summary>
        internal static string SqlCreateTableRTImagesScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						ObjectID BIGINT NOT NULL,
                        RTImageDescription VARCHAR(64),                  
                        RTImageLabel VARCHAR(64),  
                        RTImageType VARCHAR(64),
                        CreationDateTime DATETIME2,
                        IsocenterPositionX FLOAT,
                        IsocenterPositionY FLOAT,
                        IsocenterPositionZ FLOAT,
						CONSTRAINT PK_RTImageID PRIMARY KEY (ID),
						CONSTRAINT FK_RTImages_Objects FOREIGN KEY (ObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_ObjectID NONCLUSTERED (ObjectID)
						);";
            }
        }

        /// <summary>
        /// Same shape as DosePlans: both keys point at Objects without cascade. An RT image or plan
        /// object that is still linked here cannot be deleted until the link rows are removed.
        /// </summary>
        internal static string SqlCreateTableRTImagePlansScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						RTImageID BIGINT NOT NULL,
						PlanID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([RTImageID], [PlanID]),
						CONSTRAINT FK_RTImagePlans_Objects_RTImageID FOREIGN KEY (RTImageID) REFERENCES Objects(ID),
						CONSTRAINT FK_RTImagePlans_Objects_PlanID FOREIGN KEY (PlanID) REFERENCES Objects(ID),
                        INDEX IX_{0}_RTImageID NONCLUSTERED (RTImageID),
                        INDEX IX_{0}_PlanID NONCLUSTERED (PlanID)
						);
                        ";
            }
        }

        /// <summary>
        /// Like DoseBeams, neither key cascades. Beams must exist first, and a linked beam or RT
        /// image object cannot be deleted while rows here name it.
        /// </summary>
        internal static string SqlCreateTableRTImageBeamsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						RTImageID BIGINT NOT NULL,
						BeamID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([RTImageID], [BeamID]),
						CONSTRAINT FK_RTImageBeams_Objects_RTImageID FOREIGN KEY (RTImageID) REFERENCES Objects(ID),
						CONSTRAINT FK_RTImageBeams_Beams_BeamID FOREIGN KEY (BeamID) REFERENCES Beams(ID),
                        INDEX IX_{0}_RTImageID NONCLUSTERED (RTImageID),
                        INDEX IX_{0}_BeamID NONCLUSTERED (BeamID)
						);
                        ";
            }
        }

        /// <summary>
        /// Both keys cascade, so deleting the RT image object or the stub beam, or the stub plan
        /// above it, removes the matching links.
        /// </summary>
        internal static string SqlCreateTableRTImageStubBeamsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						RTImageID BIGINT NOT NULL,
						StubBeamID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([RTImageID], [StubBeamID]),
						CONSTRAINT FK_RTImageStubBeams_Objects_RTImageID FOREIGN KEY (RTImageID) REFERENCES Objects(ID)
                        ON DELETE CASCADE,
						CONSTRAINT FK_RTImageStubBeams_StubBeams_StubBeamID FOREIGN KEY (StubBeamID) REFERENCES StubBeams(ID)
                        ON DELETE CASCADE,
                        INDEX IX_{0}_RTImageID NONCLUSTERED (RTImageID),
                        INDEX IX_{0}_StubBeamID NONCLUSTERED (StubBeamID)
						);
                        ";
            }
        }

        /// <summary>
        /// StubPlanID points at StubPlans and RTImageID at Objects, both with cascading deletes.
        /// Either parent's removal clears the link.
        /// </summary>
        internal static string SqlCreateTableRTImageStubPlansScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						RTImageID BIGINT NOT NULL,
						StubPlanID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([RTImageID], [StubPlanID]),
						CONSTRAINT FK_RTImageStubPlans_RTImageID FOREIGN KEY (RTImageID) REFERENCES Objects(ID)
                        ON DELETE CASCADE,
						CONSTRAINT FK_RTImageStubPlans_PlanID FOREIGN KEY (StubPlanID) REFERENCES StubPlans(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_RTImageID NONCLUSTERED (RTImageID),
                        INDEX IX_{0}_StubPlanID NONCLUSTERED (StubPlanID)
						);
                        ";
            }
        }

        /// <summary>
        /// Both keys point at Objects without cascade, as in DosePlans. A plan or structure set
        /// object cannot be deleted while it is still paired here. The composite key blocks
        /// duplicate pairs.
        /// </summary>
        internal static string SqlCreateTablePlanStrSetsScript
        {
            get
            {
                return @"
                        CREATE TABLE {0}(
						PlanID BIGINT NOT NULL,
						StructureSetID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([PlanID], [StructureSetID]),
						CONSTRAINT FK_PlanStrSets_Objects_PlanID FOREIGN KEY (PlanID) REFERENCES Objects(ID),
						CONSTRAINT FK_PlanStrSets_Objects_StrSetID FOREIGN KEY (StructureSetID) REFERENCES Objects(ID),
                        INDEX IX_{0}_PlanID NONCLUSTERED (PlanID),
                        INDEX IX_{0}_StructureSetID NONCLUSTERED (StructureSetID)
						);
                        ";
            }
        }

        /// <summary>
        /// Same layout as StubPlans and StubImages: only a SOP instance UID under a non-unique
        /// index. PlanStubStrSets reaches it by the fixed name StubStrSets.
        /// </summary>
        internal static string SqlCreateTableStubStrSetsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						SOPInstanceUID VARCHAR(64) NOT NULL,
						CONSTRAINT PK_StubStrSet PRIMARY KEY (ID),
                        INDEX IX_{0}_SOPInstanceUID NONCLUSTERED (SOPInstanceUID)
						);";
            }
        }

        /// <summary>
        /// Only the stub side cascades. Deleting a stub structure set clears its links, but a plan
        /// object still linked here cannot be deleted until those rows go.
        /// </summary>
        internal static string SqlCreateTablePlanStubStrSetsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						PlanID BIGINT NOT NULL,
						StubStructureSetID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([PlanID], [StubStructureSetID]),
						CONSTRAINT FK_PlanStubStrSets_PlanID FOREIGN KEY (PlanID) REFERENCES Objects(ID),
						CONSTRAINT FK_PlanStubStrSets_StubStrSetID FOREIGN KEY (StubStructureSetID) REFERENCES StubStrSets(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_PlanID NONCLUSTERED (PlanID),
                        INDEX IX_{0}_StubStructureSetID NONCLUSTERED (StubStructureSetID)
						);
                        ";
            }
        }

        /// <summary>
        /// The table is placed in the dbo schema and its name is bracketed. Each row records one
        /// move from FromVersion to ToVersion. UpgradedOn takes the server's current date and time
        /// when an insert leaves it out.
        /// </summary>
        internal static string SqlCreateTableDbUpgradeJournalScript
        {
            get
            {
                return @"CREATE TABLE [dbo].[{0}](
						[ID] [bigint] IDENTITY(1,1) NOT NULL,
						[FromVersion] [bigint] NOT NULL,
						[ToVersion] [bigint] NOT NULL,
						[UpgradedOn] [datetime2] NOT NULL DEFAULT GETDATE(),
						PRIMARY KEY (ID))";
            }
        }

        internal static string SqlCreateTableVersionScript
        {
            get
            {
                // ID defaults to 0, and CHECK (ID = 0) lets no other value in, while the primary
                // key forbids a second 0. The first insert gets ID 0 from the default. A second
                // insert also gets 0 and breaks the primary key, and an explicit ID of 1 fails the
                // check. So the table holds at most one row, and the version can only be changed
                // by updating that row.
                return @"CREATE TABLE [dbo].[{0}](
       					[ID] [int] NOT NULL DEFAULT(0) CHECK (ID = 0), 
						Version bigint NOT NULL,
						PRIMARY KEY (ID))";
            }
        }

        /// <summary>
        /// Series rows are not tied to Objects and have no foreign keys. SeriesInstanceUID may be
        /// NULL, and its index is not unique.
        /// </summary>
        internal static string SqlCreateTableSeriesScript
        {
            get
            {
                // As in Beams and Patients, the second index is created on [dbo].[Series] by fixed
                // name. Its index name does carry {0}. It is keyed on SeriesInstanceUID and ID and
                // includes the other columns, so a lookup by UID that needs those columns can be
                // answered without reading the table.
                return @"CREATE TABLE {0} (
				ID BIGINT NOT NULL IDENTITY(1,1),
                Description VARCHAR(128),
                Name VARCHAR(128),
                SeriesDateTime DATETIME2,
				SeriesInstanceUID VARCHAR(128),
				SeriesNumber BIGINT,
				CONSTRAINT PK_SeriesID PRIMARY KEY (ID),
                INDEX IX_{0}_SeriesInstanceUID NONCLUSTERED (SeriesInstanceUID)
				);
                CREATE NONCLUSTERED INDEX [IX_{0}_dta_index_Series_9_709577566__K5_K1_2_3_4_6] ON [dbo].[Series]
                (
	                [SeriesInstanceUID] ASC,
	                [ID] ASC
                )
                INCLUDE ( 	[Description],
	                [Name],
	                [SeriesDateTime],
	                [SeriesNumber]) WITH (SORT_IN_TEMPDB = OFF, DROP_EXISTING = OFF, ONLINE = OFF) ON [PRIMARY];
                ";
            }
        }

        /// <summary>
        /// Each structure set belongs to an Objects row and is deleted with it. Description is
        /// VARCHAR(MAX), so it has no 128-character limit, unlike Name.
        /// </summary>
        internal static string SqlCreateTableStructureSetsScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						ObjectID BIGINT NOT NULL,
						CreationDateTime DATETIME2,
						StructureSetCreationDateTime DATETIME2,
						Description VARCHAR(MAX),
						Name VARCHAR(128),
						CONSTRAINT PK_StructureSetID PRIMARY KEY (ID),
						CONSTRAINT FK_StructureSets_Objects FOREIGN KEY (ObjectID) REFERENCES Objects(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_ObjectID NONCLUSTERED (ObjectID),
						);";
            }
        }

        /// <summary>
        /// Same layout as StubPlans and StubStrSets. StrSetRefStubImages reaches it by the fixed
        /// name StubImages.
        /// </summary>
        internal static string SqlCreateTableStubImagesScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						ID BIGINT NOT NULL IDENTITY(1,1),
						SOPInstanceUID VARCHAR(64) NOT NULL,
						CONSTRAINT PK_StubImage PRIMARY KEY (ID),
                        INDEX IX_{0}_SOPInstanceUID NONCLUSTERED (SOPInstanceUID)
						);";
            }
        }

        /// <summary>
        /// Both keys point at Objects without cascade. A structure set or image object still paired
        /// here cannot be deleted until these rows are removed.
        /// </summary>
        internal static string SqlCreateTableStrSetRefImagesScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						StructureSetID BIGINT NOT NULL,
						ImageID bigint NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([StructureSetID], [ImageID]),
						CONSTRAINT FK_StrSetRefImages_Objects_StrSetID FOREIGN KEY (StructureSetID) REFERENCES Objects(ID),
						CONSTRAINT FK_StrSetRefImages_Objects_ImageID FOREIGN KEY (ImageID) REFERENCES Objects(ID),
                        INDEX IX_{0}_StructureSetID NONCLUSTERED (StructureSetID),
                        INDEX IX_{0}_ImageID NONCLUSTERED (ImageID),
						);
                        ";
            }
        }

        /// <summary>
        /// Both keys cascade, one path from Objects and one from StubImages. Deleting the structure
        /// set object or the stub image removes the link rows.
        /// </summary>
        internal static string SqlCreateTableStrSetRefStubImagesScript
        {
            get
            {
                return @"CREATE TABLE {0}(
						StructureSetID BIGINT NOT NULL,
						StubImageID BIGINT NOT NULL,
                        CONSTRAINT PK_{0} PRIMARY KEY CLUSTERED ([StructureSetID], [StubImageID]),
						CONSTRAINT FK_StrSetRefStubImages_StructureSetID FOREIGN KEY (StructureSetID) REFERENCES Objects(ID)
                        ON DELETE CASCADE,
						CONSTRAINT FK_StrSetRefStubImages_StubImageID FOREIGN KEY (StubImageID) REFERENCES StubImages(ID)
						ON DELETE CASCADE,
                        INDEX IX_{0}_StructureSetID NONCLUSTERED (StructureSetID),
                        INDEX IX_{0}_StubImageID NONCLUSTERED (StubImageID),
						);
                        ";
            }
        }
    }
}
