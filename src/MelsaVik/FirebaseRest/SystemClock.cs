/*
 * Supplies the real current UTC time through ISystemClock.
 */
using System;

namespace MelsaVik.FirebaseRest
{
    public sealed class SystemClock : ISystemClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
