// Stand-in for Hardcodet.Wpf.TaskbarNotification (not served here): the tray icon that the agent's
// MainWindow.xaml places (tb:TaskbarIcon with its ContextMenu) and NotificationDispather shows
// balloons over. WPF, so build only: it cannot run on this machine.
using System;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// The balloon's symbol. NotificationDispather parses the service's Icon number into it: 1
    /// information, 3 error.
    /// </summary>
    public enum BalloonIcon { Info = 1, Error = 3 }

    /// <summary>
    /// The icon in the notification area; its menu is the inherited ContextMenu.
    /// </summary>
    public class TaskbarIcon : FrameworkElement
    {
        /// <summary>
        /// Shows a balloon with title and message over the tray icon. No tray here.
        /// </summary>
        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            throw new NotSupportedException("TaskbarIcon is a build-only stand-in: no notification area here");
        }
    }
}
