/*
 * Log sink for DisposeHelper, installed through DisposeHelperLoggerFacade.
 */
using System;

namespace BraneTro.Utils
{
    public interface IDisposeHelperLogger
    {
        void Debug(string message);

        void Warn(Exception exception);

        void Error(Exception exception);
    }
}
