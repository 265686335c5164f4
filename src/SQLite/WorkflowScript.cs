/*
 * Wraps a workflow job database in SQL queries run through the base class's parameterized helpers.
 * The queries cover template reads (Information, WorkflowConfiguration, JobConstants and the
 * key/value tables), run records (WorkflowInstance, WorkflowRuns, JobRuns, JobInstances) and data
 * file lists. The queries use the connection that the base class's Open sets up, and they join any
 * transaction begun there. A data file points to its column through a computed datasource_id, the
 * column's position in DataSources rowid order, so inserts and reads agree only while that order
 * holds.
 */
using System.Collections.Generic;
using System.Data;

namespace Zensaro.Data.SQLite
{
    /// <summary>
    /// The queries on a workflow job database (see Schema/WorkflowJob.sql).
    /// </summary>
    public class WorkflowScript : SQLiteDatabase
    {
        #region Members
        // Members
        /// <summary>
        /// A data source's datasource_id: its 0-based position in rowid order.
        /// </summary>
        private const string DataSourceId = "(SELECT COUNT(*) FROM DataSources p WHERE p.rowid < s.rowid)";
        #endregion

        #region Template
        public DataTable GetWFTemplateInformation()
        {
            // In the example template these rows are analysis_type, array_type, display_name and
            // schema_version.
            return GetDataTable("SELECT key, value FROM Information");
        }

        /// <summary>
        /// The active analysis is the template's analysis_type.
        /// </summary>
        public void SetActiveAnalysis(string activeAnalysis)
        {
            // INSERT OR REPLACE replaces an existing analysis_type row only when the schema makes
            // key unique; otherwise a second row is added.
            ExecuteNonQuery("INSERT OR REPLACE INTO Information (key, value) VALUES ('analysis_type', @p0)", activeAnalysis);
        }

        public List<string> GetSupportedAnalyses()
        {
            List<string> analyses = new List<string>();

            foreach (DataRow dr in GetDataTable("SELECT workflow_type FROM WorkflowConfiguration").Rows)
            {
                // Gives one entry per configuration row in the order SQLite returns them, and an
                // empty list when there are none; a NULL becomes an empty string through ToString.
                analyses.Add(dr["workflow_type"].ToString());
            }

            return analyses;
        }

        public DataTable GetWorkflowConfiguration()
        {
            // Every configuration row's priority is returned, so the caller decides which one to
            // use.
            return GetDataTable("SELECT default_priority FROM WorkflowConfiguration");
        }

        public DataTable GetWorkflowConstants()
        {
            return GetDataTable("SELECT config_id, workflow_type, allow_progressbar, allow_viewresults FROM WorkflowConfiguration");
        }

        public DataTable GetJobConstants()
        {
            // Sorted by job_order, so the rows come in run order; the example template gives jobs
            // 1, 2, 3.
            return GetDataTable("SELECT job_id, default_param_file, executable_name, job_type, job_name, delete_workflow_job_id " +
                "FROM JobConstants ORDER BY job_order");
        }

        public DataTable GetPreWorkflowJobConstants()
        {
            // No ORDER BY, so the row order is whatever SQLite returns.
            return GetDataTable("SELECT job_id, default_param_file, executable_name, job_type, job_name, delete_workflow_job_id " +
                "FROM PreWorkflowJobConstants");
        }

        public DataTable GetJobsForNewWorkflowRun()
        {
            return GetDataTable("SELECT job_id, job_order FROM JobConstants ORDER BY job_order");
        }

        public string GetDefaultParamFile(string jobType)
        {
            string paramFile = string.Empty;
            // ExecuteScalar returns null when no row matches, and GetDbString then keeps the empty
            // string, so an unknown job type yields "" instead of an error. For example, "Report"
            // yields "report.xml". When several rows match, the first row's value is used.
            GetDbString(ExecuteScalar("SELECT default_param_file FROM JobConstants WHERE job_type = @p0", jobType), ref paramFile);
            return paramFile;
        }

        public string GetJobName(string jobType)
        {
            string jobName = string.Empty;
            // Same lookup as above; in the example, the job type "DeleteWorkflow" yields "Delete".
            GetDbString(ExecuteScalar("SELECT job_name FROM JobConstants WHERE job_type = @p0", jobType), ref jobName);
            return jobName;
        }

        public DataTable GetJobProgress()
        {
            return GetDataTable("SELECT job_id, job_order, num_steps, steps_per_source_file, rate FROM JobConstants ORDER BY job_order");
        }

        public DataTable GetSupportFiles()
        {
            return GetDataTable("SELECT key, value FROM SupportFiles");
        }

