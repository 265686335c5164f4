namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The run state of a workflow or of one of its jobs, stored by name in the job database.
    /// </summary>
    public enum ExecutionStatus
    {
        Created,
        Running,
        Completed,
        Failed,
        Cancelled
    }
}
