/*
 * Declares the operations on the history of submitted workflows. Records are added, listed by
 * submit-date window or all at once, have their paths or dates changed, and are removed by age, by
 * submit date or by job params string; Initialize comes first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Zensaro.WorkflowFramework
{
    /// <summary>
    /// Access to the history database of submitted workflows.
    /// </summary>
    public interface IWorkflowHistoryDataAccess
    {
        void Initialize(NameValueCollection workflowParams);
        void InsertWorkflow(WorkflowItem workflowItem);
        List<WorkflowItem> GetWorkflowBySubmitDate(int totalDays);
        List<WorkflowItem> GetWorkflowByDeleteDate(int totalDays);
        WorkflowItem GetWorkflowBySubmitDate(DateTime submitDate);
        List<WorkflowItem> GetAllWorkflowHistoryItems();
        void UpdateWorkflowPath(string source, string destination);
        void UpdateWorkflowPath(WorkflowItem workflowItem);
        void UpdateWorkflowDate(WorkflowItem workflowItem);
        void DeleteWorkflow(int keepTotalDays);
        void RemoveWorkflow(DateTime submitDate);
        void RemoveWorkflow(string jobParams);
        string GetInformationValue(string rowFilter);
    }
}
