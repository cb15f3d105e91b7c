using System.ComponentModel;
using System.Threading;
using Akka.Actor;
using NLog;

namespace Welletec.AU.DiagnosticNotificationPlugin
{
    /// <summary>
    /// Property change notification for the bound models, and the plug-in's shared state that the
    /// actors reach through DiagnosticNotificationControl.Model.
    /// </summary>
    public abstract class BaseModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set by the control once the actor system on port 7084 is created.
        /// </summary>
        public ActorSystem NotificationSystem;

        /// <summary>
        /// The host's work mutex while the service builds a crash report.
        /// </summary>
        public Mutex onwork;

        private bool _inProgress;
        private string _messageHeader;
        private string _messageText;

        public bool InProgress
        {
            get => _inProgress;
            set
            {
                if (_inProgress != value)
                {
                    _inProgress = value;
                    NotifyPropertyChanged("InProgress");
                }
            }
        }

        public string MessageHeader
        {
            get => _messageHeader;
            set
            {
                if (_messageHeader != value)
                {
                    _messageHeader = value;
                    NotifyPropertyChanged("MessageHeader");
                }
            }
        }

        public string MessageText
        {
            get => _messageText;
            set
            {
                if (_messageText != value)
                {
                    _messageText = value;
                    NotifyPropertyChanged("MessageText");
                }
            }
        }
    }
}
