namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// One job of a workflow run, with the jobs that follow it on success, failure or cancel.
    /// </summary>
    public class WorkflowJobItem
    {
        public string JobID;
        public JobStatus JobStatus;
        public string SuccessJobID;
        public string FailureJobID;
        public string CancelJobID;
        public bool AllowResume;
    }
}