        public DataTable GetParameters()
        {
            return GetDataTable("SELECT key, value FROM Parameters");
        }

        public DataTable GetWorkflowDefaults()
        {
            return GetDataTable("SELECT key, value FROM WorkflowDefaults");
        }
        #endregion

        #region Instance and runs
        public DataTable GetWorkflowInstance()
        {
            // The table is read unfiltered, so every instance row is returned.
            return GetDataTable("SELECT workflow_instance_id, workflow_name, calling_app_name, calling_app_id FROM WorkflowInstance");
        }

        public DataTable GetWorkflowCallingInstance()
        {
            return GetDataTable("SELECT calling_app_id FROM WorkflowInstance");
        }

        public void CreateWorkflowInstanceRecord(string instanceId, string workflowName, string applicationName, string applicationId)
        {
            ExecuteNonQuery("INSERT INTO WorkflowInstance (workflow_instance_id, workflow_name, calling_app_name, calling_app_id) " +
                "VALUES (@p0, @p1, @p2, @p3)", instanceId, workflowName, applicationName, applicationId);
        }

        public void CreateJobInstanceRecord(string jobId, string executableName, string paramFile)
        {
            // The param file is keyed by job id and read back by GetJobInstanceByJobId and by the
            // LEFT JOIN in GetJobByWorkflowAndJobId.
            ExecuteNonQuery("INSERT INTO JobInstances (job_id, executable_name, param_file) VALUES (@p0, @p1, @p2)",
                jobId, executableName, paramFile);
        }

        public DataTable GetJobInstanceByJobId(string jobId)
        {
            return GetDataTable("SELECT param_file FROM JobInstances WHERE job_id = @p0", jobId);
        }

        public void CreateWorkflowRunsRecord(string workflowId, string displayName, int priority, string status)
        {
            // The status is stored as text; execution states are kept by name, for example
            // "Created".
            ExecuteNonQuery("INSERT INTO WorkflowRuns (workflow_id, display_name, priority, status) VALUES (@p0, @p1, @p2, @p3)",
                workflowId, displayName, priority, status);
        }

        public void CreateJobRunsRecords(string workflowId, string jobId, int jobOrder, string status)
        {
            // Adds one row for one job of a run; its job_order sets the order in which
            // GetWorkflowJobRuns returns the jobs.
            ExecuteNonQuery("INSERT INTO JobRuns (workflow_id, job_id, job_order, status) VALUES (@p0, @p1, @p2, @p3)",
                workflowId, jobId, jobOrder, status);
        }

        public DataTable GetWorkflowStatus()
        {
            return GetDataTable("SELECT workflow_id, status, status_text FROM WorkflowRuns");
        }

        public void UpdateWorkflowStatus(string workflowId, string status, string statusText)
        {
            // When the workflowId is unknown, no row matches and nothing fails; the affected-row
            // count is discarded.
            ExecuteNonQuery("UPDATE WorkflowRuns SET status = @p1, status_text = @p2 WHERE workflow_id = @p0",
                workflowId, status, statusText);
        }

        /// <summary>
        /// Each job of a run with its status and the jobs its success, failure and cancel lead to.
        /// </summary>
        public DataTable GetWorkflowJobRuns(string workflowId)
        {
            // The inner join drops any run job whose job_id has no JobConstants row. In the
            // example, job 1 reads success '2', failure '3' and cancel '3'.
            return GetDataTable("SELECT r.job_id, r.status, r.allow_resume, c.success_job_id, c.failure_job_id, c.cancel_job_id " +
                "FROM JobRuns r JOIN JobConstants c ON c.job_id = r.job_id WHERE r.workflow_id = @p0 ORDER BY r.job_order",
                workflowId);
        }

        public DataTable GetJobByWorkflowAndJobId(string workflowId, string jobId)
        {
            // The subquery repeats calling_app_id on each row: it is NULL when there is no
            // instance row, and with several instance rows SQLite takes one of them. The LEFT JOIN
            // keeps the job when it has no JobInstances row, leaving executable_name and
            // param_file NULL.
            return GetDataTable("SELECT (SELECT calling_app_id FROM WorkflowInstance) AS calling_app_id, i.executable_name, " +
                "i.param_file, c.description, r.status FROM JobRuns r JOIN JobConstants c ON c.job_id = r.job_id " +
                "LEFT JOIN JobInstances i ON i.job_id = r.job_id WHERE r.workflow_id = @p0 AND r.job_id = @p1",
                workflowId, jobId);
        }

