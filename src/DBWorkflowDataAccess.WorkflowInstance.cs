using System.Data;

namespace Zensaro.WorkflowFramework
{
    public partial class DBWorkflowDataAccess
    {
        #region Private Methods
        /// <summary>
        /// Builds the workflow run with the status, links and AllowResume of each of its jobs, in
        /// job order, from the open database.
        /// </summary>
        /// <param name="workflowID">The workflow ID.</param>
        /// <param name="workflow">The workflow.</param>
        private void GetWorkflowInstance(string workflowID, out Workflow workflow)
        {
            workflow = new Workflow();
            DataTable dt = m_sqlLiteWorkflow.GetWorkflowJobRuns(workflowID);

            foreach (DataRow dr in dt.Rows)
            {
                WorkflowJobItem item = new WorkflowJobItem();
                m_sqlLiteWorkflow.GetDbString(dr["job_id"], ref item.JobID);
                m_sqlLiteWorkflow.GetDbString(dr["success_job_id"], ref item.SuccessJobID);
                m_sqlLiteWorkflow.GetDbString(dr["failure_job_id"], ref item.FailureJobID);
                m_sqlLiteWorkflow.GetDbString(dr["cancel_job_id"], ref item.CancelJobID);
                m_sqlLiteWorkflow.GetDbBool(dr["allow_resume"], ref item.AllowResume);
                item.JobStatus = new JobStatus();
                item.JobStatus.StatusValue = ConvertStringToStatusType(dr["status"].ToString());

                workflow.JobItemList.Add(item);
            }
        }
        #endregion
    }
}
