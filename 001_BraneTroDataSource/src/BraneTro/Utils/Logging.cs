/*
 * Exception log of the bar utilities, written through the DataSource logger while On is set.
 */
using System;
using BraneTro.Logging;
using Microsoft.Extensions.Logging;

namespace BraneTro.Utils
{
    public static class Logging
    {
        public static bool On { get; set; } = true;

        public static readonly ILogger DataSource = LoggerManager.GetLogger<DataSource.IDataSource>();

        public static void Exception(ILogger log, string message, Exception exception)
        {
            LoggerManager.Error(log, message, exception);
        }
    }
}
