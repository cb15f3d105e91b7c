// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (not served here): the folder picker that the
// agent's WindowSettings opens, handing on to Windows Forms' FolderBrowserDialog. Its owner is a
// WPF window, so build only: it cannot run on this machine.
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult { Ok, Cancel }

    public class CommonOpenFileDialog : IDisposable
    {
        private readonly FolderBrowserDialog dialog = new FolderBrowserDialog();

        /// <summary>
        /// Set by the caller; FolderBrowserDialog picks one folder whatever they say.
        /// </summary>
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public bool RestoreDirectory { get; set; }
        public string InitialDirectory { get; set; }
        public string FileName => dialog.SelectedPath;

        public CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            dialog.SelectedPath = InitialDirectory;
            var owner = new NativeWindow();
            owner.AssignHandle(new WindowInteropHelper(ownerWindow).Handle);
            try
            {
                return dialog.ShowDialog(owner) == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
            }
            finally
            {
                owner.ReleaseHandle();
            }
        }

        public void Dispose() => dialog.Dispose();
    }
}
