// Stand-in for the Enterprise Library logging block: writes each entry as one line on standard
// output, which every AppDomain of the process shares.
using System;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        public static void Write(LogEntry log)
        {
            Console.WriteLine("{0} {1} [{2}] {3}", log.Severity, log.Title, string.Join(", ", log.Categories),
                (log.Message ?? "").Replace(Environment.NewLine, " "));
        }
    }
}
