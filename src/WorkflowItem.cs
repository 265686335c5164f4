using System;
using System.Collections.Generic;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// A submitted workflow as the history database records it, with what its job database holds.
    /// </summary>
    public class WorkflowItem
    {
        public DateTime SubmitDate;
        public string WorkflowName;
        public string WorkflowPath;
        public string WorkflowDisplayName;
        public string WorkflowShortName;
        public string DeleteWorkflowParamFile;
        public WorkflowStatus WorkflowStatus;
        public string WorkflowID;
        public string ApplicationID;
        public string ArrayType;
        public string AnalysisTypeDescription;
        public string AnalysisType;
        public List<string> Sourcefiles;
        public List<string> Resultfiles;
        public int ResultCount;
    }
}
