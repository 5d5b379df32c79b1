using System;
using System.Data.Entity;

namespace BLCommon
{
    /// <summary>
    /// The Entity Framework context of the program's database. Its model comes from the metadata
    /// named in the entity connection string (EntityDataModel.csdl, .ssdl and .msl, embedded in
    /// this assembly).
    /// </summary>
    [DbConfigurationType(typeof(EntityDataModelConfiguration))]
    public class rtmedes_dbEntities : DbContext
    {
        /// <summary>
        /// Opens no connection; the first query or SaveChanges does.
        /// </summary>
        public rtmedes_dbEntities(string _entity_connection_string)
            : base(_entity_connection_string)
        {
        }

        public virtual DbSet<DbObject> DbObjects { get; set; }
        public virtual DbSet<DbFile> DbFiles { get; set; }
        public virtual DbSet<DbFolder> DbFolders { get; set; }
        public virtual DbSet<DbVersion> DbVersions { get; set; }
        public virtual DbSet<DbUpgradeJournal> DbUpgradeJournals { get; set; }
        public virtual DbSet<DbPatient> DbPatients { get; set; }
        public virtual DbSet<DbSeries> DbSeries { get; set; }
        public virtual DbSet<DbFOR> DbFORs { get; set; }
        public virtual DbSet<DbImage> DbImages { get; set; }
        public virtual DbSet<DbStructureSet> DbStructureSets { get; set; }
        public virtual DbSet<DbStrSetRefImage> DbStrSetRefImages { get; set; }
        public virtual DbSet<DbStrSetRefStubImage> DbStrSetRefStubImages { get; set; }
        public virtual DbSet<DbPlan> DbPlans { get; set; }
        public virtual DbSet<DbBeam> DbBeams { get; set; }
        public virtual DbSet<DbPlanStrSet> DbPlanStrSets { get; set; }
        public virtual DbSet<DbPlanStubStrSet> DbPlanStubStrSets { get; set; }
        public virtual DbSet<DbStubStrSet> DbStubStrSets { get; set; }
        public virtual DbSet<DbStubBeam> DbStubBeams { get; set; }
        public virtual DbSet<DbDoseStubBeam> DbDoseStubBeams { get; set; }
        public virtual DbSet<DbRTImage> DbRTImages { get; set; }
        public virtual DbSet<DbRTImageBeam> DbRTImageBeams { get; set; }
        public virtual DbSet<DbRTImagePlan> DbRTImagePlans { get; set; }
        public virtual DbSet<DbRTImageStubBeam> DbRTImageStubBeams { get; set; }
        public virtual DbSet<DbRTImageStubPlan> DbRTImageStubPlans { get; set; }
        public virtual DbSet<DbApplicationSetup> DbApplicationSetups { get; set; }
        public virtual DbSet<DbStubImage> DbStubImages { get; set; }
        public virtual DbSet<DbDose> DbDoses { get; set; }
        public virtual DbSet<DbDosePlan> DbDosePlans { get; set; }
        public virtual DbSet<DbDoseBeam> DbDoseBeams { get; set; }
        public virtual DbSet<DbDoseStubPlan> DbDoseStubPlans { get; set; }
        public virtual DbSet<DbStubPlan> DbStubPlans { get; set; }

        /// <summary>
        /// Stands for the database function dbo.ufnChecksumString (SQL CHECKSUM of the text) inside
        /// LINQ to Entities queries; it has no meaning outside a query.
        /// </summary>
        [DbFunction("rtmedes_dbModel.Store", "ufnChecksumString")]
        public static int? ChecksumString(string _input)
        {
            throw new NotSupportedException("ChecksumString runs only inside a LINQ to Entities query.");
        }
    }
}
