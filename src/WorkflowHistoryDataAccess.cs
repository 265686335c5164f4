using System;
using System.Collections.Specialized;
using System.Data;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.IO;
using Zensaro.Data.SQLite;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// SQLite implementation of the WorkflowHistoryDataAccess using SQLite.
    /// </summary>
    public class WorkflowHistoryDataAccess : IWorkflowHistoryDataAccess
    {
        #region Data Members
        /// <summary>
        /// DB access support.
        /// </summary>
        private SQLiteAnalysisSupport m_AnalysisSupportDB = new SQLiteAnalysisSupport();

        /// <summary>
        /// DB filename.
        /// </summary>
        private string m_DBFileName = string.Empty;

        /// <summary>
        /// DB filename.
        /// </summary>
        public string DBFileName
        {
            get { return m_DBFileName; }
        }

        /// <summary>
        /// Parameter not found message.
        /// </summary>
        readonly protected string paramNotFound = "Parameter not found.";
        protected string InformationRaw = "Information";
        protected string KeyColNameParamRaw
        {
            get { return "key"; }
        }
        protected string ValueColNameParamRaw
        {
            get { return "value"; }
        }
        /// <summary>
        /// Row filter template: {0} is the column name and {1} is the search text, matched as the
        /// whole value.
        /// </summary>
        protected string format = "{0} = '{1}'";
        #endregion

        #region Member functions
        /// <summary>
        /// Opens the database file.
        /// </summary>
        /// <returns>true if file is opened</returns>
        private bool OpenDatabaseFile()
        {
            try
            {
                m_AnalysisSupportDB.Open(m_DBFileName);
                return true;
            }
            catch (Exception ex)
            {
                // Only the message is kept; the original exception type, inner exception and stack
                // trace are dropped. The same pattern is used in every catch block of this class.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Opens the database file.
        /// </summary>
        /// <param name="dbFileName">The DB file name.</param>
        /// <returns>true if file is opened</returns>
        private bool OpenDatabaseFile(string dbFileName)
        {
            // Stored on the instance, so later opens without an argument use this file too.
            m_DBFileName = dbFileName;
            return OpenDatabaseFile();
        }

        /// <summary>
        /// Closes the database.
        /// </summary>
        /// <returns>true if closed.</returns>
        private bool CloseDatabaseFile()
        {
            try
            {
                m_AnalysisSupportDB.Close();
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Initialize the database object.
        /// </summary>
        /// <param name="workflowParams">The workflow params.</param>
        public void Initialize(NameValueCollection workflowParams)
        {
            try
            {
                // Set once here; every public method below opens this file. A missing key gives
                // null, since the NameValueCollection indexer returns null.
                m_DBFileName = workflowParams[DBWorkflowResource.DBNameParamKey];
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Inserts the workflow information into the database.
        /// </summary>
        /// <param name="workflowItem">The workflow item.</param>
        public void InsertWorkflow(WorkflowItem workflowItem)
        {
            try
            {
                // Each public operation opens the file and closes it in finally, so no connection
                // stays open between calls, even after a failure.
                this.OpenDatabaseFile();
                m_AnalysisSupportDB.InsertWorkflow(workflowItem.SubmitDate, workflowItem.WorkflowName, workflowItem.WorkflowPath, workflowItem.WorkflowDisplayName, workflowItem.WorkflowShortName, workflowItem.DeleteWorkflowParamFile);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Get a list of workflow items within the specified date from the database.
        /// Postcondition: System.Collections.Generic.List{Zensaro.WorkflowFramework.WorkflowItem}
        /// </summary>
        /// <param name="totalDays">The total days.</param>
        /// <returns>List of workflow items.</returns>
        public List<WorkflowItem> GetWorkflowBySubmitDate(int totalDays)
        {
            try
            {
                OpenDatabaseFile();
                DataTable dataTable = m_AnalysisSupportDB.GetWorkflowBySubmitDate(totalDays);
                List<WorkflowItem> workflowItems = new List<WorkflowItem>();
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    WorkflowItem workflowItem = GetWorkflowItem(dataTable.Rows[i]);
                    //Get the workflow status if the job/workflow path exists.
                    //Thus, if the job/workflow path does not exist, means this has been manually deleted, so no need to retrieve this information.
                    if (File.Exists(workflowItem.WorkflowPath))
                    {
                        try
                        {
                            // This call is inside the try so that one unreadable job database
                            // skips that job instead of failing the whole list.
                            this.GetWorkflowDatabaseInfo(ref workflowItem, true);
                            workflowItems.Add(workflowItem);
                        }
                        catch (Exception)
                        {
                            //It is possible this is a bad or invalid access database.  
                            // Workflows with bad or invalid access database will not be listed.  Thus, an exception will not be thrown.
                        }
                    }
                }
                return workflowItems;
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
        /// Get all those workflow items passed the specified delete date from the database.
        /// Postcondition: System.Collections.Generic.List{Zensaro.WorkflowFramework.WorkflowItem}
        /// </summary>
        /// <param name="totalDays">The total days.</param>
        /// <returns>List of deleted workflow items.</returns>
        public List<WorkflowItem> GetWorkflowByDeleteDate(int totalDays)
        {
            try
            {
                OpenDatabaseFile();
                DataTable dataTable = m_AnalysisSupportDB.GetWorkflowByDeleteDate(totalDays);
                List<WorkflowItem> workflowItems = new List<WorkflowItem>();
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    WorkflowItem workflowItem = GetWorkflowItem(dataTable.Rows[i]);
                    //Get the workflow status if the job/workflow path exists.
                    //Thus, if the job/workflow path does not exist, means this has been manually deleted, so no need to retrieve this information.
                    if (File.Exists(workflowItem.WorkflowPath))
                    {
                        // There is no inner try here, so one unreadable job database makes the
                        // whole call throw.
                        this.GetWorkflowDatabaseInfo(ref workflowItem, true);
                    }
                    // Added even when the job file is missing; such items keep only the fields
                    // read from the history row.
                    workflowItems.Add(workflowItem);
                }
                return workflowItems;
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
        /// Gets the workflow database information.
        /// </summary>
        /// <param name="workflowHistoryItem">The workflow history item.</param>
        /// <param name="getAllData">if set to <c>true</c> [get all data].</param>
        private void GetWorkflowDatabaseInfo(ref WorkflowItem workflowHistoryItem, bool getAllData)
        {
            //Get APT workflow information.
            //Since the stored workflow directory is the path containing the access database
            //Therefore, needs to change a little bit.
            if (File.Exists(workflowHistoryItem.WorkflowPath))
            {
                IWorkflowDataAccess workflowDataAccess = new DBWorkflowDataAccess();
                NameValueCollection workflowParams = new NameValueCollection();
                //APT workflow access database name path.
                workflowParams.Add(DBWorkflowResource.DBNameParamKey, workflowHistoryItem.WorkflowPath);
                workflowDataAccess.Initialize(workflowParams);
                //Initializing workflow status.
                WorkflowStatus workflowStatus;
                string workflowID;
                string applicationID;
                workflowDataAccess.GetWorkflowStatus(out workflowStatus, out workflowID, out applicationID);
                workflowHistoryItem.WorkflowStatus = workflowStatus;
                //Setting workflowID and applicationID.
                workflowHistoryItem.WorkflowID = workflowID;
                workflowHistoryItem.ApplicationID = applicationID;
                //Get the other information.
                if (getAllData)
                {
                    WorkflowDBInformation workflowInformation = new WorkflowDBInformation();
                    workflowDataAccess.GetWorkflowInformation(ref workflowInformation);
                    // When the information is null, the type fields keep whatever values they held
                    // before.
                    if (workflowInformation != null)
                    {
                        workflowHistoryItem.ArrayType = workflowInformation.ArrayType;
                        workflowHistoryItem.AnalysisTypeDescription = workflowInformation.DisplayName;
                        workflowHistoryItem.AnalysisType = workflowInformation.AnalysisType;
                    }
                    //1. Get source files.
                    List<string> sourcefiles;
                    // Assigned through out, so the item gets whatever list the job database
                    // returns.
                    workflowDataAccess.GetSourcefiles(out sourcefiles);
                    workflowHistoryItem.Sourcefiles = sourcefiles;
                    //2. Get result files.
                    List<string> resultfiles = new List<string>();
                    workflowDataAccess.GetResultfiles(ref resultfiles);
                    workflowHistoryItem.Resultfiles = resultfiles;
                    workflowHistoryItem.ResultCount = resultfiles.Count;
                }
            }
        }

        /// <summary>
        /// Get the workflow item.
        /// Postcondition: WorkflowItem
        /// </summary>
        /// <param name="submitDate">The submit date.</param>
        /// <returns>Workflow item.</returns>
        public WorkflowItem GetWorkflowBySubmitDate(DateTime submitDate)
        {
            try
            {
                OpenDatabaseFile();
                DataTable dataTable = m_AnalysisSupportDB.GetWorkflowBySubmitDate(submitDate);
                // Zero rows and duplicate rows for the same submit date are both treated as an
                // error.
                if (dataTable.Rows.Count != 1)
                {
                    throw new Exception(DBWorkflowResource.WorkflowErr);
                }
                // Only the history row fields are filled here; status, IDs and files are not read
                // from the job database.
                return GetWorkflowItem(dataTable.Rows[0]);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Get all the workflow items in the database.
        /// Postcondition: System.Collections.Generic.List{Zensaro.WorkflowFramework.WorkflowItem}
        /// </summary>
        /// <returns>List of workflow items.</returns>
        public List<WorkflowItem> GetAllWorkflowHistoryItems()
        {
            try
            {
                OpenDatabaseFile();
                DataTable dataTable = m_AnalysisSupportDB.GetAllWorkflows();
                List<WorkflowItem> workflowItems = new List<WorkflowItem>();
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    WorkflowItem workflowItem = this.GetWorkflowItem(dataTable.Rows[i]);
                    // false reads only status, workflow ID and application ID, not the type or
                    // file lists. A missing job file is skipped silently inside the call.
                    this.GetWorkflowDatabaseInfo(ref workflowItem, false);
                    workflowItems.Add(workflowItem);
                }
                return workflowItems;
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Gets a workflow item from the data row.
        /// </summary>
        /// <param name="row">The data row.</param>
        /// <returns>WorkflowItem</returns>
        private WorkflowItem GetWorkflowItem(DataRow row)
        {
            WorkflowItem workflowItem = new WorkflowItem();
            // These column names must match the history table; a missing column makes DataRow
            // throw.
            m_AnalysisSupportDB.GetDbDateTime(row["submit_date"], ref workflowItem.SubmitDate);
            m_AnalysisSupportDB.GetDbString(row["workflow_name"], ref workflowItem.WorkflowName);
            m_AnalysisSupportDB.GetDbString(row["workflow_path"], ref workflowItem.WorkflowPath);           
            m_AnalysisSupportDB.GetDbString(row["display_name"], ref workflowItem.WorkflowDisplayName);
            m_AnalysisSupportDB.GetDbString(row["short_name"], ref workflowItem.WorkflowShortName);
            m_AnalysisSupportDB.GetDbString(row["delete_workflow_job"], ref workflowItem.DeleteWorkflowParamFile);
            return workflowItem;
        }

        /// <summary>
        /// Updates the workflow path to the new path.
        /// </summary>
        /// <param name="source">The source file/directory.</param>
        /// <param name="destination">The destination file/directory.</param>
        public void UpdateWorkflowPath(string source, string destination)
        {
            try
            {
                this.OpenDatabaseFile();
                m_AnalysisSupportDB.UpdateWorkflowPath(source, destination);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Updates the workflow path to the new path specified by the workflow item.
        /// </summary>
        /// <param name="workflowItem">The workflow item.</param>
        public void UpdateWorkflowPath(WorkflowItem workflowItem)
        {
            try
            {
                this.OpenDatabaseFile();
                // The record is found by its submit date, and its path is replaced with the item's
                // current WorkflowPath.
                m_AnalysisSupportDB.UpdateWorkflowPath(workflowItem.SubmitDate, workflowItem.WorkflowPath);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Updates the workflow date.
        /// </summary>
        /// <param name="workflowItem">The workflow item.</param>
        public void UpdateWorkflowDate(WorkflowItem workflowItem)
        {
            try
            {
                this.OpenDatabaseFile();
                // The record is found by the item's old submit date and re-dated to now. The
                // item's own SubmitDate is not changed, so later lookups with that item use a date
                // that no longer exists in the table.
                m_AnalysisSupportDB.UpdateWorkflowDate(workflowItem.SubmitDate, DateTime.Now);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Delete workflow database entry from workflow backup table where the workflow submitted date is beyond the specified date.
        /// </summary>
        /// <param name="keepTotalDays">The total days.</param>
        public void DeleteWorkflow(int keepTotalDays)
        {
            try
            {
                OpenDatabaseFile();
                // keepTotalDays is passed straight to the support layer, which does the date
                // comparison.
                m_AnalysisSupportDB.DeleteWorkflow(keepTotalDays);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Removes the workflow.
        /// </summary>
        /// <param name="submitDate">The submit date.</param>
        public void RemoveWorkflow(DateTime submitDate)
        {
            try
            {
                OpenDatabaseFile();
                // Removes by submit date, which the lookups above treat as a unique key.
                m_AnalysisSupportDB.RemoveWorkflow(submitDate);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Removes the workflow.
        /// </summary>
        /// <param name="jobParams">The job parameter file.</param>
        public void RemoveWorkflow(string jobParams)
        {
            try
            {
                OpenDatabaseFile();
                // Removes by job parameter file instead of by date.
                m_AnalysisSupportDB.RemoveWorkflow(jobParams);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }

        /// <summary>
        /// Gets the information value for the specified parameter' value or name.
        /// </summary>
        /// <param name="rowFilter">Specified parameter name or value.</param>
        /// <returns>Parameter value.</returns>
        public string GetInformationValue(string rowFilter)
        {
            try
            {
                OpenDatabaseFile();
                DataTable dataTable = m_AnalysisSupportDB.GetHistoryDatabaseInformation();
                // Only the key equal to rowFilter matches. The value is written into the filter
                // expression as it is given.
                dataTable.DefaultView.RowFilter = string.Format(this.format, this.KeyColNameParamRaw, rowFilter);
                if (dataTable.DefaultView.ToTable().Rows.Count == 0)
                {
                    // Outer catch turns this into a plain Exception carrying only this message, so
                    // callers cannot catch InstanceNotFoundException by type.
                    throw new InstanceNotFoundException(this.paramNotFound);
                }
                else
                {
                    // A DBNull value fails this cast, and the error comes back as a plain Exception.
                    string data = (string)dataTable.DefaultView[0][this.ValueColNameParamRaw];
                    // The filter is cleared only on this success path; a throw above leaves it
                    // set.
                    dataTable.DefaultView.RowFilter = string.Empty;
                    return data;
                }
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
            finally
            {
                CloseDatabaseFile();
            }
        }
        #endregion 
    } // end class
}
