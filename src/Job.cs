namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The details of one job of a workflow run.
    /// </summary>
    public class Job
    {
        public string AppID;
        public string ID;
        public string ExecutableName;
        public string JobParams;
        public string Description;
        public JobStatus Status;
        public string WorkflowID;
    }
}
