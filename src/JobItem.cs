namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// A job defined by the workflow template.
    /// </summary>
    public class JobItem
    {
        public string JobID;
        public string JobParams;
        public string ExecutableName;
        public string JobType;
        public string JobName;
        public bool IsDeleteWorkflowJob;
    }
}
