namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The progress settings of one job.
    /// </summary>
    public class JobProgress
    {
        public string JobID;
        public int JobOrder;
        public int NumSteps;
        public int StepsPerSourceFile;
        public float Rate;
    }
}
