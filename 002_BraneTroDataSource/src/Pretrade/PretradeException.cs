/*
 * Defines the exception thrown when an order fails a pretrade check; only the constructor taking
 * an inner exception prefixes the message with "[Pretrade] ".
 */
using System;

namespace BraneTro.DataSource.Pretrade
{
    public class PretradeException : Exception
    {
        public PretradeException()
        {
        }

        public PretradeException(string message) : base(message)
        {
        }

        public PretradeException(string message, Exception inner)
            : base("[Pretrade] " + message, inner)
        {
        }
    }
}
