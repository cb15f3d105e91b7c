using System.IO;
using SDInfoMini;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// The report request of the service and the plug-in. SDInfo builds the whole XML report, so
    /// the section switches that callers pass select nothing.
    /// </summary>
    public class Report
    {
        public static bool GetApplicationLogs = true;

        public Report GetReport(params object[] sections) => this;
    }

    public static class XmlReport
    {
        public static void CreateReport(Report report, string fileName, params bool[] sections) => new SDInfo().CreateReport(fileName);
    }

    public static class DxDiagInfo
    {
        /// <summary>
        /// Writes the dxdiag XML to SD_Info_dxdiag.xml in the temp folder, the file the service
        /// names when it builds a report.
        /// </summary>
        public static void WriteDxDiagIntoFile() => new SDInfo().GetDXDiag().Save(Path.Combine(Path.GetTempPath(), "SD_Info_dxdiag.xml"));
    }
}
