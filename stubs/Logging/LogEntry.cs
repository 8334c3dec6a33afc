// Stand-in for the Enterprise Library logging block: the entry that Logger.Write takes.
using System.Collections.Generic;
using System.Diagnostics;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public class LogEntry
    {
        public int EventId;
        public int Priority;
        public string Title;
        public ICollection<string> Categories = new List<string>();
        public string Message;
        public TraceEventType Severity;
    }
}
