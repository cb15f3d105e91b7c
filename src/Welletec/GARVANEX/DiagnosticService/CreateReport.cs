/*
 * Holds a process's id, name and display name for a report.
 */
namespace Welletec.GARVANEX.DiagnosticService
{
    public class CreateReport
    {
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string DisplayName { get; set; }
		/// <summary>
		/// The report id is just the process id as text, so 4120 gives "4120".
		/// </summary>
		public string ReportId => ProcessId.ToString();

		public CreateReport(int ProcessId, string ProcessName, string DisplayName)
        {
            this.ProcessId = ProcessId;
            this.ProcessName = ProcessName;
            this.DisplayName = DisplayName;
        }
    }
}
