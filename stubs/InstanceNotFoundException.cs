// Stand-in: System.Management.Instrumentation.InstanceNotFoundException belongs to the .NET
// Framework's System.Core, which neither .NET 10 nor any served package holds. Only the message
// constructor that WorkflowHistoryDataAccess calls is here.
using System;

namespace System.Management.Instrumentation
{
    /// <summary>
    /// Thrown when a requested instance is not found.
    /// </summary>
    public class InstanceNotFoundException : Exception
    {
        public InstanceNotFoundException(string message)
            : base(message)
        {
        }
    }
}
