/*
 * Backs the send-report dialog with process name, details and failure text, each raising change
 * notifications. It also owns a repeating timer that, each time it fires, sends a
 * ShowBalloonMessage reminder to the NotificationDispather actor.
 */
using System;
using System.Timers;
using Welletec.AU.DiagnosticNotificationPlugin.Controls;
using Welletec.GARVANEX.DiagnosticService.Common;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    public class SendInfoDlgModel : BaseModel
    {
        public Timer Timer;
        public SendInfoDlgModel()
        {
            // 600000 ms is 10 minutes; AutoReset keeps the event repeating until Stop is called.
            Timer = new Timer
            {
                Interval = 600000,
                AutoReset = true,
            };
            Timer.Elapsed += TimedEvent;
        }
        
        #region Текст ошибки, если есть - или пустая строка

        private string _failureText;
        private string _processName;
        private string _detailsInformation;

        public string ProcessName
        {
            get => _processName;
            set
            {
                // Notification is raised only on an actual change, so assigning the same value
                // does not refresh bindings.
                if (_processName != value)
                {
                    _processName = value;
                    NotifyPropertyChanged("ProcessName");
                }
            }
        }

        public string DetailsInformation
        {
            get => _detailsInformation;
            set
            {
                if (_detailsInformation != value)
                {
                    _detailsInformation = value;
                    NotifyPropertyChanged("DetailsInformation");
                }
            }
        }

       public string FailureText
        {
            get => _failureText;
            set
            {
                if (_failureText != value)
                {
                    _failureText = value;
                    NotifyPropertyChanged("FailureText");
                }
            }
        }

        /// <summary>
        /// The message has IsServiceDone true, so on receipt NotificationDispather releases the
        /// work mutex and stops DiagnosticNotificationControl.Model.Timer; Icon 1 yields an
        /// Information toast. Any exception from the send is ignored.
        /// </summary>
        private void TimedEvent(Object Source, ElapsedEventArgs e)
        {

            try
            {
                DiagnosticNotificationControl.Model.NotificationSystem.ActorSelection(
                "akka.tcp://NotificationSystem@localhost:7084/user/NotificationSupervisor/NotificationDispather").Tell(new ShowBalloonMessage { Header = "Диагностика", Message = "У вас есть неотправленные отчёты", Icon = 1, IsServiceDone = true });
            }
            catch(Exception)
            {

            }

        }

        #endregion
    }
}
