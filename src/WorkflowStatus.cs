namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The status of a workflow run.
    /// </summary>
    public class WorkflowStatus
    {
        public ExecutionStatus StatusValue;
        public string StatusDescription;
    }
}
