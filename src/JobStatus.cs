namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The status of one job of a workflow run.
    /// </summary>
    public class JobStatus
    {
        public ExecutionStatus StatusValue;
        public string StatusDescription;
    }
}
