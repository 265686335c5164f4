/*
 * Sets up two SQLite databases in one folder from the schema scripts in the Schema folder next to
 * the program: a job database holding a three-job template, and an empty history database. It then
 * drives DBWorkflowDataAccess through one run in the order a runner needs: initialize, read the
 * template and its job items, create the instance and a workflow, get the next job, complete it,
 * and get the next job again. It also updates the workflow status. Finally it records the run
 * through WorkflowHistoryDataAccess, reusing the template information and job items read earlier,
 * and lists the submissions of the last seven days.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Zensaro.WorkflowFramework.Example
{
    /// <summary>
    /// Runs a workflow through the library as a workflow runner would, and records it in the
    /// history database. Usage: dotnet run --project example [folder]
    /// </summary>
    public class Program
    {
        #region Members
        /// <summary>
        /// The template: job 1 leads to job 2 on success and to the delete job 3 otherwise.
        /// </summary>
        private const string Template =
            "INSERT INTO Information VALUES ('analysis_type', 'Genotyping'), ('array_type', 'ArrayX'), " +
            "('display_name', 'Genotyping analysis'), ('schema_version', '3');" +
            "INSERT INTO WorkflowConfiguration VALUES ('C1', 'Genotyping', 5, 1, 1);" +
            "INSERT INTO JobConstants (job_id, job_name, job_type, description, executable_name, default_param_file, " +
            "job_order, success_job_id, failure_job_id, cancel_job_id, delete_workflow_job_id) VALUES " +
            "('1', 'Analysis', 'APTAnalysis', 'Analysis results', 'apt-genotype', 'analysis.xml', 1, '2', '3', '3', '3'), " +
            "('2', 'Report', 'Report', 'Report files', 'report', 'report.xml', 2, '0', '3', '3', '3'), " +
            "('3', 'Delete', 'DeleteWorkflow', 'Cleanup', 'delete-workflow', 'delete.xml', 3, '0', '0', '0', '3');";
        #endregion

        #region Public Methods
        public static void Main(string[] args)
        {
            // With no argument the folder is a new temporary directory named by a GUID, so each
            // run starts empty. A folder that is given is reused, and MakeDatabase deletes its old
            // database files.
            string folder = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "workflow-example-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // Only the job database receives the template rows; the history database gets its
            // schema alone, since the empty string adds no statements.
            string jobDatabase = MakeDatabase(Path.Combine(folder, "workflow.db"), "WorkflowJob.sql", Template);
            string historyDatabase = MakeDatabase(Path.Combine(folder, "history.db"), "WorkflowHistory.sql", string.Empty);
            Console.WriteLine("Databases in " + folder);

            DBWorkflowDataAccess workflow = new DBWorkflowDataAccess();
            workflow.Initialize(Parameters(jobDatabase));
            Console.WriteLine("Initialize: " + workflow.Initialized);

            WorkflowDBInformation info = new WorkflowDBInformation();
            workflow.GetWorkflowTemplateInformation(jobDatabase, ref info, true);
            Console.WriteLine("GetWorkflowTemplateInformation: {0} ({1}, {2}), param file {3}",
                info.DisplayName, info.AnalysisType, info.ArrayType, info.DefaultParamFile);

            List<JobItem> jobItems;
            workflow.GetJobItemsForWorkflow(out jobItems);
            Console.WriteLine("GetJobItemsForWorkflow: " + string.Join(", ", jobItems.Select(j => j.JobID + " " + j.JobName)));

            // The job items read just above are handed to instance creation.
            Console.WriteLine("CreateWorkflowInstance: " + workflow.CreateWorkflowInstance("Genotyping", "Example", "example-1", jobItems));

            WorkflowStatus status;
            string workflowId;
            string applicationId;
            // The applicationId read here is passed on to UpdateJobStatus and UpdateWorkflowStatus
            // below. The status object is reused at the workflow status update.
            workflow.GetWorkflowStatus(out status, out workflowId, out applicationId);
            Console.WriteLine("GetWorkflowStatus: {0}, workflow '{1}', application {2}", status.StatusValue, workflowId, applicationId);

            // The workflow id returned by GetWorkflowStatus is replaced by a new GUID, and every
            // call below works on this new run.
            workflowId = Guid.NewGuid().ToString();
            workflow.CreateWorkflow(workflowId, "Genotyping run");
            Console.WriteLine("CreateWorkflow: " + workflowId);

            // In the template, job 1 leads to job 2 on success and to the delete job 3 on failure
            // or cancel.
            string nextJobId = NextJob(workflow, workflowId);
            Console.WriteLine("GetNextJobToRun: " + nextJobId);

            JobStatus jobStatus = new JobStatus();
            jobStatus.StatusValue = ExecutionStatus.Completed;
            // Marks the job returned above as completed, so the next call to NextJob works from
            // that status.
            workflow.UpdateJobStatus(nextJobId, workflowId, applicationId, jobStatus);
            Console.WriteLine("UpdateJobStatus: job {0} {1}", nextJobId, jobStatus.StatusValue);

            Console.WriteLine("GetNextJobToRun: " + NextJob(workflow, workflowId));

            // The fields of the status read earlier are overwritten before it is written back for
            // the new run.
            status.StatusValue = ExecutionStatus.Running;
            status.StatusDescription = "Report running";
            workflow.UpdateWorkflowStatus(workflowId, applicationId, status);
            Console.WriteLine("UpdateWorkflowStatus: {0}, {1}", status.StatusValue, status.StatusDescription);

            WorkflowHistoryDataAccess history = new WorkflowHistoryDataAccess();
            history.Initialize(Parameters(historyDatabase));
            Console.WriteLine("Initialize: " + history.DBFileName);

            WorkflowItem item = new WorkflowItem();
            // The current time lies inside the seven-day window queried below.
            item.SubmitDate = DateTime.Now;
            item.WorkflowName = "Genotyping";
            item.WorkflowPath = jobDatabase;
            item.WorkflowDisplayName = info.DisplayName;
            item.WorkflowShortName = "GT";
            // Single throws unless exactly one job item is flagged as the delete job; in this
            // template that is job 3. Its params are stored as the record's delete-workflow value.
            item.DeleteWorkflowParamFile = jobItems.Single(j => j.IsDeleteWorkflowJob).JobParams;
            history.InsertWorkflow(item);
            Console.WriteLine("InsertWorkflow: " + item.SubmitDate.ToString("o"));

            // The argument 7 is the number of days back to include.
            foreach (WorkflowItem submitted in history.GetWorkflowBySubmitDate(7))
            {
                Console.WriteLine("GetWorkflowBySubmitDate(7): {0} {1}, {2} ({3}), workflow {4}, application {5}",
                    submitted.SubmitDate.ToString("o"), submitted.WorkflowName, submitted.WorkflowStatus.StatusValue,
                    submitted.WorkflowStatus.StatusDescription, submitted.WorkflowID, submitted.ApplicationID);
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Makes a database from a shipped schema, then the given rows.
        /// </summary>
        private static string MakeDatabase(string fileName, string schemaFile, string rows)
        {
            // Removes a file left by an earlier run, so the schema script runs against a new,
            // empty database; a missing file raises no error.
            File.Delete(fileName);

            // With pooling off, disposing the connection closes the file handle instead of keeping
            // it in a pool.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + fileName + ";Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                // The schema and the rows run as one multi-statement command text, schema first,
                // so the tables exist before the inserts.
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", schemaFile)) + rows;
                command.ExecuteNonQuery();
            }

            return fileName;
        }

        private static NameValueCollection Parameters(string dbFile)
        {
            NameValueCollection workflowParams = new NameValueCollection();
            // The database path is the only parameter; both data access classes are initialized
            // this way.
            workflowParams.Add(DBWorkflowResource.DBNameParamKey, dbFile);
            return workflowParams;
        }

        private static string NextJob(DBWorkflowDataAccess workflow, string workflowId)
        {
            Workflow running;
            // The run is loaded again on each call, so the second call sees the job status written
            // by UpdateJobStatus.
            workflow.GetWorkflowInstance(workflowId, string.Empty, out running);
            // Starts empty and is passed by ref, so an empty string comes back if GetNextJobToRun
            // sets nothing.
            string nextJobId = string.Empty;
            workflow.GetNextJobToRun(running, ref nextJobId);
            return nextJobId;
        }
        #endregion
    }
}
