using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Akka.Actor;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin.Controls
{
    /// <summary>
    /// Kind of a toast. The service's Icon numbers parse to it by value: 3 is Error.
    /// </summary>
    public enum ToastNotificationType
    {
        Information,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// The control the host loads and places. It owns the plug-in's state (Model) and starts the
    /// actor system that the diagnostic service talks to.
    /// </summary>
    public partial class DiagnosticNotificationControl : UserControl
    {
        public static SendInfoDlgModel Model;

        public DiagnosticNotificationControl()
        {
            InitializeComponent();

            Model = new SendInfoDlgModel();
            DataContext = Model;
            // The dispatcher shows its toasts through this control.
            NotificationDispather.ParentControl = this;

            try
            {
                CreateActorSystem();
            }
            catch (Exception ex)
            {
                // Without the actor system, for example when port 7084 is already in use, the
                // control only shows its texts.
                Model.Logger.Error($"{ex.Message} {ex.StackTrace}");
            }
        }

        private static void CreateActorSystem()
        {
            var systemName = "NotificationSystem";
            // The same system as the agent's: remote on localhost port 7084 only, so the service
            // reaches either of them at one address.
            Model.NotificationSystem = ActorSystem.Create(systemName, Akka.Configuration.ConfigurationFactory.ParseString(NotificationSystemConfig.Hocon));

            Model.NotificationSystem.ActorOf(Props.Create(() => new NotificationSupervisor()), "NotificationSupervisor");
        }

        /// <summary>
        /// A small borderless topmost window at the bottom right of the work area, closed after
        /// duration. The border colour tells the type.
        /// </summary>
        public void ShowMessage(string header, string text, TimeSpan duration, ToastNotificationType type)
        {
            var panel = new StackPanel { Margin = new Thickness(8) };
            panel.Children.Add(new TextBlock { Text = header, FontWeight = FontWeights.Bold });
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });

            var toast = new Window
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Topmost = true,
                ShowActivated = false,
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 360,
                BorderThickness = new Thickness(2),
                BorderBrush = type == ToastNotificationType.Error ? Brushes.Red
                    : type == ToastNotificationType.Warning ? Brushes.Orange
                    : type == ToastNotificationType.Success ? Brushes.Green
                    : Brushes.SteelBlue,
                Content = panel
            };
            toast.Loaded += (s, e) =>
            {
                toast.Left = SystemParameters.WorkArea.Right - toast.ActualWidth;
                toast.Top = SystemParameters.WorkArea.Bottom - toast.ActualHeight;
            };

            var timer = new DispatcherTimer { Interval = duration };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                toast.Close();
            };
            toast.Show();
            timer.Start();
        }
    }
}
