using System;
using System.Data;

namespace Zensaro.Data.SQLite
{
    /// <summary>
    /// The queries on the history database of submitted workflows (see Schema/WorkflowHistory.sql).
    /// A submit date is the key of a record.
    /// </summary>
    public class SQLiteAnalysisSupport : SQLiteDatabase
    {
        #region Members
        // Members
        private const string HistoryColumns = "SELECT submit_date, workflow_name, workflow_path, display_name, short_name, " +
            "delete_workflow_job FROM WorkflowHistory ";
        #endregion

        #region Public Methods
        public void InsertWorkflow(DateTime submitDate, string workflowName, string workflowPath, string displayName,
            string shortName, string deleteWorkflowJob)
        {
            ExecuteNonQuery("INSERT INTO WorkflowHistory (submit_date, workflow_name, workflow_path, display_name, short_name, " +
                "delete_workflow_job) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                submitDate, workflowName, workflowPath, displayName, shortName, deleteWorkflowJob);
        }

        /// <summary>
        /// The workflows submitted within the last totalDays days.
        /// </summary>
        public DataTable GetWorkflowBySubmitDate(int totalDays)
        {
            return GetDataTable(HistoryColumns + "WHERE submit_date >= @p0 ORDER BY submit_date", DaysAgo(totalDays));
        }

        /// <summary>
        /// The workflows submitted more than totalDays days ago.
        /// </summary>
        public DataTable GetWorkflowByDeleteDate(int totalDays)
        {
            return GetDataTable(HistoryColumns + "WHERE submit_date < @p0 ORDER BY submit_date", DaysAgo(totalDays));
        }

        public DataTable GetWorkflowBySubmitDate(DateTime submitDate)
        {
            return GetDataTable(HistoryColumns + "WHERE submit_date = @p0", submitDate);
        }

        public DataTable GetAllWorkflows()
        {
            return GetDataTable(HistoryColumns + "ORDER BY submit_date");
        }

        /// <summary>
        /// Moves every workflow path under source to the same place under destination.
        /// </summary>
        public void UpdateWorkflowPath(string source, string destination)
        {
            ExecuteNonQuery("UPDATE WorkflowHistory SET workflow_path = @p1 || substr(workflow_path, length(@p0) + 1) " +
                "WHERE substr(workflow_path, 1, length(@p0)) = @p0", source, destination);
        }

        public void UpdateWorkflowPath(DateTime submitDate, string workflowPath)
        {
            ExecuteNonQuery("UPDATE WorkflowHistory SET workflow_path = @p1 WHERE submit_date = @p0", submitDate, workflowPath);
        }

        public void UpdateWorkflowDate(DateTime submitDate, DateTime newSubmitDate)
        {
            ExecuteNonQuery("UPDATE WorkflowHistory SET submit_date = @p1 WHERE submit_date = @p0", submitDate, newSubmitDate);
        }

        /// <summary>
        /// Removes the workflows submitted more than keepTotalDays days ago.
        /// </summary>
        public void DeleteWorkflow(int keepTotalDays)
        {
            ExecuteNonQuery("DELETE FROM WorkflowHistory WHERE submit_date < @p0", DaysAgo(keepTotalDays));
        }

        public void RemoveWorkflow(DateTime submitDate)
        {
            ExecuteNonQuery("DELETE FROM WorkflowHistory WHERE submit_date = @p0", submitDate);
        }

        /// <summary>
        /// Removes the workflow whose delete-workflow job has this param file.
        /// </summary>
        public void RemoveWorkflow(string deleteWorkflowJob)
        {
            ExecuteNonQuery("DELETE FROM WorkflowHistory WHERE delete_workflow_job = @p0", deleteWorkflowJob);
        }

        public DataTable GetHistoryDatabaseInformation()
        {
            return GetDataTable("SELECT key, value FROM Information");
        }
        #endregion

        #region Private Methods
        private static DateTime DaysAgo(int totalDays)
        {
            return DateTime.Now.AddDays(-totalDays);
        }
        #endregion
    }
}
