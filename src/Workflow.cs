using System.Collections.Generic;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// A workflow run with the state of each of its jobs.
    /// </summary>
    public class Workflow
    {
        public List<WorkflowJobItem> JobItemList = new List<WorkflowJobItem>();
    }
}
