/*
 * Holds the report directory and a user app-data directory.
 */
using System.IO;

namespace Welletec.GARVANEX.DiagnosticService
{
    public class CreatorComplited
    {
        public DirectoryInfo ReportDir { get; set; }
        public DirectoryInfo UserAppdataPath { get; set; }
    }
}
