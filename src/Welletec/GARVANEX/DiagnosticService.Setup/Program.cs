using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Deployment.WindowsInstaller;

namespace Welletec.GARVANEX.DiagnosticService.Setup
{
    /// <summary>
    /// Программа установки службы диагностики: устанавливает, обновляет или удаляет (/uninstall)
    /// встроенный пакет MSI без пользовательского интерфейса.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Удалить установленный продукт (ключ /uninstall).
        /// </summary>
        internal static bool Uninstall;

        /// <summary>
        /// Перезагрузить компьютер после установки (ключ /forcereboot).
        /// </summary>
        internal static bool ForceReboot;

        /// <summary>
        /// Код завершения программы установки (код Windows Installer: 0, 1602, 3010 ...).
        /// </summary>
        internal static int ExitCode;

        /// <summary>
        /// Приложения, которые следует закрыть для продолжения установки.
        /// </summary>
        internal static List<string> filesinuse = new List<string>();

        [STAThread]
        internal static int Main(string[] args)
        {
            Uninstall = args.Contains("/uninstall", StringComparer.OrdinalIgnoreCase);
            ForceReboot = args.Contains("/forcereboot", StringComparer.OrdinalIgnoreCase);
            Installer.SetExternalUI(FilesInUse, InstallLogModes.FilesInUse);

            MsiInstallation installation = new MsiInstallation("Welletec.GARVANEX.DiagnosticService.msi");
            installation.Analyze();
            if (installation.IsApplicable)
            {
                installation.SilentInstall();
            }
            installation.Delete();
            return ExitCode;
        }

        /// <summary>
        /// Показывает приложения, занимающие файлы пакета (по одному в строке сообщения),
        /// и возвращает выбор пользователя: Retry - проверить снова, Cancel - прервать установку.
        /// </summary>
        private static MessageResult FilesInUse(InstallMessage messageType, string message, MessageButtons buttons, MessageIcon icon, MessageDefaultButton defaultButton)
        {
            filesinuse = message.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            using (DTFFilesInUse form = new DTFFilesInUse())
            {
                return form.ShowDialog() == DialogResult.Retry ? MessageResult.Retry : MessageResult.Cancel;
            }
        }
    }

    /// <summary>
    /// Источник ожидаемой перезагрузки, найденный <see cref="MsiInstallation.GetRestartPending"/>.
    /// </summary>
    public enum PendingRestartSource
    {
        NoRestart,
        WindowsUpdate,
        RenameComputer,
        ComponentBasedServicing,
        WindowsInstallerAnotherPocess,
        WindowsInstallerRebootRequired
    }
}
