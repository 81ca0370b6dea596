/*
 * Application notifications: the service the host registers in Locator to show a message to the
 * user, the kind of a message and how long a data source wants its message kept.
 */
namespace BraneTro.Notification
{
    public enum NotificationType
    {
        Error,
    }

    public enum ExpiredTimeType
    {
        Temporary,
    }

    public interface INotificator
    {
        /// <summary>
        /// Shows a message of the given kind; source names who reports it and code identifies the
        /// message.
        /// </summary>
        void NotifyApplicationMessage(NotificationType type, string message, string source, int code);
    }
}
