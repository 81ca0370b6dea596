/*
 * Reports memory trouble: logs it and shows it through the INotificator registered in Locator, if
 * there is one.
 */
using Microsoft.Extensions.Logging;
using BraneTro.DataSource;
using BraneTro.Logging;
using BraneTro.Notification;
using BraneTro.Utils;

namespace BraneTro.DataCommon
{
    public static class NotificationUtils
    {
        private static readonly ILogger s_log = LoggerManager.GetLogger<BaseData>();

        /// <summary>
        /// Called where an OutOfMemoryException was caught; place names the code that caught it.
        /// </summary>
        public static void RaiseOutOfMemoryError(string place)
        {
            Notify("Out of memory in " + place, place);
        }

        /// <summary>
        /// Called before a large allocation; lets MemoryUtils collect garbage and alerts when it
        /// reports the memory as low.
        /// </summary>
        public static void CheckMemoryAndAlert(IDataSource ds, string place)
        {
            if (MemoryUtils.CheckGC())
                Notify("Low memory in " + place + " (" + ds?.Name + ")", place);
        }

        private static void Notify(string message, string place)
        {
            LoggerManager.Error(s_log, message);
            Locator.Current?.GetInstance<INotificator>()?.NotifyApplicationMessage(NotificationType.Error, message, place, 0);
        }
    }
}
