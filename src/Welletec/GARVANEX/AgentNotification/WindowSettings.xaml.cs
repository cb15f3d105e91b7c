/*
 * Settings window bound to a WindowSettingsModel, kept as one lazily created instance that is
 * hidden rather than closed. Each time it becomes visible, a fresh model replaces the old one, so
 * edits left unsaved on a previous showing are discarded. Save calls the model's Save and hides
 * the window; Close only hides it; the folder button fills LocalPath from a folder picker.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Forms;

namespace Welletec.GARVANEX.AgentNotification
{
    public partial class WindowSettings : Window
    {
        /// <summary>
        /// Replaced on every showing, so code holding an earlier reference sees a model no longer
        /// bound to the window.
        /// </summary>
        public WindowSettingsModel Model;

        public WindowSettings()
        {

            InitializeComponent();

            Model = new WindowSettingsModel(this);

            DataContext = Model;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged fires on both show and hide; only showing rebuilds the model.
            if (Visibility == Visibility.Visible)
            {
                Model = new WindowSettingsModel(this);
                DataContext = Model;
            }
        }

        private static WindowSettings _instance;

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
            // Save runs before Hide, so the window disappears only if Save returns without
            // throwing.
            Model.Save();
            Hide();
        }

        private void btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void btn_OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new CommonOpenFileDialog())
            {
                dialog.IsFolderPicker = true;
                dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
                dialog.Multiselect = false;
                dialog.RestoreDirectory = true;

                // Passing this makes the picker modal to the window; on cancel LocalPath keeps its
                // value.
                // Assigning through the model's LocalPath setter re-runs the folder validation and
                // updates IsValid.
                if (dialog.ShowDialog(this) == CommonFileDialogResult.Ok)
                {
                    Model.LocalPath = dialog.FileName;
                }

            }
        }
    }
}
