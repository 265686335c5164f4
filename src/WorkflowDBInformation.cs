namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The template information of a workflow job database.
    /// </summary>
    public class WorkflowDBInformation
    {
        public string AnalysisType;
        public string ArrayType;
        public string ContentVersion;
        public string CreateDate;
        public string DisplayName;
        public string IntendedUse;
        public string NAVersion;
        public string SchemaVersion;
        public string DefaultParamFile;
    }
}
