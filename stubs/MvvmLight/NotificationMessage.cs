// Stands in for GalaSoft.MvvmLight.Messaging.NotificationMessage (MvvmLight 5.x).
namespace GalaSoft.MvvmLight.Messaging
{
    /// <summary>
    /// Unlike MvvmLight's NotificationMessage, this one does not derive from MessageBase and has no
    /// Target or three-argument constructor.
    /// </summary>
    public class NotificationMessage
    {
        public NotificationMessage(string notification)
        {
            Notification = notification;
        }

        public NotificationMessage(object sender, string notification)
        {
            Sender = sender;
            Notification = notification;
        }

        public string Notification { get; private set; }

        public object Sender { get; protected set; }
    }
}
