using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Windows;

namespace Welletec.GARVANEX.AgentNotification
{
    public partial class WindowSettings : Window
    {
        public WindowSettingsModel Model;
        private static WindowSettings _instance;
        public WindowSettings()
        {
            InitializeComponent();
            Model = new WindowSettingsModel(this);
            DataContext = Model;
        }

        /// <summary>
        /// Each time the window becomes visible, a fresh model rereads the registry. Edits from an
        /// earlier opening that was closed without saving are dropped.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (Visibility == Visibility.Visible)
            {
                Model = new WindowSettingsModel(this);
                DataContext = Model;
            }
        }

        public static WindowSettings Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new WindowSettings();
                return _instance;
            }
        }

        private void btn_Save_Click(object sender, RoutedEventArgs e)
        {
            Model.Save();
            Hide();
        }
        private void btn_Close_Click(object sender, RoutedEventArgs e) => Hide();

        private void btn_OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            using (CommonOpenFileDialog dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
                dialog.Multiselect = false;
                dialog.RestoreDirectory = true;

                // Assigning through the model's LocalPath setter re-runs the folder validation and
                // updates IsValid.
                if (dialog.ShowDialog(this) == CommonFileDialogResult.Ok)
                    Model.LocalPath = dialog.FileName;
            }
        }
    }
}
