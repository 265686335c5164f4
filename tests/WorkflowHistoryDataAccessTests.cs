/*
 * Exercises WorkflowHistoryDataAccess on a history database built for each test, with records
 * whose submit dates lie a given number of days back. The listing calls read each recorded job
 * database to fill in status, ids, analysis fields and file lists, so some records point at job
 * databases made by MakeRunDatabase, at unreadable files or at paths with no file. Lookups by
 * exact date, path rewrites, date renewal, removals and Information lookups are checked on plain
 * records whose paths need not exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Zensaro.WorkflowFramework.Tests
{
    public class WorkflowHistoryDataAccessTests : TestDatabases
    {
        #region Helpers
        private WorkflowHistoryDataAccess Open(string sql)
        {
            WorkflowHistoryDataAccess history = new WorkflowHistoryDataAccess();
            history.Initialize(Parameters(MakeHistoryDatabase(sql)));
            return history;
        }

        private WorkflowItem Record(WorkflowHistoryDataAccess history, string path, int daysAgo)
        {
            WorkflowItem item = new WorkflowItem();
            // DateTime.Now minus whole days; tests later find the record by this exact value,
            // ticks included.
            item.SubmitDate = DateTime.Now.AddDays(-daysAgo);
            item.WorkflowName = "Genotyping";
            item.WorkflowPath = path;
            item.WorkflowDisplayName = "Genotyping run";
            item.WorkflowShortName = "GT";
            // The suffix gives each record its own param file name, which the removal test uses
            // with RemoveWorkflow(string).
            item.DeleteWorkflowParamFile = path + ".delete.xml";
            history.InsertWorkflow(item);
            return item;
        }

        /// <summary>
        /// A job database with the run "wf-1" of application "app-1" and one data file row.
        /// </summary>
        private string MakeRunDatabase(string name)
        {
            // DataSources gets only a column name, a type and an extension; DataFiles then holds
            // s1 under CEL and r1 under CHP.
            string dbFile = MakeJobDatabase(name, CurrentForm +
                "INSERT INTO DataSources (column_name, datasource_type, extension) VALUES ('CEL', 'Input', '.cel'), ('CHP', 'Output', '.chp');" +
                "INSERT INTO DataFiles VALUES (0, 0, 's1'), (0, 1, 'r1');");
            // The same order as StartWorkflow in the other tests, which gives the listings a
            // Created status and both ids.
            DBWorkflowDataAccess access = new DBWorkflowDataAccess();
            access.Initialize(Parameters(dbFile));
            List<JobItem> jobItems;
            access.GetJobItemsForWorkflow(out jobItems);
            access.CreateWorkflowInstance("Genotyping", "Console", "app-1", jobItems);
            access.CreateWorkflow("wf-1", "Run 1");
            return dbFile;
        }

        private string MakeUnreadableDatabase(string name)
        {
            string fileName = Path.Combine(Folder, name);
            // The file exists but holds plain text, so the failure comes from reading it as a
            // database, not from a missing file.
            File.WriteAllText(fileName, "not a database");
            return fileName;
        }
        #endregion

        [Fact]
        public void ARecordIsFoundByItsSubmitDate()
        {
            WorkflowHistoryDataAccess history = Open(string.Empty);
            WorkflowItem item = Record(history, "/jobs/a.db", 0);

            WorkflowItem found = history.GetWorkflowBySubmitDate(item.SubmitDate);
            Assert.Equal(item.SubmitDate, found.SubmitDate);
            Assert.Equal("/jobs/a.db", found.WorkflowPath);
            Assert.Equal("Genotyping run", found.WorkflowDisplayName);
            Assert.Equal("GT", found.WorkflowShortName);
            Assert.Equal("/jobs/a.db.delete.xml", found.DeleteWorkflowParamFile);

            // Lookup by DateTime needs an exact match: one tick later finds nothing, and the call
            // throws with WorkflowErr.
            Exception ex = Assert.Throws<Exception>(() => history.GetWorkflowBySubmitDate(item.SubmitDate.AddTicks(1)));
            Assert.Equal(DBWorkflowResource.WorkflowErr, ex.Message);
        }

        [Fact]
        public void ListsCarryEachJobDatabasesStatusAndFiles()
        {
            WorkflowHistoryDataAccess history = Open(string.Empty);
            Record(history, MakeRunDatabase("recent.db"), 1);
            Record(history, MakeRunDatabase("old.db"), 10);

            // With 7 days, the record from 1 day back is in the submit list and the one from 10
            // days back is in the delete list.
            WorkflowItem recent = history.GetWorkflowBySubmitDate(7).Single();
            Assert.Equal(ExecutionStatus.Created, recent.WorkflowStatus.StatusValue);
            Assert.Equal("wf-1", recent.WorkflowID);
            Assert.Equal("app-1", recent.ApplicationID);
            Assert.Equal("Genotyping", recent.AnalysisType);
            Assert.Equal("ArrayX", recent.ArrayType);
            // AnalysisTypeDescription equals the display_name in Information, not the analysis
            // type.
            Assert.Equal("Genotyping run", recent.AnalysisTypeDescription);
            Assert.Equal(new[] { "s1.cel" }, recent.Sourcefiles);
            Assert.Equal(new[] { "r1.chp" }, recent.Resultfiles);
            // ResultCount counts the single result file, r1.chp.
            Assert.Equal(1, recent.ResultCount);

            WorkflowItem old = history.GetWorkflowByDeleteDate(7).Single();
            Assert.EndsWith("old.db", old.WorkflowPath);
            Assert.Equal("wf-1", old.WorkflowID);

            List<WorkflowItem> all = history.GetAllWorkflowHistoryItems();
            Assert.Equal(2, all.Count);
            // The full list also reads each job database, so both records carry the Created
            // status.
            Assert.All(all, item => Assert.Equal(ExecutionStatus.Created, item.WorkflowStatus.StatusValue));
        }

        [Fact]
        public void MissingOrUnreadableJobDatabasesAreSkippedOrRefused()
        {
            WorkflowHistoryDataAccess history = Open(string.Empty);
            Record(history, MakeUnreadableDatabase("recent.db"), 1);
            Record(history, Path.Combine(Folder, "missing.db"), 2);
            Record(history, Path.Combine(Folder, "gone.db"), 10);
            // Both records newer than 7 days are left out: one file cannot be read and the other
            // does not exist.
            Assert.Empty(history.GetWorkflowBySubmitDate(7));

            WorkflowItem gone = history.GetWorkflowByDeleteDate(7).Single();
            // In the delete list a missing job database is kept, only without a status.
            Assert.Null(gone.WorkflowStatus);

            Record(history, MakeUnreadableDatabase("old.db"), 20);
            // An unreadable file in the delete list throws instead of being skipped.
            Assert.ThrowsAny<Exception>(() => history.GetWorkflowByDeleteDate(7));
        }

        [Fact]
        public void PathsMoveAndDatesRenew()
        {
            WorkflowHistoryDataAccess history = Open(string.Empty);
            WorkflowItem moved = Record(history, "/old/jobs/a.db", 1);
            WorkflowItem other = Record(history, "/other/old/jobs/b.db", 2);
            // Only paths that begin with the old prefix change; the same text further inside
            // another path stays as it is.
            history.UpdateWorkflowPath("/old/jobs", "/new/jobs");
            Assert.Equal("/new/jobs/a.db", history.GetWorkflowBySubmitDate(moved.SubmitDate).WorkflowPath);
            Assert.Equal("/other/old/jobs/b.db", history.GetWorkflowBySubmitDate(other.SubmitDate).WorkflowPath);

            other.WorkflowPath = "/archive/b.db";
            // This overload writes the item's new path into its record.
            history.UpdateWorkflowPath(other);
            Assert.Equal("/archive/b.db", history.GetWorkflowBySubmitDate(other.SubmitDate).WorkflowPath);

            DateTime before = DateTime.Now;
            // The submit date becomes the current time, so the old date no longer finds the record
            // and the new date is not earlier than before.
            history.UpdateWorkflowDate(other);
            Assert.Throws<Exception>(() => history.GetWorkflowBySubmitDate(other.SubmitDate));
            Assert.True(history.GetAllWorkflowHistoryItems().Single(i => i.WorkflowPath == "/archive/b.db").SubmitDate >= before);
        }

        [Fact]
        public void WorkflowsAreRemovedByAgeDateOrParamFile()
        {
            WorkflowHistoryDataAccess history = Open(string.Empty);
            WorkflowItem byDate = Record(history, "/jobs/a.db", 1);
            Record(history, "/jobs/b.db", 2);
            Record(history, "/jobs/c.db", 3);
            Record(history, "/jobs/old.db", 10);

            // Age 7 removes only the record from 10 days back; the next two calls remove one
            // record each, by exact submit date and by delete param file.
            history.DeleteWorkflow(7);
            history.RemoveWorkflow(byDate.SubmitDate);
            history.RemoveWorkflow("/jobs/b.db.delete.xml");
            Assert.Equal("/jobs/c.db", history.GetAllWorkflowHistoryItems().Single().WorkflowPath);
        }

        [Fact]
        public void InformationValuesAreFoundByTheirKey()
        {
            WorkflowHistoryDataAccess history = Open("INSERT INTO Information VALUES ('DataPath', '/data'), ('Path', '/local');");
            Assert.Equal("/data", history.GetInformationValue("DataPath"));
            Assert.Equal("/local", history.GetInformationValue("Path"));

            // A missing key throws with this fixed message instead of returning a value.
            Exception ex = Assert.Throws<Exception>(() => history.GetInformationValue("Owner"));
            Assert.Equal("Parameter not found.", ex.Message);
        }
    }
}
