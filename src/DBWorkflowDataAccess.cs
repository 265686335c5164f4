/*
 * Reads and updates a workflow's SQLite database file through one shared WorkflowScript object, so
 * that callers deal in job, status, file and column objects rather than data tables. Almost every
 * public method opens the file named in m_DBFileName, does its work and closes the file in a
 * finally block. The file name comes from Initialize, and methods that take a dbFileName overwrite
 * it, so later calls without a name go to that same file. The methods that write several rows wrap
 * them in a transaction and roll it back on failure. Status values are stored as enum names and
 * parsed back by ConvertStringToStatusType.
 */
using Zensaro.Data.SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Collections.Specialized;

namespace Zensaro.WorkflowFramework
{
    public partial class DBWorkflowDataAccess : IWorkflowDataAccess
    {
        #region Members
        // Members
        private WorkflowScript m_sqlLiteWorkflow = new WorkflowScript();
        /// <summary>
        /// Path of the workflow database that the parameterless OpenDatabaseFile uses. Initialize
        /// sets it, and so does any overload that takes a file name, which changes the file used by
        /// every later call on this instance.
        /// </summary>
        private string m_DBFileName = string.Empty;
        #endregion

        #region Properties
        // Properties
        public string DBFileName
        {
            get { return m_DBFileName; }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Default open path for most public methods. It opens m_DBFileName with constraint
        /// enforcement on, which is passed to WorkflowScript.Open as true.
        /// </summary>
        private bool OpenDatabaseFile()
        {
            return OpenDatabaseFile(true);
        }

        /// <summary>
        /// Opens m_DBFileName on the shared WorkflowScript and returns true. If the open fails, the
        /// method throws instead, so callers never receive false from it.
        /// </summary>
        private bool OpenDatabaseFile(bool enforceConstraints)
        {
            try
            {
                m_sqlLiteWorkflow.Open(m_DBFileName, enforceConstraints);
                return true;
            }
            catch (Exception ex)
            {
                // Rethrowing as a new Exception keeps only the message text, so callers see a
                // plain Exception and lose the original exception type and stack trace.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Stores dbFileName as the current file before opening it, so the name outlives this call
        /// and the parameterless overload reuses it.
        /// </summary>
        private bool OpenDatabaseFile(string dbFileName)
        {
            m_DBFileName = dbFileName;
            return OpenDatabaseFile();
        }


        /// <summary>
        /// Closes the shared WorkflowScript. Public methods call this from finally blocks, so it
        /// also runs after an early return or an exception.
        /// </summary>
        private bool CloseDatabaseFile()
        {
            try
            {
                m_sqlLiteWorkflow.Close();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Creates one workflow-run record and one job-run record per job, all with the Created
        /// status and inside a single transaction. The configuration and the job list are read
        /// first, outside the transaction. The caller must already have the file open.
        /// </summary>
        private void BuildWorkflowRun(string workflowId, string displayName)
        {
            try
            {
                DataTable dtWorkflowConfiguration = m_sqlLiteWorkflow.GetWorkflowConfiguration();

                DataTable dtJobs = m_sqlLiteWorkflow.GetJobsForNewWorkflowRun();

                m_sqlLiteWorkflow.BeginTransaction();
                // Priority comes from the first configuration row's default_priority column,
                // parsed as an int. An empty configuration table or a non-numeric value throws
                // here, before any row is committed.
                m_sqlLiteWorkflow.CreateWorkflowRunsRecord(workflowId, displayName, 
                    int.Parse(dtWorkflowConfiguration.Rows[0]["default_priority"].ToString()), 
                    ExecutionStatus.Created.ToString());

                // Each job row supplies job_id and job_order. For example, three rows with orders
                // 1, 2 and 3 give three job-run records, each tied to workflowId.
                for (int ctr = 0; ctr < dtJobs.Rows.Count; ctr++)
                {
                    m_sqlLiteWorkflow.CreateJobRunsRecords(workflowId, dtJobs.Rows[ctr]["job_id"].ToString(),
                        int.Parse(dtJobs.Rows[ctr]["job_order"].ToString()),
                        ExecutionStatus.Created.ToString());
                }
                m_sqlLiteWorkflow.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Undoes any run or job-run records written before the failure, so a partly built
                // run is not left in the file.
                m_sqlLiteWorkflow.RollBack();
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Fills dbInfo from a key/value information table, one row per setting. Keys the switch
        /// does not list are ignored. If a key appears twice, the later row's value wins.
        /// </summary>
        private bool GetWorkflowTemplateInformation(ref WorkflowDBInformation dbInfo)
        {
            DataTable dt = m_sqlLiteWorkflow.GetWFTemplateInformation();

            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    switch (dr.Field<string>("key"))
                    {
                        case "analysis_type":
                            dbInfo.AnalysisType = dr.Field<string>("value");
                            break;
                        case "array_type":
                            dbInfo.ArrayType = dr.Field<string>("value");
                            break;
                        case "content_version":
                            dbInfo.ContentVersion = dr.Field<string>("value");
                            break;
                        case "create_date":
                            dbInfo.CreateDate = dr.Field<string>("value");
                            break;
                        case "display_name":
                            dbInfo.DisplayName = dr.Field<string>("value");
                            break;
                        case "intended_use":
                            dbInfo.IntendedUse = dr.Field<string>("value");
                            break;
                        case "na_version":
                            dbInfo.NAVersion = dr.Field<string>("value");
                            break;
                        case "schema_version":
                            dbInfo.SchemaVersion = dr.Field<string>("value");
                            break;
                    }
                }

                return true;
            }
            else
            {
                // An information table with no rows is treated as a bad template, and the error
                // text is formatted with the current file name.
                throw new Exception(String.Format(DBWorkflowResource.BadInformationTable, m_DBFileName));
            }

        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Opens the file with constraint enforcement off, which only this method asks for, and
        /// then records activeAnalysis through WorkflowScript.
        /// </summary>
        public bool SetActiveAnalysis(string activeAnalysis)
        {
            try
            {
                OpenDatabaseFile(false);
                m_sqlLiteWorkflow.SetActiveAnalysis(activeAnalysis);
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(DBWorkflowResource.ErrorDetected + ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Get supported analyses
        /// </summary>
        public List<string> GetSupportedAnalyses(string dbName)
        {
            try
            {
                // Makes dbName the current file for this instance as a side effect, so later calls
                // without a file name also use it.
                this.OpenDatabaseFile(dbName);
                return m_sqlLiteWorkflow.GetSupportedAnalyses();
            }
            catch (Exception ex)
            {
                throw new Exception(DBWorkflowResource.ErrorDetected + ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }
        
        /// <summary>
        /// Opens the current file and fills dbInfo through the private key/value reader. Errors
        /// from the reader, such as an empty information table, reach the caller without the
        /// ErrorDetected prefix.
        /// </summary>
        public bool GetWorkflowInformation(ref WorkflowDBInformation dbInfo)
        {
            this.OpenDatabaseFile();

            return this.GetWorkflowTemplateInformation(ref dbInfo);
        }

        /// <summary>
        /// Takes the database path from workflowParams under the DBNameParamKey key. Initialized
        /// becomes true even when the key is absent, in which case NameValueCollection returns null
        /// and the file name becomes null.
        /// </summary>
        public void Initialize(NameValueCollection workflowParams)
        {
            try
            {
                m_DBFileName = workflowParams[DBWorkflowResource.DBNameParamKey];
                this.Initialized = true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public bool Initialized { get; private set; }

        /// <summary>
        /// Reads the job constants table and turns each row into a JobItem through
        /// BuildJobItemsList. Errors are rethrown with the ErrorDetected prefix.
        /// </summary>
        public bool GetJobItemsForWorkflow(out List<JobItem> jobItems)
        {
            try
            {
                OpenDatabaseFile();
                DataTable dtWorkflowJobConstants = m_sqlLiteWorkflow.GetJobConstants();                
                this.BuildJobItemsList(dtWorkflowJobConstants, out jobItems);
                
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(DBWorkflowResource.ErrorDetected + ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }


        /// <summary>
        /// Appends one WorkflowConstant per row of the workflow constants table to configItems. The
        /// caller must pass a list that already exists, because items are added to it and it is not
        /// replaced.
        /// </summary>
        public bool GetWorkflowConstants(ref List<WorkflowConstant> configItems)
        {
            try
            {
                OpenDatabaseFile();
                DataTable dtWorkflowConstant = m_sqlLiteWorkflow.GetWorkflowConstants();
                this.BuildWorkflowConstants(dtWorkflowConstant, ref configItems);

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(DBWorkflowResource.ErrorDetected + ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Copies config_id, workflow_type and the two allow flags of each row into a new
        /// WorkflowConstant, then adds it to the existing list. Entries already in the list are
        /// kept.
        /// </summary>
        private void BuildWorkflowConstants(DataTable dt, ref List<WorkflowConstant> configItems)
        {
            for (int ctr = 0; ctr < dt.Rows.Count; ctr++)
            {
                // Set each attrib
                WorkflowConstant configItem = new WorkflowConstant();
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["config_id"], ref configItem.ConfigID);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["workflow_type"], ref configItem.AnalysisType);
                m_sqlLiteWorkflow.GetDbBool(dt.Rows[ctr]["allow_progressbar"], ref configItem.AllowProgressbar);
                m_sqlLiteWorkflow.GetDbBool(dt.Rows[ctr]["allow_viewresults"], ref configItem.AllowViewResults);

                configItems.Add(configItem);
            }
        }


        /// <summary>
        /// Older workflow files may lack the pre-workflow job table, and that case is reported as
        /// false with a null list rather than as an error.
        /// </summary>
        public bool GetPreWorkflowJobItems(out List<JobItem> jobItems)
        {
            try
            {
                OpenDatabaseFile();
                // The early return still passes through the finally block, so the file is closed
                // on this path too.
                if (!this.m_sqlLiteWorkflow.TableExists("PreWorkflowJobConstants"))
                {
                    jobItems = null;
                    return false;
                }

                DataTable dtPreWorkflowJobConstants = m_sqlLiteWorkflow.GetPreWorkflowJobConstants();

                this.BuildJobItemsList(dtPreWorkflowJobConstants, out jobItems);

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(DBWorkflowResource.ErrorDetected + ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Builds one JobItem per row and flags at most one of them as the delete-workflow job. The
        /// check compares each row's job_id with that row's own delete_workflow_job_id. It stops
        /// once a match is found, so only the first matching row gets the flag.
        /// </summary>
        protected void BuildJobItemsList(DataTable dt, out List<JobItem> jobItems)
        {
            string deleteWorkflowJobID = string.Empty;
            bool hasSetDeleteWorkflowItem = false;
            jobItems = new List<JobItem>();

            for (int ctr = 0; ctr < dt.Rows.Count; ctr++)
            {
                // Set each attrib
                JobItem jobItem = new JobItem();
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["job_id"], ref jobItem.JobID);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["default_param_file"], ref jobItem.JobParams);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["executable_name"], ref jobItem.ExecutableName);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["job_type"], ref jobItem.JobType);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["job_name"], ref jobItem.JobName);
                jobItem.IsDeleteWorkflowJob = false;

                // Example: rows (job_id 3, delete id 5), (5, 5), (7, 7). Row two is flagged. Row
                // three is not checked, because hasSetDeleteWorkflowItem is already true.
                if (!hasSetDeleteWorkflowItem)
                {
                    m_sqlLiteWorkflow.GetDbString(dt.Rows[ctr]["delete_workflow_job_id"], ref deleteWorkflowJobID);

                    // deleteWorkflowJobID is read again on every row until a match is found, so
                    // the comparison uses the current row's value and not the first row's.
                    if (deleteWorkflowJobID == jobItem.JobID)
                    {
                        hasSetDeleteWorkflowItem = true;
                        jobItem.IsDeleteWorkflowJob = true;
                    }
                }

                jobItems.Add(jobItem);
            }
        }

        /// <summary>
        /// Creates the workflow instance and its job instance records
        /// </summary>
        /// <param name="workflowName"></param>
        /// <param name="applicationName"></param>
        /// <param name="applicationId"></param>
        /// <param name="jobItems"></param>
        /// <returns></returns>
        public bool CreateWorkflowInstance(string workflowName, string applicationName, string applicationId,
            List<JobItem> jobItems)
        {
            try
            {
                OpenDatabaseFile();

                DataTable dt = m_sqlLiteWorkflow.GetWorkflowInstance();

                // A workflow file holds a single workflow instance. A null table, null rows or
                // zero rows all count as having no instance yet.
                if (dt == null || dt.Rows == null || dt.Rows.Count == 0)
                {
                    m_sqlLiteWorkflow.BeginTransaction();
                    // Create the single workflow instance of this job
                    // Create the new job instance in the running workflow
                    m_sqlLiteWorkflow.CreateWorkflowInstanceRecord(Guid.NewGuid().ToString(), workflowName, applicationName, applicationId);

                    // One job-instance record per item, holding its id, executable name and
                    // parameter file. An empty jobItems list creates the workflow instance with no
                    // jobs.
                    foreach (JobItem jobItem in jobItems)
                    {
                        m_sqlLiteWorkflow.CreateJobInstanceRecord(jobItem.JobID, jobItem.ExecutableName,
                             jobItem.JobParams);
                    }

                    // The instance record and the job records are written in this one commit. On
                    // the throw path, the message becomes ErrorDetected followed by
                    // InstancePreviouslyCreatedError.
                    m_sqlLiteWorkflow.CommitTransaction();
                    return true;
                }
                else
                {
                    // Instance previously created.
                    throw new Exception(DBWorkflowResource.InstancePreviouslyCreatedError);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(DBWorkflowResource.ErrorDetected + ex.Message);
            }
            finally
            {
                // Closes through WorkflowScript directly rather than through CloseDatabaseFile, so
                // an exception from Close is not rewrapped here.
                m_sqlLiteWorkflow.Close();
            }
        }

        /// <summary>
        /// Create workflow run
        /// </summary>
        /// <param name="workflowId"></param>
        /// <param name="workflowName"></param>
        public void CreateWorkflow(string workflowId, string workflowName)
        {
            // Opens the current file and builds a new run for workflowId. BuildWorkflowRun has
            // already rolled back its own transaction before any error reaches this catch.
            try
            {
                // Open the database
                OpenDatabaseFile();

                // Annotate the database to denote a job is running
                this.BuildWorkflowRun(workflowId, workflowName);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Gets the workflow instance.
        /// </summary>
        /// <param name="workflowID">The workflow ID.</param>
        /// <param name="appID">The app ID.</param>
        /// <param name="workflow">The workflow.</param>
        public void GetWorkflowInstance(string workflowID, string appID, out Workflow workflow)
        {
            // Assigned first so the out parameter has a value on every path. The overload that
            // fills it expects the file to be open already.
            workflow = null;
            try
            {
                // Open the database
                OpenDatabaseFile();

                // Get the job generated by the input file.
                GetWorkflowInstance(workflowID, out workflow);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }
        
        /// <summary>
        /// Get parameter file for the given Job Id
        /// </summary>
        /// <param name="jobId">The Job ID.</param>
        /// <param name="paramFile">The parameter file.</param>
        public void GetJobInstanceByJobId(string jobId, out string paramFile)
        {
            try
            {
                OpenDatabaseFile();

                DataTable dt = m_sqlLiteWorkflow.GetJobInstanceByJobId(jobId);
                // Defaults to an empty string, so a job with no rows, or with only empty
                // param_file values, yields "".
                paramFile = string.Empty;
                // Takes the first row with a non-empty param_file and ignores the rest. For
                // example, rows "", "a.param" and "b.param" give "a.param".
                foreach (DataRow dr in dt.Rows)
                {
                    string tempParamFile = dr["param_file"].ToString();
                    if (!string.IsNullOrEmpty(tempParamFile))
                    {
                        paramFile = tempParamFile;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }
        /// <summary>
        /// Updates the workflow status.
        /// </summary>
        /// <param name="workflowID">The workflow ID.</param>
        /// <param name="appID">The app ID.</param>
        /// <param name="workflowStatus">The workflow status.</param>
        /// <returns></returns>
        public void UpdateWorkflowStatus(string workflowID, string appID, WorkflowStatus workflowStatus)
        {
            try
            {
                // The status text is cleaned before the file is opened. The cleaned local copy is
                // what gets stored.
                string statusDescription = workflowStatus.StatusDescription;

                // ok if this fails 
                if (!m_sqlLiteWorkflow.FixInvalidDBCharacters(ref statusDescription))
                {
                    // If cleaning reports failure, the caller's WorkflowStatus loses its
                    // description. The value written below is still the local statusDescription,
                    // as the cleaning call left it.
                    workflowStatus.StatusDescription = string.Empty;
                }


                // Open the database
                OpenDatabaseFile();

                // The status is stored as the enum name, which ConvertStringToStatusType can read
                // back.
                m_sqlLiteWorkflow.UpdateWorkflowStatus(workflowID, workflowStatus.StatusValue.ToString(), statusDescription);

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }


        /// <summary>
        /// Linear search by JobID. Returns null when no item has that id.
        /// </summary>
        private WorkflowJobItem GetJobItem(Workflow workflow, string jobId)
        {
            foreach (WorkflowJobItem item in workflow.JobItemList)
            {
                if (item.JobID == jobId)
                    return item;
            }

            return null;
        }


        /// <summary>
        /// Computes the job that follows currentJobId from that job's status. A Created job points
        /// to itself. Failed, Completed and Cancelled jobs follow their FailureJobID, SuccessJobID
        /// and CancelJobID. currentJobId must exist in workflow.JobItemList, because a missing id
        /// leaves workflowJobItem null and the status check throws.
        /// </summary>
        private bool GetNextJob(Workflow workflow, string currentJobId, ref string nextJobId)
        {
            WorkflowJobItem workflowJobItem = GetJobItem(workflow, currentJobId);
            // Cleared first, so any status the switch does not list leaves it empty and the method
            // returns false.
            nextJobId = string.Empty;

            // 1 is always the starting node
            if (workflowJobItem.JobID == "1"
                && workflowJobItem.JobStatus.StatusValue == ExecutionStatus.Created)
            {
                nextJobId = workflowJobItem.JobID;
                return true;
            }

            // For job "1", this switch runs only when its status is not Created, because the check
            // above has already handled that case.
            switch (workflowJobItem.JobStatus.StatusValue)
            {
                case ExecutionStatus.Created:
                    nextJobId = currentJobId;
                    break;

                case ExecutionStatus.Failed:
                    nextJobId = workflowJobItem.FailureJobID;
                    break;

                case ExecutionStatus.Completed:
                    nextJobId = workflowJobItem.SuccessJobID;
                    break;

                case ExecutionStatus.Cancelled:
                    nextJobId = workflowJobItem.CancelJobID;
                    break;
            }
            // Returns true whenever a next id was found. The caller decides whether that id is
            // runnable or is a link to follow.
            return !string.IsNullOrEmpty(nextJobId);
        }


        /// <summary>
        /// Walks the job graph from job "1" along the links chosen by status, and stops at the
        /// first job that has not run yet or at the end marker "0". Example: job 1 Completed with
        /// SuccessJobID "2", and job 2 Created. The walk moves to "2", GetNextJob returns "2"
        /// again, and the method returns true with "2".
        /// </summary>
        public bool GetNextJobToRun(Workflow workflow, ref string nextJobId)
        {
            // The walk always starts at job "1", which GetNextJob treats as the starting node.
            string currentJobId = "1";

            // False ends the walk. This happens when a job's status has no listed case or its link
            // column is empty, and the method then returns false.
            while ( GetNextJob(workflow, currentJobId, ref nextJobId) )
            {
                
                // job has not been run yet
                if ( nextJobId == "0" 
                    || nextJobId == currentJobId)
                    return true;

                // nextJobId pointed to a job other than the current one, so that job's status is
                // checked next.
                currentJobId = nextJobId;

            }

            return false;
        }

        /// <summary>
        /// Resuming is allowed only if there is at least one Failed or Cancelled job and all such
        /// jobs agree that AllowResume is true. Example: two failed jobs with AllowResume true and
        /// false return false, and a workflow with no failed or cancelled jobs also returns false.
        /// </summary>
        public bool CanResumeWorkflow(string workflowID, string appID)
        {
            try
            {
                Workflow currentWorkflow;
                GetWorkflowInstance(workflowID, appID, out currentWorkflow);

                bool hasData = false;
                bool allowResume = false;

                // hasData marks that a first Failed or Cancelled job has been seen, so its
                // AllowResume value becomes the value the later ones must match.
                foreach (WorkflowJobItem item in currentWorkflow.JobItemList)
                {
                    if (item.JobStatus.StatusValue == ExecutionStatus.Cancelled
                        || item.JobStatus.StatusValue == ExecutionStatus.Failed)
                    {
                        // failed or cancelled jobs must agree on whether resuming is allowed
                        if (hasData && allowResume != item.AllowResume)
                        {
                            return false;
                        }
                        hasData = true;
                        allowResume = item.AllowResume;
                    }
                }
                // With no Failed or Cancelled jobs, allowResume keeps its initial false.
                return allowResume;
            }
            catch
            {
                // Any error, including a failure to load the workflow, is reported as "cannot
                // resume" and is not rethrown.
                return false;
            }
        }


        /// <summary>
        /// Gets the job description.
        /// </summary>
        /// <param name="jobID">The job ID.</param>
        /// <param name="workflowID">The workflow ID.</param>
        /// <param name="appID">The app ID.</param>
        /// <returns></returns>
        public void GetJobDetails(string jobID, string workflowID, string appID, out Job job)
        {
            try
            {
                // Open the database
                OpenDatabaseFile();

                // The job is looked up by workflow id and job id together. Zero rows and more than
                // one row are both treated as not found.
                DataTable dt = m_sqlLiteWorkflow.GetJobByWorkflowAndJobId(workflowID, jobID);
                if (dt.Rows.Count != 1)
                {
                    throw new Exception(String.Format(DBWorkflowResource.WorkflowJobNotFound, jobID, workflowID));
                }

                job = new Job();
                job.AppID = dt.Rows[0]["calling_app_id"].ToString();
                job.ID = jobID;
                m_sqlLiteWorkflow.GetDbString(dt.Rows[0]["executable_name"], ref job.ExecutableName);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[0]["param_file"], ref job.JobParams);
                m_sqlLiteWorkflow.GetDbString(dt.Rows[0]["description"], ref job.Description);
                job.Status = new JobStatus();
                // A status string that is not an exact enum name becomes the enum's default value,
                // as described at ConvertStringToStatusType.
                job.Status.StatusValue = ConvertStringToStatusType(dt.Rows[0]["status"].ToString());
                job.WorkflowID = workflowID;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Updates a job run's status.
        /// </summary>
        /// <param name="jobID">The job ID.</param>
        /// <param name="workflowID">The workflow ID.</param>
        /// <param name="appID">The app ID.</param>
        /// <param name="jobStatus">The job status.</param>
        public void UpdateJobStatus(string jobID, string workflowID, string appID, JobStatus jobStatus)
        {
            try
            {
                // The description is cleaned before the file is opened, the same way
                // UpdateWorkflowStatus does it.
                string statusDescription = jobStatus.StatusDescription;

                // ok if this fails 
                if (!m_sqlLiteWorkflow.FixInvalidDBCharacters(ref statusDescription))
                {
                    jobStatus.StatusDescription = string.Empty;
                }

                // Open the database
                OpenDatabaseFile();

                // The status is stored as the enum name, so GetJobDetails can parse it back.
                m_sqlLiteWorkflow.UpdateJobStatus(workflowID, jobID, jobStatus.StatusValue.ToString(), statusDescription);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Passes the flag through for the given workflow and job type, opening and closing the
        /// current file around the call.
        /// </summary>
        public void UpdateAllowResume(string workflowId, string jobType, bool allowResume)
        {
            try
            {
                OpenDatabaseFile();
                this.m_sqlLiteWorkflow.UpdateAllowResume(workflowId, jobType, allowResume);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Opens workflowDBName, which also becomes the current file, and fills dbInfo from its
        /// information table. When getAPTParamFile is true, it also reads the default parameter
        /// file for the APTAnalysisJobType job type.
        /// </summary>
        public bool GetWorkflowTemplateInformation(string workflowDBName,
            ref WorkflowDBInformation dbInfo, bool getAPTParamFile)
        {
            try
            {
                if (OpenDatabaseFile(workflowDBName))
                {
                    if (GetWorkflowTemplateInformation(ref dbInfo))
                    {
                        if (getAPTParamFile)
                        {
                            // Runs only after the information table produced at least one row. An
                            // empty table throws before this point.
                            dbInfo.DefaultParamFile = m_sqlLiteWorkflow.GetDefaultParamFile(DBWorkflowResource.APTAnalysisJobType);
                        }
                    }

                    return true;
                }
                else
                {
                    throw new Exception(String.Format(DBWorkflowResource.BadInformationTable, m_DBFileName));
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Looks up the job name for jobType in the current file.
        /// </summary>
        public string GetJobName(string jobType)
        {
            try
            {
                OpenDatabaseFile();
                return m_sqlLiteWorkflow.GetJobName(jobType);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }


        /// <summary>
        /// Produces the enum name, the same text the update methods store through
        /// StatusValue.ToString().
        /// </summary>
        public string ConvertStatusTypeToString(ExecutionStatus statusType)
        {
            return statusType.ToString();
        }

        /// <summary>
        /// Parses a stored status name back into ExecutionStatus. Unknown text, null, or a parse
        /// failure all give default(ExecutionStatus), the enum's zero value, and no exception
        /// reaches the caller.
        /// </summary>
        public ExecutionStatus ConvertStringToStatusType(string statusString)
        {
            ExecutionStatus status = default(ExecutionStatus);

            try
            {
                // Enum.IsDefined matches string names case-sensitively, so only exact names such
                // as "Completed" pass this check, and the ignoreCase flag below has no effect on
                // what is accepted.
                if (Enum.IsDefined(typeof(ExecutionStatus), statusString))
                {
                    status = (ExecutionStatus)Enum.Parse(typeof(ExecutionStatus), statusString, true);
                }
            }
            catch
            {
            }

            return status;
        }

        /// <summary>
        /// Returns the status and id of the single workflow row and the calling application's id.
        /// Both id outputs stay empty when their table does not have exactly one row.
        /// </summary>
        public void GetWorkflowStatus(out WorkflowStatus workflowStatus, out string workflowid, out string applicationid)
        {
            try
            {
                workflowid = string.Empty;
                applicationid = string.Empty;

                // Open the database
                this.OpenDatabaseFile();

                DataTable dt = this.m_sqlLiteWorkflow.GetWorkflowStatus();

                // Exactly one status row is expected. Zero rows or more than one row are reported
                // as Failed with no description.
                if (dt.Rows.Count == 1)
                {
                    workflowStatus = new WorkflowStatus();
                    workflowStatus.StatusValue = ConvertStringToStatusType(dt.Rows[0]["status"].ToString());
                    workflowStatus.StatusDescription = dt.Rows[0]["status_text"].ToString();
                    workflowid = dt.Rows[0]["workflow_id"].ToString();
                }
                else
                {
                    workflowStatus = new WorkflowStatus();
                    workflowStatus.StatusValue = ExecutionStatus.Failed;
                }

                // The calling application id comes from a separate query, and it is set only when
                // that query returns exactly one row.
                dt = m_sqlLiteWorkflow.GetWorkflowCallingInstance();

                if (dt.Rows.Count == 1)
                {
                    applicationid = dt.Rows[0]["calling_app_id"].ToString();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Writes the given source file names only into files that lack the DataFiles table. Files
        /// that have it are left unchanged.
        /// </summary>
        public void InsertSourcefiles(List<string> sourcefiles)
        {
            try
            {

                OpenDatabaseFile();

                // this method is obsolete, but it will not break anything to include it right now
                // all workflows will be upgraded, to no longer call this method
                if (m_sqlLiteWorkflow.TableExists("DataFiles"))
                {
                    // do nothing, skip it
                    return;
                }

                // One insert per name, without a transaction and without removing duplicates. An
                // empty list writes nothing.
                foreach (string sourcefile in sourcefiles)
                {
                    m_sqlLiteWorkflow.InsertSourcefiles(sourcefile);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Returns distinct source file names. Files with a DataFiles table build each name from
        /// file_name plus each comma-separated extension. Other files read plain names from the
        /// older source tables.
        /// </summary>
        public void GetSourcefiles(out List<string> sourcefiles)
        {
            try
            {
                this.OpenDatabaseFile();
                
                if (m_sqlLiteWorkflow.TableExists("DataFiles"))
                {
                    DataTable dt = m_sqlLiteWorkflow.GetSourceFilesFromDataFiles();
                    sourcefiles = new List<string>();
                    string[] extensions;

                    foreach (DataRow dr in dt.Rows)
                    {

                        // Split does not trim, so a space after a comma stays in front of that
                        // extension.
                        extensions = dr["extension"].ToString().Split(new char[] { ',' });

                        foreach (string extension in extensions)
                        {
                            string fileName = dr["file_name"].ToString() + extension;

                            // Example: file_name "run1" with extension ".a,.b" gives "run1.a" and
                            // "run1.b". A repeated combination is added only once.
                            if (!sourcefiles.Contains(fileName))
                                sourcefiles.Add(fileName);
                        }
                    }

                }
                else
                {
                    // Fallback for files without a DataFiles table.
                    GetSourceFilesFromV2SourceTables(out sourcefiles);

                }

                
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Reads file_name from each source-file row and keeps the first occurrence of each name in
        /// row order.
        /// </summary>
        private void GetSourceFilesFromV2SourceTables(out List<string> sourceFiles)
        {
            sourceFiles = new List<string>();
            DataTable dt = m_sqlLiteWorkflow.GetSourcefiles();
            string fileName = string.Empty;

            foreach (DataRow dr in dt.Rows)
            {
                fileName = dr["file_name"].ToString();

                if (!sourceFiles.Contains(fileName))
                    sourceFiles.Add(fileName);

            }

        }
        /// <summary>
        /// Writes result file names only when the ResultsFiles table exists. Otherwise the call
        /// opens and closes the file and does nothing else.
        /// </summary>
        public void InsertResultsFiles(List<string> Resultfiles)
        {
            try
            {

                this.OpenDatabaseFile();

                // this method is obsolete, but it will not break anything to include it right now
                // all workflows will be upgraded, to no longer call this method
                if (!m_sqlLiteWorkflow.TableExists("ResultsFiles"))
                {
                    // do nothing, skip it
                    return;
                }
                // One insert per name, with no transaction and no duplicate check.
                foreach (string s in Resultfiles)
                {
                    m_sqlLiteWorkflow.InsertResultsFiles(s);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Appends result file names to the caller's list, which must already exist. Files with a
        /// DataFiles table use the extension-based names. Other files use the plain names from the
        /// results table.
        /// </summary>
        public void GetResultfiles(ref List<string> resultfiles)
        {
            try
            {
                this.OpenDatabaseFile();

                // The return still runs the finally block, so the file is closed.
                if (m_sqlLiteWorkflow.TableExists("DataFiles"))
                {
                    GetResultsFileNamesFromDataFiles(ref resultfiles);
                    return;
                }

                DataTable dt = this.m_sqlLiteWorkflow.GetResultfiles();

                // Only this path removes duplicates, and it also skips names already in the
                // caller's list.
                GetResultsFilesWithExtensions(dt, ref resultfiles);
            }
            catch (Exception ex)
            {
                // Error messages on this path are formatted with GetResultNotFound instead of
                // being passed through as they are.
                throw new Exception(String.Format(DBWorkflowResource.GetResultNotFound, ex.Message));
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }


        /// <summary>
        /// Public entry that takes the DataFiles-based names even when the caller has not checked
        /// for that table. It uses the same error format as GetResultfiles.
        /// </summary>
        public void GetResultFilesFromDataFiles(ref List<string> resultFiles)
        {
            try
            {
                this.OpenDatabaseFile();

                GetResultsFileNamesFromDataFiles(ref resultFiles);

            }
            catch (Exception ex)
            {
                throw new Exception(String.Format(DBWorkflowResource.GetResultNotFound, ex.Message));
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Adds each row's file_name if it is not already present, checking against names the
        /// caller supplied as well as names added here.
        /// </summary>
        private void GetResultsFilesWithExtensions(DataTable dt, ref List<string> resultFiles)
        {
            string fileName;

            foreach (DataRow dr in dt.Rows)
            {
                fileName = dr["file_name"].ToString();

                if (!resultFiles.Contains(fileName))
                    resultFiles.Add(fileName);
            }
        }

        /// <summary>
        /// Builds result names as file_name plus extension. The extension list is taken from the
        /// first row only and applied to every row. Example: first row extension ".x,.y" and rows
        /// "f1" and "f2" give f1.x, f1.y, f2.x and f2.y, with no duplicate check.
        /// </summary>
        private void GetResultsFileNamesFromDataFiles(ref List<string> resultFiles)
        {

            DataTable dt = m_sqlLiteWorkflow.GetResultsFilesFromDataFiles();

            // With no rows, the caller's list is left as it was.
            if (dt.Rows.Count < 1)
                return;

            string extensions = string.Empty;
            m_sqlLiteWorkflow.GetDbString(dt.Rows[0]["extension"], ref extensions);
            string[] arrayExtensions = extensions.Split(new char[] { ',' });
            // The list form allows the fallback below to append the whole extension string.
            List<string> lstExtensions = arrayExtensions.ToList<string>();

            if (lstExtensions.Count < 1)
                lstExtensions.Add(extensions);

            // Within this loop, the extensions variable is reused to hold each row's file_name,
            // and the parsed lstExtensions supplies the suffixes.
            foreach (DataRow dr in dt.Rows)
            {
                m_sqlLiteWorkflow.GetDbString(dr["file_name"], ref extensions);

                foreach (string extension in lstExtensions)
                    resultFiles.Add(extensions + extension);
            }

        }


        /// <summary>
        /// Returns one entry per row, each holding the raw extension text, which may be
        /// comma-separated and is not split here. The source table depends on whether
        /// ResultsFileExtensions exists.
        /// </summary>
        public void GetExtensions(out List<string> ResultsFileExtensions)
        {
            try
            {
                this.OpenDatabaseFile();


                DataTable dt = null;

                // Files without ResultsFileExtensions read the extensions from their data-source
                // definitions instead.
                if (!m_sqlLiteWorkflow.TableExists("ResultsFileExtensions"))
                {
                    dt = this.m_sqlLiteWorkflow.GetResultsFileExtensionsFromDataSources();
                }
                else
                {
                    dt = this.m_sqlLiteWorkflow.GetResultsFileExtensions();
                }

                ResultsFileExtensions = new List<string>();
                string strExtensions;

                foreach (DataRow dr in dt.Rows)
                {
                    strExtensions = dr["extension"].ToString();
                    ResultsFileExtensions.Add(strExtensions);
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Maps each data-source column_name to its extension text. The map is filled only when the
        /// ResultsFileExtensions table is absent. When that table exists, an empty dictionary is
        /// returned.
        /// </summary>
        public Dictionary<string,string> GetInputFileExtensions()
        {
            try
            {

                this.OpenDatabaseFile();

                DataTable dt = null;

                Dictionary<string, string> dictExtensions = new Dictionary<string,string>();


                if (!m_sqlLiteWorkflow.TableExists("ResultsFileExtensions"))
                {
                    dt = this.m_sqlLiteWorkflow.GetInputFileExtensionsFromDataSources();

                    dictExtensions = new Dictionary<string,string>();

                    foreach (DataRow dr in dt.Rows)
                    {
                        // Dictionary.Add throws on a repeated column_name, and the catch below
                        // rethrows that error with only its message.
                        dictExtensions.Add(dr["column_name"].ToString(), dr["extension"].ToString());

                    }
                }

                return dictExtensions;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }


        /// <summary>
        /// Returns the extensions whose description exactly matches desc, read from the
        /// ResultsFileExtensions data.
        /// </summary>
        public void GetExtensionsForJobDescription(out List<string> ResultsFileExtensions, string desc)
        {

            try
            {
                this.OpenDatabaseFile();

                // Created before the check below, so a file with a DataSources table yields an
                // empty list and not an unassigned one.
                ResultsFileExtensions = new List<string>();

                // skip if the data sources table exists
                if (m_sqlLiteWorkflow.TableExists("DataSources"))
                    return;

                DataTable dt = this.m_sqlLiteWorkflow.GetResultsFileExtensions();

                string strExtensions;

                foreach (DataRow dr in dt.Rows)
                {
                    // An exact, case-sensitive string match. Every matching row is added, so
                    // several rows with the same description give several entries.
                    if (dr["description"].ToString() == desc)
                    {
                        strExtensions = dr["extension"].ToString();
                        ResultsFileExtensions.Add(strExtensions);
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// This method and the next two look up fixed keys in the support-files table through
        /// GetSupportFileName. Each returns false and leaves fileName unchanged when the key is
        /// missing or has only empty values.
        /// </summary>
        public bool GetQCConfigurationFile(ref string fileName)
        {
            return GetSupportFileName(ref fileName, "qc_configuration_file");
        }

        public bool GetNAGAFileName(ref string fileName)
        {
            return GetSupportFileName(ref fileName, "naga_file");
        }

        public bool GetAnnotFileName(ref string fileName)
        {
            return GetSupportFileName(ref fileName, "annot_file");
        }

        /// <summary>
        /// Loads the support-files table and maps the first column of each row to the second. A
        /// repeated key makes ToDictionary throw. The initial empty dictionary then stays in files,
        /// and the error is rethrown.
        /// </summary>
        public bool GetSupportFiles(ref Dictionary<string, string> files)

        {
            files = new Dictionary<string, string>();
            try
            {
                // Fill list of config items
                DataTable dtSupfiles = GetSupportFilesContents();

                // Columns are read by position, 0 as key and 1 as value, not by name.
                files = (from dr in dtSupfiles.AsEnumerable()
                         select new { Key = dr[0].ToString(), Value = dr[1].ToString() }).ToDictionary(p => p.Key, p => p.Value);

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Same mapping as GetSupportFiles, but it opens the current file first and replaces files
        /// only on success.
        /// </summary>
        private bool GetSupportFileList(ref Dictionary<string, string> files)
        {

            try
            {

                this.OpenDatabaseFile();

                // Fill list of config items
                DataTable dtSupfiles = GetSupportFilesContents();
                files = (from dr in dtSupfiles.AsEnumerable()
                         select new { Key = dr[0].ToString(), Value = dr[1].ToString() }).ToDictionary(p => p.Key, p => p.Value);

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Opens and closes the current file by itself, so callers such as GetSupportFileName do
        /// not need an open file. The returned DataTable stays usable after the close.
        /// </summary>
        private DataTable GetSupportFilesContents()
        {
            try
            {
                OpenDatabaseFile();
                return m_sqlLiteWorkflow.GetSupportFiles();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }


        /// <summary>
        /// Returns the first row for key that has a non-empty value. Rows with that key but an
        /// empty value are skipped, and the search goes on to later rows.
        /// </summary>
        public bool GetSupportFileName(ref string fileName, string key)
        {
            string value = string.Empty;

            try
            {
                // Fill list of config items
                DataTable dtSupfiles = GetSupportFilesContents();

                foreach (DataRow dr in dtSupfiles.Rows)
                {
                    // Field<string> reads the key and value columns by name, and DataRow.Field
                    // returns null for a DBNull value, which IsNullOrEmpty treats as empty.
                    if (dr.Field<string>("key") == key)
                    {
                        value = dr.Field<string>("value");

                        if (!string.IsNullOrEmpty(value))
                        {
                            fileName = value;
                            return true;
                        }
                    }
                }

                // No usable value was found, so fileName keeps whatever the caller passed in.
                return false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds a map from job id to progress data. A null table returns false with an empty map.
        /// Any other outcome returns true or throws.
        /// </summary>
        public bool GetJobProgress(ref Dictionary<string, JobProgress> jobProgress)
        {
            jobProgress = new Dictionary<string, JobProgress>();

            try
            {
                // A duplicate JobID throws from Add, and unparsable numbers become 0.
                OpenDatabaseFile();
                DataTable dt = this.m_sqlLiteWorkflow.GetJobProgress();

                if (dt != null)
                {
                    foreach (DataRow record in dt.Rows)
                    {
                        JobProgress jp = new JobProgress();
                        // Columns are read by position: 0 job id, 1 order, 2 step count, 3 steps
                        // per source file, 4 rate.
                        jp.JobID = record[0].ToString();
                        int.TryParse(record[1].ToString(), out jp.JobOrder);
                        int.TryParse(record[2].ToString(), out jp.NumSteps);
                        int.TryParse(record[3].ToString(), out jp.StepsPerSourceFile);
                        float.TryParse(record[4].ToString(), out jp.Rate);
                        jobProgress.Add(record[0].ToString(), jp);
                    }
                    return true;
                }
                else
                    return false;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Returns all the infomation regarding the data columns needed for a Workflow
        /// </summary>
        /// <returns></returns>
        public List<InputColumn> GetDataSourceColumns(string dbFileName)
        {
            try
            {
                // dbFileName becomes the current file for this instance. The parameterless
                // overload then reads from it.
                OpenDatabaseFile(dbFileName);
                return GetDataSourceColumns();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                // Closes through WorkflowScript directly, so an error from the close is not
                // rewrapped.
                m_sqlLiteWorkflow.Close();
            }
        }

        /// <summary>
        /// Turns each data-source row into an InputColumn. It expects the file to be open already,
        /// as SetDataFiles and GetDataFiles arrange. A null table gives an empty list.
        /// </summary>
        public List<InputColumn> GetDataSourceColumns()
        {
            List<InputColumn> inputColumns = new List<InputColumn>();
            DataTable dt = m_sqlLiteWorkflow.GetDataSourceInformation();

            if (dt == null)
            {
                return inputColumns;
            }

            // for every row in the datasource page set >> create a input col
            string col_name = string.Empty;
            string ext = string.Empty;
            string displayName = string.Empty;
            string type = string.Empty;
            PathOption pathOption;
            ColumnType colType;
            // The per-row values are declared outside the loop and overwritten for each row by the
            // Get calls below.
            int displayIndex = -1;
            bool copyToLocal = false;
            bool lockSource = false;
            bool optional = false;
            bool primarySource = false;
            bool primaryResults = false;
            bool displayPath = false;
            
            string localColumn = null;
            string lockColumn = null;
            bool colPathOption = false;
            string relatedColumnName = string.Empty;
            string analysis = string.Empty;
            string analysisValue = string.Empty;

            // The analysis column is optional in the table schema, so its presence is checked once
            // by name before any row is read.
            List<string> columnsList = dt.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
            if (columnsList.Contains("analysis"))
            {
                analysis = "analysis";
            }

            foreach (DataRow dr in dt.Rows)
            {
                m_sqlLiteWorkflow.GetDbString(dr["column_name"], ref col_name);
                m_sqlLiteWorkflow.GetDbString(dr["datasource_type"], ref type);
                m_sqlLiteWorkflow.GetDbString(dr["extension"], ref ext);
                m_sqlLiteWorkflow.GetDbBool(dr["optional"],ref optional);
                m_sqlLiteWorkflow.GetDbInt32(dr["display_index"], ref displayIndex);
                m_sqlLiteWorkflow.GetDbString(dr["display_name"], ref displayName);
                m_sqlLiteWorkflow.GetDbBool(dr["display_path"], ref displayPath);
                m_sqlLiteWorkflow.GetDbBool(dr["lock_source"], ref lockSource);
                m_sqlLiteWorkflow.GetDbBool(dr["copy_to_local"], ref copyToLocal);
                m_sqlLiteWorkflow.GetDbBool(dr["primary_source"], ref primarySource);
                m_sqlLiteWorkflow.GetDbBool(dr["primary_results"], ref primaryResults);
                m_sqlLiteWorkflow.GetDbBool(dr["path_option"], ref colPathOption);
                m_sqlLiteWorkflow.GetDbString(dr["related_column_name"], ref relatedColumnName);
                // Without an analysis column, analysisValue stays empty for every column.
                if (!string.IsNullOrEmpty(analysis))
                {
                    m_sqlLiteWorkflow.GetDbString(dr[analysis], ref analysisValue);
                }

                // Derived column names. For example, column "Src" with copy_to_local set gives
                // "Src_LOCAL", and with lock_source set gives "Src_WF_LOCK". Otherwise each name
                // is null.
                localColumn = copyToLocal ? col_name + "_LOCAL" : null;
                lockColumn = lockSource ? col_name + "_WF_LOCK" : null;

                colType = this.GetDataSourceColumnType(type);
                // A true path_option means relative paths. False means full paths.
                pathOption = colPathOption ? PathOption.RelativePath : PathOption.FullPath;
                // Extensions are split on commas and trimmed, so ".a, .b" becomes ".a" and ".b".
                // An empty extension string gives a single empty entry.
                inputColumns.Add(new InputColumn(col_name, ext.Split(new char[] { ',' }).Select(e => e.Trim()).ToArray(),
                     displayName, pathOption, colType, optional, displayIndex, primarySource, primaryResults, relatedColumnName, displayPath, localColumn, lockColumn, analysisValue));
            }

            return inputColumns;

        }


        /// <summary>
        /// Returns a ColumnType given a String for the type of data source
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private ColumnType GetDataSourceColumnType(string type)
        {
            // An exact, case-sensitive match. Any other text, including "input", maps to Invalid.
            switch (type)
            {
                case "Input":
                    return ColumnType.Input;
                case "Output":
                    return ColumnType.Output;
                default:
                    return ColumnType.Invalid;
            }
        }

        #region InputTable

        /// <summary>
        /// Creates an input table within the dbfile with all the inputs the user has selected from the
        /// appropriate workflow file
        /// </summary>
        /// <param name="inputTable"></param>
        /// <returns></returns>
        public bool SetDataFiles(InputTable inputTable)
        {
            try
            {
                this.OpenDatabaseFile();

                // The column list is read after the open and before the transaction, and it fixes
                // the order in which columns are written.
                List<InputColumn> inputColumns = this.GetDataSourceColumns();

                String value = string.Empty;

                int rowNumber;

                // wrap this is a transaction, this is the biggest API to optimaze
                this.m_sqlLiteWorkflow.BeginTransaction();

                // Existing data files are cleared inside the transaction, so a failure further
                // down restores the old contents.
                this.m_sqlLiteWorkflow.ClearDataFiles();

                foreach (InputColumn inputColumn in inputColumns)
                {
                    // The row counter restarts at 0 for each column, so the same row index in
                    // different columns refers to the same InputRow in inputTable.
                    rowNumber = -1;
                    foreach (InputRow inputRow in inputTable.Rows)
                    {
                        rowNumber++;
                        value = inputRow[inputColumn];
                        // Empty or null cells are not stored, so a row may have entries for only
                        // some of its columns.
                        if (!string.IsNullOrEmpty(value))
                        {
                            this.m_sqlLiteWorkflow.InsertDataFile(rowNumber, inputColumn.ColumnName, value);
                        }
                    }
                }
                this.m_sqlLiteWorkflow.CommitTransaction();
                return true;
            }
            catch (Exception)
            {
                // rollback if problem occured
                this.m_sqlLiteWorkflow.RollBack();
                // Errors are not rethrown. The caller learns of a failure only from the false
                // result, after the rollback.
                return false;
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Retreives all the data from the DataFiles table in the workflow
        /// </summary>
        /// <param name="dbFileName"></param>
        /// <param name="inputTable"></param>
        /// <returns></returns>
        public List<InputRow> GetDataFiles(string dbFileName, InputTable inputTable)
        {
            try
            {
                List<InputRow> inputRows = new List<InputRow>();

                this.OpenDatabaseFile(dbFileName);

                List<InputColumn> inputColumns = this.GetDataSourceColumns();

                DataTable dt = m_sqlLiteWorkflow.GetDataFiles();

                // Records are grouped into InputRows by their row value, which assumes the
                // DataFiles rows come back ordered by row. Example: row values 0, 0, 1 put two
                // values into the first InputRow and one into the second.
                int currentRow = 0;  // will start with index 0, which is the first row in a result set
                int row = 0;
                string value = string.Empty;
                InputRow inputRow = new InputRow();
                int datasource_id = 0;

                foreach (DataRow record in dt.Rows)
                {
                    // When the row value changes, the row built so far is stored and a new one
                    // begins. The value of datasource_id is then used as a zero-based index into
                    // inputColumns, so it must match the order returned by GetDataSourceColumns,
                    // and an out-of-range id throws.
                    m_sqlLiteWorkflow.GetDbInt32(record["row"], ref row);

                    if (currentRow != row)
                    {
                        inputRows.Add(inputRow);
                        inputRow = new InputRow();  // create new inputrow
                        currentRow = row;
                    }

                    // Get the datasource_id from mapping table
                    m_sqlLiteWorkflow.GetDbInt32(record["datasource_id"], ref datasource_id);

                    // Get the value from mapping table
                    m_sqlLiteWorkflow.GetDbString(record["file_name"], ref value);

                    // set it to the value returned 
                    inputRow[inputColumns[datasource_id]] = value;
                }

                // add last row
                if (inputRow.Values.Count() > 0)
                    inputRows.Add(inputRow);

                // The inputTable parameter is not read. Rows are built only from the file's
                // contents.
                return inputRows;

            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Returns the key/value pairs of the Parameters table in row order, keeping duplicates. A
        /// missing table gives an empty list. With no catch block, errors reach the caller
        /// unwrapped.
        /// </summary>
        public List<KeyValuePair<string, string>> GetParameters(string dbFileName)
        {
            try
            {
                OpenDatabaseFile(dbFileName);
                List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();

                // Files without a Parameters table are treated as having no parameters.
                if (this.m_sqlLiteWorkflow.TableExists("Parameters"))
                {
                    DataTable dt = this.m_sqlLiteWorkflow.GetParameters();

                    foreach (DataRow record in dt.Rows)
                    {
                        keyValuePairs.Add(new KeyValuePair<string, string>(record["key"].ToString(), record["value"].ToString()));
                    }
                }

                return keyValuePairs;

            }
            finally
            {
                // dbFileName stays the current file after this call, as with the other overloads
                // that take a file name.
                this.CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Same pattern as GetParameters, applied to the WorkflowDefaults table. A missing table
        /// gives an empty list, and errors propagate unwrapped.
        /// </summary>
        public List<KeyValuePair<string, string>> GetWorkflowDefaults(string dbFileName)
        {
            try
            {
                OpenDatabaseFile(dbFileName);
                List<KeyValuePair<string, string>> keyValuePairs = new List<KeyValuePair<string, string>>();

                if (this.m_sqlLiteWorkflow.TableExists("WorkflowDefaults"))
                {
                    DataTable dt = this.m_sqlLiteWorkflow.GetWorkflowDefaults();

                    foreach (DataRow record in dt.Rows)
                    {
                        keyValuePairs.Add(new KeyValuePair<string, string>(record["key"].ToString(), record["value"].ToString()));
                    }
                }

                return keyValuePairs;

            }
            finally
            {
                this.CloseDatabaseFile();
            }
        }

        
        #endregion



        #endregion
    }
}
