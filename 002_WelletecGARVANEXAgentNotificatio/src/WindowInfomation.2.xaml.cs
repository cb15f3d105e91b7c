using System.Windows;
using Microsoft.Win32;

namespace Welletec.GARVANEX.AgentNotification
{
    public partial class WindowInfomation : Window
    {
        private static WindowInfomation _instance;
        public string CurrentVersion { get; set; } = "";
        public string AgentId { get; set; }

        public WindowInfomation()
        {
            InitializeComponent();
            AgentId = App.AgentId;

            // The version is read from HKLM. If the key is missing, CurrentVersion stays an empty
            // string.
            var settings = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).OpenSubKey(@"SOFTWARE\WELLETEC\GARVANEX3.0\DiagnosticSettings", false);
            if (settings != null)
                CurrentVersion = string.Format("Версия: {0}", settings.GetValue("CurrentVersion", ""));

            DataContext = this;
        }

        /// <summary>
        /// Created on first access and then reused. The close button only hides the window, so the
        /// same instance is shown again.
        /// </summary>
        public static WindowInfomation Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WindowInfomation();
                return _instance;
            }
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e) => Hide();
    }
}
