/*
 * Checks the Entity Framework model against the CREATE TABLE scripts without a database server, by
 * turning queries into SQL text with ToString. Columns parses column names out of a script, and
 * Tables maps each table to the columns it should have. One test compares the columns each DbSet
 * selects with that map. Another checks that the checksum function and two navigations translate
 * into SQL. A third checks how modality strings map to object types.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using BL;
using BLCommon;
using Xunit;

namespace BL.Tests
{
    /// <summary>
    /// The EF model is checked by the SQL it generates; no server is needed for that.
    /// </summary>
    public class DatabaseModelTests
    {
        private static rtmedes_dbEntities NewContext()
        {
            // The metadata part names the EDMX resources embedded in the assembly; the tests only
            // call ToString on queries, so the data source is never reached.
            return new rtmedes_dbEntities("metadata=res://*/EntityDataModel.csdl|res://*/EntityDataModel.ssdl|res://*/EntityDataModel.msl;"
                + "provider=System.Data.SqlClient;provider connection string=\"Data Source=(localdb)\\none;Initial Catalog=x;Integrated Security=True\"");
        }

        /// <summary>
        /// Column names of a CREATE TABLE script (items of the outer parentheses that are not constraints or indexes).
        /// </summary>
        private static IEnumerable<string> Columns(string _script)
        {
            // The first '(' in the script must open the column list; the text before it, table
            // name included, is dropped.
            string body = _script.Substring(_script.IndexOf('(') + 1);
            // The nesting depth inside the column list is counted so that parentheses and commas
            // in types such as decimal(18,2) stay inside their item.
            int depth = 0;
            var item = new System.Text.StringBuilder();
            var items = new List<string>();
            foreach (char c in body)
            {
                if (c == '(')
                {
                    depth++;
                }
                // The post-decrement tests the depth before this ')': at depth 0 it closes the
                // column list and parsing stops; a nested one only lowers the depth and then falls
                // through to be appended to the item.
                if (c == ')' && depth-- == 0)
                {
                    break;
                }
                // Only a comma at depth 0 ends an item. For example, "[ID] bigint, [V]
                // decimal(18,2), CONSTRAINT [PK] PRIMARY KEY ([ID])" gives three items.
                if (c == ',' && depth == 0)
                {
                    items.Add(item.ToString());
                    item.Clear();
                }
                else
                {
                    item.Append(c);
                }
            }
            // The last item has no comma after it, so it is added once the loop ends.
            items.Add(item.ToString());
            // Each item is reduced to its first word with the brackets stripped, so "[ID] bigint
            // NOT NULL" gives ID. Table-level CONSTRAINT, INDEX and PRIMARY KEY clauses, and empty
            // items, are dropped.
            return items.Select(i => i.Trim().Split(' ', '\t', '\r', '\n')[0].Trim('[', ']'))
                        .Where(n => n != "" && n != "CONSTRAINT" && n != "INDEX" && n != "PRIMARY");
        }

        // Table -> CREATE TABLE script, as DatabaseBLCached.CreateDbTables pairs them; its own three tables are
        // written out here (the rowversion Timestamp columns are not mapped).
        private static readonly Dictionary<string, IEnumerable<string>> Tables = new Dictionary<string, IEnumerable<string>>
        {
            ["DbVersion"] = Columns(DbSQLStatements.SqlCreateTableVersionScript),
            ["DbUpgradeJournal"] = Columns(DbSQLStatements.SqlCreateTableDbUpgradeJournalScript),
            ["Patients"] = Columns(DbSQLStatements.SqlCreateTablePatientsScript).Where(c => c != "Timestamp"),
            ["Series"] = Columns(DbSQLStatements.SqlCreateTableSeriesScript),
            ["FORs"] = Columns(DbSQLStatements.SqlCreateTableFORsScript),
            ["Images"] = Columns(DbSQLStatements.SqlCreateTableImagesScript),
            ["Plans"] = Columns(DbSQLStatements.SqlCreateTablePlansScript),
            ["ApplicationSetups"] = Columns(DbSQLStatements.SqlCreateTableApplicationSetupsScript),
            ["Beams"] = Columns(DbSQLStatements.SqlCreateTableBeamsScript),
            ["StubPlans"] = Columns(DbSQLStatements.SqlCreateTableStubPlanScript),
            ["StubBeams"] = Columns(DbSQLStatements.SqlCreateTableStubBeamsScript),
            ["Doses"] = Columns(DbSQLStatements.SqlCreateTableDosesScript),
            ["DosePlans"] = Columns(DbSQLStatements.SqlCreateTableDosePlansScript),
            ["DoseBeams"] = Columns(DbSQLStatements.SqlCreateTableDoseBeamsScript),
            ["DoseStubPlans"] = Columns(DbSQLStatements.SqlCreateTableDoseStubPlansScript),
            ["DoseStubBeams"] = Columns(DbSQLStatements.SqlCreateTableDoseStubBeamsScript),
            ["RTImages"] = Columns(DbSQLStatements.SqlCreateTableRTImagesScript),
            ["RTImagePlans"] = Columns(DbSQLStatements.SqlCreateTableRTImagePlansScript),
            ["RTImageBeams"] = Columns(DbSQLStatements.SqlCreateTableRTImageBeamsScript),
            ["RTImageStubPlans"] = Columns(DbSQLStatements.SqlCreateTableRTImageStubPlansScript),
            ["RTImageStubBeams"] = Columns(DbSQLStatements.SqlCreateTableRTImageStubBeamsScript),
            ["StructureSets"] = Columns(DbSQLStatements.SqlCreateTableStructureSetsScript),
            ["PlanStrSets"] = Columns(DbSQLStatements.SqlCreateTablePlanStrSetsScript),
            ["StubStrSets"] = Columns(DbSQLStatements.SqlCreateTableStubStrSetsScript),
            ["PlanStubStrSets"] = Columns(DbSQLStatements.SqlCreateTablePlanStubStrSetsScript),
            ["StrSetRefImages"] = Columns(DbSQLStatements.SqlCreateTableStrSetRefImagesScript),
            ["StubImages"] = Columns(DbSQLStatements.SqlCreateTableStubImagesScript),
            ["StrSetRefStubImages"] = Columns(DbSQLStatements.SqlCreateTableStrSetRefStubImagesScript),
            ["Objects"] = new[] { "ID", "SOPClassUID", "SOPInstanceUID", "Modality", "Data", "PatientID", "SeriesID" },
            ["Files"] = new[] { "ID", "RootFolderID", "Path", "PathHash", "DateTime", "RealTimeStamp", "Size", "Checksum", "ObjectId", "ParentFile" },
            ["Folders"] = new[] { "ID", "SymbolicName", "Path", "PathHash", "Active", "LockedState", "LockedSince" },
        };

        /// <summary>
        /// Uses reflection to find every DbSet&lt;&gt; property on the context. Adding or removing
        /// a set changes the count of 31 and fails here until Tables gets a matching entry.
        /// </summary>
        [Fact]
        public void EverySetQueriesItsTableWithAllColumns()
        {
            using (var context = NewContext())
            {
                var sets = typeof(rtmedes_dbEntities).GetProperties().Where(p => p.PropertyType.IsGenericType
                    && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToList();
                Assert.Equal(31, sets.Count);

                var tables_seen = new HashSet<string>();
                foreach (var set in sets)
                {
                    // ToString on a set gives the SELECT that EF generates for it, naming the
                    // table as FROM [dbo].[name] and each mapped column as [Extent1].[name].
                    string sql = set.GetValue(context).ToString();
                    // If nothing matches, the table name is the empty string, and the next
                    // assertion fails with the set name and its SQL as the message.
                    string table = Regex.Match(sql, @"FROM \[dbo\]\.\[(\w+)\]").Groups[1].Value;
                    Assert.True(Tables.ContainsKey(table), set.Name + ": " + sql);
                    // A second set mapped to the same table fails here; with 31 sets and 31
                    // entries in Tables, this makes the mapping one to one.
                    Assert.True(tables_seen.Add(table), table);
                    var columns = Regex.Matches(sql, @"\[Extent1\]\.\[(\w+)\]").Select(m => m.Groups[1].Value);
                    // Both sides are sorted, so column order is ignored, but a missing, extra or
                    // renamed column fails.
                    Assert.Equal(Tables[table].OrderBy(c => c), columns.OrderBy(c => c));
                }
            }
        }

        [Fact]
        public void ChecksumStringAndNavigationsTranslate()
        {
            using (var context = NewContext())
            {
                string path = "a\\b.dcm";
                // ChecksumString has to be translated into a call to the database function rather
                // than run in memory, and f.Folder and f.Object have to become joins on
                // RootFolderID and ObjectId.
                string sql = context.DbFiles.Where(f => rtmedes_dbEntities.ChecksumString(path) == f.PathHash && f.Folder.Path == "r")
                                            .Select(f => f.Object.Modality).ToString();
                Assert.Contains("[dbo].[ufnChecksumString](", sql);
                Assert.Matches(@"\[RootFolderID\] = \[\w+\]\.\[ID\]", sql);
                Assert.Matches(@"\[ObjectId\] = \[\w+\]\.\[ID\]", sql);

                // The dotted Include path loads each object's Files and each file's Folder, so
                // both tables must appear in the generated SQL.
                sql = context.DbObjects.Include("Files.Folder").ToString();
                Assert.Contains("[dbo].[Files]", sql);
                Assert.Contains("[dbo].[Folders]", sql);
            }
        }

        [Theory]
        [InlineData("CT", ObjectType.Image)]
        [InlineData("MR", ObjectType.Image)]
        [InlineData("RTDOSE", ObjectType.Dose)]
        [InlineData("RTPLAN", ObjectType.Plan)]
        [InlineData("RTSTRUCT", ObjectType.StructureSet)]
        [InlineData("RTIMAGE", ObjectType.RTImage)]
        [InlineData("REG", ObjectType.Unknown)]
        [InlineData(null, ObjectType.Unknown)]
        public void ModalityGivesObjectType(string _modality, ObjectType _expected)
        {
            // GetObjectType is an extension method, so calling it on a null string is allowed; the
            // null case expects Unknown rather than an exception.
            Assert.Equal(_expected, _modality.GetObjectType());
        }
    }
}