        public void UpdateJobStatus(string workflowId, string jobId, string status, string statusText)
        {
            ExecuteNonQuery("UPDATE JobRuns SET status = @p2, status_text = @p3 WHERE workflow_id = @p0 AND job_id = @p1",
                workflowId, jobId, status, statusText);
        }

        public void UpdateAllowResume(string workflowId, string jobType, bool allowResume)
        {
            // Sets the flag on every job of the run that has the given job type; the bool is bound
            // as the integer 1 or 0.
            ExecuteNonQuery("UPDATE JobRuns SET allow_resume = @p2 WHERE workflow_id = @p0 " +
                "AND job_id IN (SELECT job_id FROM JobConstants WHERE job_type = @p1)", workflowId, jobType, allowResume);
        }

        /// <summary>
        /// Values reach the database as parameters, which carry every character, so the text is
        /// left as it is. False for no text.
        /// </summary>
        public bool FixInvalidDBCharacters(ref string value)
        {
            // The text is never changed; null gives false, and any other value, including an empty
            // string, gives true.
            return value != null;
        }
        #endregion

        #region Data files
        /// <summary>
        /// The data source columns in rowid order, or null when the file has no DataSources table.
        /// </summary>
        public DataTable GetDataSourceInformation()
        {
            // The table is checked in sqlite_master, so a file without DataSources gives null
            // instead of a query error, and callers must check for null.
            if (!TableExists("DataSources"))
            {
                return null;
            }

            // Sorted by rowid, the same order in which DataSourceId numbers the columns.
            return GetDataTable("SELECT * FROM DataSources ORDER BY rowid");
        }

        public void ClearDataFiles()
        {
            // Deletes the data files of every row, with no filter.
            ExecuteNonQuery("DELETE FROM DataFiles");
        }

        public void InsertDataFile(int row, string columnName, string value)
        {
            // The datasource_id is the column's rowid position: with columns A, B, C, column B
            // gets 1. An unknown column name matches no row, so nothing is inserted and no error
            // occurs.
            ExecuteNonQuery("INSERT INTO DataFiles (row, datasource_id, file_name) SELECT @p0, " + DataSourceId +
                ", @p2 FROM DataSources s WHERE s.column_name = @p1", row, columnName, value);
        }

        public DataTable GetDataFiles()
        {
            // Sorted by row first and then by column position within each row.
            return GetDataTable("SELECT row, datasource_id, file_name FROM DataFiles ORDER BY row, datasource_id");
        }

        public DataTable GetSourceFilesFromDataFiles()
        {
            // "Input" and "Output" are the stored datasource_type values, spelled like the
            // ColumnType members.
            return GetDataFilesOfType("Input");
        }

        public DataTable GetResultsFilesFromDataFiles()
        {
            return GetDataFilesOfType("Output");
        }

        public DataTable GetResultsFileExtensionsFromDataSources()
        {
            return GetDataTable("SELECT extension FROM DataSources WHERE datasource_type = 'Output' ORDER BY rowid");
        }

        public DataTable GetInputFileExtensionsFromDataSources()
        {
            return GetDataTable("SELECT column_name, extension FROM DataSources WHERE datasource_type = 'Input' ORDER BY rowid");
        }

        public void InsertSourcefiles(string fileName)
        {
            ExecuteNonQuery("INSERT INTO SourceFiles (file_name) VALUES (@p0)", fileName);
        }

        public DataTable GetSourcefiles()
        {
            return GetDataTable("SELECT file_name FROM SourceFiles");
        }

        public void InsertResultsFiles(string fileName)
        {
            ExecuteNonQuery("INSERT INTO ResultsFiles (file_name) VALUES (@p0)", fileName);
        }

        public DataTable GetResultfiles()
        {
            return GetDataTable("SELECT file_name FROM ResultsFiles");
        }

        public DataTable GetResultsFileExtensions()
        {
            return GetDataTable("SELECT extension, description FROM ResultsFileExtensions");
        }

        /// <summary>
        /// The data files of the columns of one datasource_type, each with its column's extensions.
        /// </summary>
        private DataTable GetDataFilesOfType(string dataSourceType)
        {
            // The join computes each column's position again for every DataSources row, so
            // DataSources must keep its rows and their order while DataFiles rows exist. Removing
            // a column would shift the ids of all later columns.
            return GetDataTable("SELECT f.file_name, s.extension FROM DataFiles f JOIN DataSources s ON f.datasource_id = " +
                DataSourceId + " WHERE s.datasource_type = @p0 ORDER BY f.row, f.datasource_id", dataSourceType);
        }
        #endregion
    }
}
