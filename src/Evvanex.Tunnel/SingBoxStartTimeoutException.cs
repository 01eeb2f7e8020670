/*
 * TimeoutException subtype carrying only a message, so callers can catch it separately.
 */
using System;

namespace Evvanex.Tunnel
{
    public sealed class SingBoxStartTimeoutException : TimeoutException
    {
        public SingBoxStartTimeoutException(string message) : base(message)
        {
        }
    }
}
