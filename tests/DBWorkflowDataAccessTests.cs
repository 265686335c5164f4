/*
 * Exercises DBWorkflowDataAccess against job databases that TestDatabases builds from the shipped
 * schema, the three-job template and SQL added per test. The tests cover template information, job
 * definitions, the run instance, the walk from job to job, resume rules, file lists in both table
 * forms, support files, progress and the round trip of data files. StartWorkflow makes the calls
 * in the order a run needs: read the job items, create the instance from them, then create the run
 * "wf-1". SetJobStatus and NextJob both address that fixed run and application "app-1", so they
 * work only after StartWorkflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Zensaro.WorkflowFramework.Tests
{
    public class DBWorkflowDataAccessTests : TestDatabases
    {
        #region Helpers
        /// <summary>
        /// Data sources of the current form: CEL input files and CHP result files.
        /// </summary>
        private const string DataSources =
            "INSERT INTO DataSources (column_name, datasource_type, extension, optional, display_index, display_name, " +
            "display_path, lock_source, copy_to_local, primary_source, primary_results, path_option) VALUES " +
            "('CEL', 'Input', '.cel', 0, 0, 'Samples', 1, 1, 1, 1, 0, 0), " +
            "('CHP', 'Output', '.chp', 1, 1, 'Results', 0, 0, 0, 0, 1, 1);";

        /// <summary>
        /// Binds a new access object to dbFile through the single database-name parameter that
        /// Parameters builds.
        /// </summary>
        private DBWorkflowDataAccess Open(string dbFile)
        {
            DBWorkflowDataAccess access = new DBWorkflowDataAccess();
            access.Initialize(Parameters(dbFile));
            return access;
        }

        /// <summary>
        /// Creates the instance of every template job and the run "wf-1", as a workflow runner does.
        /// </summary>
        private DBWorkflowDataAccess StartWorkflow(string sql)
        {
            DBWorkflowDataAccess access = Open(MakeJobDatabase("job.db", sql));
            List<JobItem> jobItems;
            // The job items read first are the input CreateWorkflowInstance needs, so the read
            // must come before it; "app-1" given next is the application that SetJobStatus and
            // NextJob pass later.
            access.GetJobItemsForWorkflow(out jobItems);
            access.CreateWorkflowInstance("Genotyping", "Console", "app-1", jobItems);
            access.CreateWorkflow("wf-1", "Run 1");
            return access;
        }

        /// <summary>
        /// Sets only StatusValue, leaving the other JobStatus fields at their defaults, and always
        /// targets run "wf-1" of "app-1".
        /// </summary>
        private void SetJobStatus(DBWorkflowDataAccess access, string jobId, ExecutionStatus status)
        {
            JobStatus jobStatus = new JobStatus();
            jobStatus.StatusValue = status;
            access.UpdateJobStatus(jobId, "wf-1", "app-1", jobStatus);
        }

        private string NextJob(DBWorkflowDataAccess access)
        {
            Workflow workflow;
            // The instance is read again on every call so that GetNextJobToRun sees the statuses
            // written since; the helper fails the test when the call returns false.
            access.GetWorkflowInstance("wf-1", "app-1", out workflow);
            string nextJobId = null;
            Assert.True(access.GetNextJobToRun(workflow, ref nextJobId));
            return nextJobId;
        }
        #endregion

        [Fact]
        public void TemplateInformationIsReadWithTheAPTParamFile()
        {
            string dbFile = MakeJobDatabase("job.db", string.Empty);
            WorkflowDBInformation info = new WorkflowDBInformation();
            // GetWorkflowInformation reads the initialized database, while
            // GetWorkflowTemplateInformation below is given the file path on a fresh object that
            // was never initialized.
            Assert.True(Open(dbFile).GetWorkflowInformation(ref info));
            Assert.Equal("Genotyping", info.AnalysisType);
            Assert.Equal("ArrayX", info.ArrayType);
            Assert.Equal("3", info.SchemaVersion);

            WorkflowDBInformation template = new WorkflowDBInformation();
            // With true, DefaultParamFile comes back as "apt.xml", the same value as the param
            // file of job 1 in the template.
            Assert.True(new DBWorkflowDataAccess().GetWorkflowTemplateInformation(dbFile, ref template, true));
            Assert.Equal("Genotyping run", template.DisplayName);
            Assert.Equal("apt.xml", template.DefaultParamFile);
        }

        [Fact]
        public void AnEmptyInformationTableIsRefused()
        {
            string dbFile = MakeJobDatabase("job.db", "DELETE FROM Information;");
            WorkflowDBInformation info = new WorkflowDBInformation();
            // Assert.Throws needs the exact type Exception, not a subclass; the message is
            // BadInformationTable formatted with the file path.
            Exception ex = Assert.Throws<Exception>(() => new DBWorkflowDataAccess().GetWorkflowTemplateInformation(dbFile, ref info, true));
            Assert.Equal(string.Format(DBWorkflowResource.BadInformationTable, dbFile), ex.Message);
        }

        [Fact]
        public void TheActiveAnalysisIsOneOfTheSupported()
        {
            string dbFile = MakeJobDatabase("job.db", string.Empty);
            // This object is never initialized: SetActiveAnalysis and GetWorkflowInformation run
            // only after GetSupportedAnalyses was given dbFile, and the test depends on that
            // order.
            DBWorkflowDataAccess access = new DBWorkflowDataAccess();
            // The expected list matches, in order, the analysis types of the template's two
            // WorkflowConfiguration rows, C1 and C2.
            Assert.Equal(new[] { "Genotyping", "CopyNumber" }, access.GetSupportedAnalyses(dbFile));

            Assert.True(access.SetActiveAnalysis("CopyNumber"));
            WorkflowDBInformation info = new WorkflowDBInformation();
            access.GetWorkflowInformation(ref info);
            Assert.Equal("CopyNumber", info.AnalysisType);
        }

        [Fact]
        public void JobDefinitionsAndConstantsAreRead()
        {
            DBWorkflowDataAccess access = Open(MakeJobDatabase("job.db",
                "INSERT INTO PreWorkflowJobConstants VALUES ('P1', 'Check', 'Check', 'check', 'check.xml', '');"));
            List<JobItem> jobItems;
            Assert.True(access.GetJobItemsForWorkflow(out jobItems));
            // The three template jobs come back in job order, and only job 3, whose name column in
            // the template holds DeleteWorkflow, is flagged as the delete-workflow job.
            Assert.Equal(new[] { "1", "2", "3" }, jobItems.Select(j => j.JobID));
            Assert.Equal(new[] { "3" }, jobItems.Where(j => j.IsDeleteWorkflowJob).Select(j => j.JobID));
            // jobItems[1] is job 2, whose param file in the template is report.xml.
            Assert.Equal("report.xml", jobItems[1].JobParams);

            List<JobItem> preItems;
            Assert.True(access.GetPreWorkflowJobItems(out preItems));
            Assert.Equal("check", preItems.Single().ExecutableName);

            List<WorkflowConstant> constants = new List<WorkflowConstant>();
            Assert.True(access.GetWorkflowConstants(ref constants));
            // The constants keep the table's order: constants[0] is row C1 (Genotyping), whose
            // first flag is 1, and constants[1] is row C2 (CopyNumber), whose second flag is 1.
            Assert.True(constants[0].AllowProgressbar);
            Assert.True(constants[1].AllowViewResults);
            Assert.Equal("CopyNumber", constants[1].AnalysisType);
            // Job 2 holds "Report" in both of its name columns, so this check does not tell which
            // column GetJobName reads.
            Assert.Equal("Report", access.GetJobName("Report"));

            // Once the table is dropped the read fails: it returns false and a null list, not an
            // empty one.
            Execute(access.DBFileName, "DROP TABLE PreWorkflowJobConstants;");
            Assert.False(access.GetPreWorkflowJobItems(out preItems));
            Assert.Null(preItems);
        }

        [Fact]
        public void TheInstanceIsCreatedOnce()
        {
            DBWorkflowDataAccess access = StartWorkflow(string.Empty);
            string paramFile;
            // The param file of job 2 is read from the instance that StartWorkflow created.
            access.GetJobInstanceByJobId("2", out paramFile);
            Assert.Equal("report.xml", paramFile);

            // A second CreateWorkflowInstance on the same database is refused even with other
            // names and an empty job list; the message is the two resource strings joined with no
            // separator.
            Exception ex = Assert.Throws<Exception>(() => access.CreateWorkflowInstance("Again", "Console", "app-2", new List<JobItem>()));
            Assert.Equal(DBWorkflowResource.ErrorDetected + DBWorkflowResource.InstancePreviouslyCreatedError, ex.Message);
        }

        [Fact]
        public void CreateWorkflowStartsARunOrWritesNothing()
        {
            DBWorkflowDataAccess access = StartWorkflow(string.Empty);
            WorkflowStatus status;
            string workflowId;
            string applicationId;
            // After StartWorkflow the run is in the Created state, and the status read returns the
            // ids that were passed to CreateWorkflowInstance and CreateWorkflow.
            access.GetWorkflowStatus(out status, out workflowId, out applicationId);
            Assert.Equal(ExecutionStatus.Created, status.StatusValue);
            Assert.Equal("wf-1", workflowId);
            Assert.Equal("app-1", applicationId);

            // Without a configuration row the run is refused and rolled back.
            DBWorkflowDataAccess empty = Open(MakeJobDatabase("empty.db", "DELETE FROM WorkflowConfiguration;"));
            // This database never had CreateWorkflowInstance called, and all of its
            // WorkflowConfiguration rows were deleted.
            Assert.ThrowsAny<Exception>(() => empty.CreateWorkflow("wf-2", "Run 2"));
            empty.GetWorkflowStatus(out status, out workflowId, out applicationId);
            // The status read then reports Failed with an empty workflow id, so no run "wf-2" was
            // left behind.
            Assert.Equal(ExecutionStatus.Failed, status.StatusValue);
            Assert.Equal(string.Empty, workflowId);
        }

        [Fact]
        public void TheNextJobFollowsEachJobsStatus()
        {
            DBWorkflowDataAccess access = StartWorkflow(string.Empty);
            // With every job just created, the walk starts at job 1.
            Assert.Equal("1", NextJob(access));

            SetJobStatus(access, "1", ExecutionStatus.Completed);
            // Job 1 is Completed, so the walk follows its success id, 2.
            Assert.Equal("2", NextJob(access));

            SetJobStatus(access, "2", ExecutionStatus.Failed);
            // Job 2 is Failed, so the walk follows its failure id, 3, the delete job.
            Assert.Equal("3", NextJob(access));

            SetJobStatus(access, "3", ExecutionStatus.Completed);
            // Job 3 is Completed and its success id is "0"; that id comes back as it is, and the
            // call still returns true.
            Assert.Equal("0", NextJob(access));

            // A running job ends the walk with nothing to run.
            SetJobStatus(access, "1", ExecutionStatus.Running);
            Workflow workflow;
            access.GetWorkflowInstance("wf-1", "app-1", out workflow);
            string nextJobId = null;
            // The value of nextJobId is not checked once the call returns false.
            Assert.False(access.GetNextJobToRun(workflow, ref nextJobId));
        }

        [Fact]
        public void ResumeNeedsEveryFailedOrCancelledJobToAllowIt()
        {
            DBWorkflowDataAccess access = StartWorkflow(string.Empty);
            SetJobStatus(access, "1", ExecutionStatus.Failed);
            SetJobStatus(access, "3", ExecutionStatus.Cancelled);
            // Job 1 has failed and job 3 was cancelled, and neither allows resume yet.
            Assert.False(access.CanResumeWorkflow("wf-1", "app-1"));

            // UpdateAllowResume finds the job by the name in the third value of its template row,
            // APTAnalysis for job 1; resume is still refused because the cancelled job 3 does not
            // allow it.
            access.UpdateAllowResume("wf-1", "APTAnalysis", true);
            Assert.False(access.CanResumeWorkflow("wf-1", "app-1"));

            // Now every failed or cancelled job allows resume; job 2 is still Created, which does
            // not block it.
            access.UpdateAllowResume("wf-1", "DeleteWorkflow", true);
            Assert.True(access.CanResumeWorkflow("wf-1", "app-1"));
        }

        [Fact]
        public void JobDetailsFollowTheJobStatus()
        {
            DBWorkflowDataAccess access = StartWorkflow(string.Empty);
            SetJobStatus(access, "1", ExecutionStatus.Completed);
            Job job;
            // The executable, param file and description match job 1's template row, AppID matches
            // the instance, and the status is the Completed value written just before.
            access.GetJobDetails("1", "wf-1", "app-1", out job);
            Assert.Equal("app-1", job.AppID);
            Assert.Equal("apt", job.ExecutableName);
            Assert.Equal("apt.xml", job.JobParams);
            Assert.Equal("Analysis results", job.Description);
            Assert.Equal(ExecutionStatus.Completed, job.Status.StatusValue);

            // Job "9" is in neither the template nor the run; the message carries the job id and
            // the run id.
            Exception ex = Assert.Throws<Exception>(() => access.GetJobDetails("9", "wf-1", "app-1", out job));
            Assert.Equal(string.Format(DBWorkflowResource.WorkflowJobNotFound, "9", "wf-1"), ex.Message);
        }

        [Fact]
        public void TheWorkflowStatusIsStoredAsGiven()
        {
            DBWorkflowDataAccess access = StartWorkflow(string.Empty);
            WorkflowStatus status = new WorkflowStatus();
            status.StatusValue = ExecutionStatus.Completed;
            // The apostrophe and the semicolon check that such characters come back unchanged
            // after the write and the read.
            status.StatusDescription = "It's done; 100%";
            access.UpdateWorkflowStatus("wf-1", "app-1", status);

            WorkflowStatus stored;
            string workflowId;
            string applicationId;
            access.GetWorkflowStatus(out stored, out workflowId, out applicationId);
            Assert.Equal(ExecutionStatus.Completed, stored.StatusValue);
            Assert.Equal("It's done; 100%", stored.StatusDescription);
        }

        [Fact]
        public void DataFilesGiveSourceAndResultFiles()
        {
            // Taking each DataFiles row's second value as the column (CEL 0, CHP 1, as
            // display_index sets them), CEL gets a, b, a and CHP gets a, b; each expected list
            // holds every name once, with its source's extension added.
            DBWorkflowDataAccess access = Open(MakeJobDatabase("job.db", CurrentForm + DataSources +
                "INSERT INTO DataFiles VALUES (0, 0, 'a'), (0, 1, 'a'), (1, 0, 'b'), (1, 1, 'b'), (2, 0, 'a');"));
            // In this form the inserted name does not appear: the source list is the DataFiles
            // one, without ignored.cel.
            access.InsertSourcefiles(new List<string> { "ignored.cel" });
            List<string> sourceFiles;
            access.GetSourcefiles(out sourceFiles);
            Assert.Equal(new[] { "a.cel", "b.cel" }, sourceFiles);

            List<string> resultFiles = new List<string>();
            access.GetResultfiles(ref resultFiles);
            Assert.Equal(new[] { "a.chp", "b.chp" }, resultFiles);

            resultFiles = new List<string>();
            // GetResultFilesFromDataFiles gives the same two names as GetResultfiles for this
            // form.
            access.GetResultFilesFromDataFiles(ref resultFiles);
            Assert.Equal(new[] { "a.chp", "b.chp" }, resultFiles);
        }

        [Fact]
        public void OlderFilesGiveSourceAndResultFiles()
        {
            // OlderForm drops DataFiles and DataSources, so the file lists are kept in SourceFiles
            // and ResultsFiles.
            DBWorkflowDataAccess access = Open(MakeJobDatabase("job.db", OlderForm));
            // The repeated x.cel comes back only once, and the names keep the order in which they
            // first appear.
            access.InsertSourcefiles(new List<string> { "x.cel", "y.cel", "x.cel" });
            List<string> sourceFiles;
            access.GetSourcefiles(out sourceFiles);
            Assert.Equal(new[] { "x.cel", "y.cel" }, sourceFiles);

            access.InsertResultsFiles(new List<string> { "x.chp", "x.chp" });
            List<string> resultFiles = new List<string>();
            access.GetResultfiles(ref resultFiles);
            Assert.Equal(new[] { "x.chp" }, resultFiles);
        }

        [Fact]
        public void ExtensionsComeFromEitherForm()
        {
            DBWorkflowDataAccess older = Open(MakeJobDatabase("older.db", OlderForm +
                "INSERT INTO ResultsFileExtensions VALUES ('.chp', 'Analysis results'), ('.rpt', 'Report files');"));
            List<string> extensions;
            older.GetExtensions(out extensions);
            Assert.Equal(new[] { ".chp", ".rpt" }, extensions);
            // Of the ResultsFileExtensions rows, only the extension whose description matches the
            // given text is returned.
            older.GetExtensionsForJobDescription(out extensions, "Report files");
            Assert.Equal(new[] { ".rpt" }, extensions);
            // Without DataSources, the input extensions come back as an empty dictionary.
            Assert.Empty(older.GetInputFileExtensions());

            DBWorkflowDataAccess current = Open(MakeJobDatabase("current.db", CurrentForm + DataSources));
            current.GetExtensions(out extensions);
            // In this form only the Output source CHP gives a result extension, and the input map
            // is keyed by column name.
            Assert.Equal(new[] { ".chp" }, extensions);
            Assert.Equal(".cel", current.GetInputFileExtensions()["CEL"]);
            current.GetExtensionsForJobDescription(out extensions, "Analysis results");
            // With no ResultsFileExtensions table, even "Analysis results", the description of job
            // 1, gives an empty list.
            Assert.Empty(extensions);
        }

        [Fact]
        public void SupportFilesAreFoundByKey()
        {
            DBWorkflowDataAccess access = Open(MakeJobDatabase("job.db",
                "INSERT INTO SupportFiles VALUES ('qc_configuration_file', 'qc.xml'), ('naga_file', ''), ('annot_file', 'annot.csv');"));
            Dictionary<string, string> files = null;
            Assert.True(access.GetSupportFiles(ref files));
            Assert.Equal(3, files.Count);

            string fileName = "unchanged";
            // naga_file has an empty name, which counts as not found: the call returns false and
            // the ref argument keeps its value.
            Assert.False(access.GetNAGAFileName(ref fileName));
            Assert.Equal("unchanged", fileName);
            Assert.True(access.GetQCConfigurationFile(ref fileName));
            Assert.Equal("qc.xml", fileName);
            Assert.True(access.GetAnnotFileName(ref fileName));
            Assert.Equal("annot.csv", fileName);
            // The generic lookup takes the key exactly as it is stored in SupportFiles.
            Assert.True(access.GetSupportFileName(ref fileName, "qc_configuration_file"));
        }

        [Fact]
        public void JobProgressIsReadForEachJob()
        {
            Dictionary<string, JobProgress> progress = null;
            // There is one entry per template job, keyed by job id; JobOrder is the seventh value
            // of each JobConstants row, and NumSteps, StepsPerSourceFile and Rate are its last
            // three.
            Assert.True(Open(MakeJobDatabase("job.db", string.Empty)).GetJobProgress(ref progress));
            Assert.Equal(3, progress.Count);
            Assert.Equal(2, progress["2"].JobOrder);
            Assert.Equal(10, progress["1"].NumSteps);
            Assert.Equal(2, progress["1"].StepsPerSourceFile);
            Assert.Equal(1.5f, progress["2"].Rate);
        }

        [Fact]
        public void DataFilesAreWrittenAndReadBackByColumn()
        {
            // DataSources is added without CurrentForm, so the tables of both forms exist here.
            string dbFile = MakeJobDatabase("job.db", DataSources);
            DBWorkflowDataAccess access = Open(dbFile);
            List<InputColumn> columns = access.GetDataSourceColumns(dbFile);
            Assert.Equal(new[] { "CEL", "CHP" }, columns.Select(c => c.ColumnName));

            InputTable table = new InputTable();
            InputRow first = new InputRow();
            // Cells are indexed by column objects, and a cell left unset reads back as null.
            first[columns[0]] = "a";
            first[columns[1]] = "a-result";
            InputRow second = new InputRow();
            second[columns[1]] = "b-result";
            InputRow third = new InputRow();
            third[columns[0]] = "c";
            table.Rows.AddRange(new[] { first, second, third });
            // The three rows cover both columns, only CHP, and only CEL.
            Assert.True(access.SetDataFiles(table));

            // The rows read back are looked up with newly read column objects, not the ones used
            // for writing.
            List<InputColumn> readAgain = access.GetDataSourceColumns(dbFile);
            List<InputRow> rows = access.GetDataFiles(dbFile, table);
            Assert.Equal(3, rows.Count);
            Assert.Equal("a", rows[0][readAgain[0]]);
            Assert.Equal("a-result", rows[0][readAgain[1]]);
            Assert.Null(rows[1][readAgain[0]]);
            Assert.Equal("b-result", rows[1][readAgain[1]]);
            Assert.Equal("c", rows[2][readAgain[0]]);
            Assert.Null(rows[2][readAgain[1]]);

            // An insert that fails keeps the data files saved before.
            Execute(dbFile, "CREATE TRIGGER FailedInsert BEFORE INSERT ON DataFiles WHEN NEW.file_name = 'd' " +
                "BEGIN SELECT RAISE(ABORT, 'insert failed'); END;");
            // The trigger aborts only an insert whose file_name is 'd', so setting the third row's
            // CEL cell to d makes this save fail.
            third[columns[0]] = "d";
            Assert.False(access.SetDataFiles(table));
            Assert.Equal(3, access.GetDataFiles(dbFile, table).Count);

            Execute(dbFile, "DROP TABLE DataFiles; DROP TABLE DataSources;");
            // With both tables dropped, reading the columns gives an empty list instead of
            // throwing.
            Assert.Empty(access.GetDataSourceColumns(dbFile));
        }

        [Fact]
        public void ParametersAndDefaultsAreReadWhereTheirTablesExist()
        {
            // The job schema has both tables, and each gets one row.
            string dbFile = MakeJobDatabase("job.db",
                "INSERT INTO Parameters VALUES ('threshold', '0.5'); INSERT INTO WorkflowDefaults VALUES ('output', '/results');");
            DBWorkflowDataAccess access = new DBWorkflowDataAccess();
            Assert.Equal(new KeyValuePair<string, string>("threshold", "0.5"), access.GetParameters(dbFile).Single());
            Assert.Equal(new KeyValuePair<string, string>("output", "/results"), access.GetWorkflowDefaults(dbFile).Single());

            Execute(dbFile, "DROP TABLE Parameters; DROP TABLE WorkflowDefaults;");
            // Once the tables are dropped, both reads give empty results instead of failing.
            Assert.Empty(access.GetParameters(dbFile));
            Assert.Empty(access.GetWorkflowDefaults(dbFile));
        }
    }
}
