/*
 * Information window that shows the agent id and installed version and is bound to itself. It is
 * created lazily through Instance, and the close button only hides it, so one window object is
 * reused for the whole run.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Welletec.GARVANEX.AgentNotification
{
    public partial class WindowInfomation : Window
    {


        private static WindowInfomation _instance;
        public string AgentId { get; set; }
        public string CurrentVersion { get; set; } = "";

        public WindowInfomation()
        {
            InitializeComponent();
            AgentId = App.AgentId;

            var RegHCLM = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);

            // Read-only HKLM lookup done once in the constructor. If the key is missing, the
            // version text stays empty, and later registry changes are not shown by the reused
            // instance.
            using (var Key = RegHCLM.OpenSubKey("SOFTWARE\\WELLETEC\\GARVANEX3.0\\DiagnosticSettings", false))

            if (Key != null)
            {
                CurrentVersion = $"Версия: {Key.GetValue("CurrentVersion", "")}";
            }

            DataContext = this;
        }

        public static WindowInfomation Instance

        {
            get
            {
                if (_instance == null)
                    _instance = new WindowInfomation();

                return _instance;
            }
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }
    }
}
