/*
 * Nests one exception type that only passes a message and an optional inner exception to
 * Exception.
 */
using System;

namespace FennoNex
{
    public class Exceptions
    {
        public class NotifyUserException : Exception
        {
            public NotifyUserException(string message, Exception? innerException = null)
                : base(message, innerException)
            {
            }
        }
    }
}
