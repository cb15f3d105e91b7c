// Stand-in for System.Diagnostics.Eventing.Reader (EventLogSession, PathType), which Mono's
// System.Core lacks at run time. Compiled into the service on non-Windows systems, where it
// shadows the framework type. ExportLog writes the entries of the named classic event log
// (System.Diagnostics.EventLog) to the target file as text, one entry a line; the XPath query is
// not evaluated. A log that this machine has never written is exported empty.
using System.IO;
using System.Linq;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogSession : IDisposable
    {
        public void ExportLog(string path, PathType pathType, string query, string targetFilePath)
        {
            var lines = EventLog.Exists(path)
                ? new EventLog(path).Entries.Cast<EventLogEntry>().Select(e =>
                    $"{e.TimeGenerated:o}\t{e.EntryType}\t{e.Source}\t{e.InstanceId}\t{e.Message}")
                : Enumerable.Empty<string>();
            File.WriteAllLines(targetFilePath, lines);
        }

        public void Dispose() { }
    }
}
