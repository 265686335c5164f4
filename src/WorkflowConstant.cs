namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// A configuration row of the workflow template.
    /// </summary>
    public class WorkflowConstant
    {
        public string ConfigID;
        public string AnalysisType;
        public bool AllowProgressbar;
        public bool AllowViewResults;
    }
}
