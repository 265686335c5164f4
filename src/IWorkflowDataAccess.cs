/*
 * Declares the calls a runner makes on one workflow job database. Initialize takes the parameters
 * and comes first; the remaining members read the run's status and ids, the template information,
 * and the source and result file lists.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Access to one workflow job database.
    /// </summary>
    public interface IWorkflowDataAccess
    {
        void Initialize(NameValueCollection workflowParams);
        void GetWorkflowStatus(out WorkflowStatus workflowStatus, out string workflowid, out string applicationid);
        bool GetWorkflowInformation(ref WorkflowDBInformation dbInfo);
        void GetSourcefiles(out List<string> sourcefiles);
        void GetResultfiles(ref List<string> resultfiles);
    }
}
