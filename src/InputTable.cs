using System.Collections.Generic;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// The rows of data files that a user selected for a workflow.
    /// </summary>
    public class InputTable
    {
        public List<InputRow> Rows = new List<InputRow>();
    }
}
