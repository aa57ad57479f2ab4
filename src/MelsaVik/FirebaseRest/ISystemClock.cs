/*
 * Supplies the current UTC time through an interface, so callers can be given any clock.
 */
using System;

namespace MelsaVik.FirebaseRest
{
    public interface ISystemClock
    {
        DateTimeOffset UtcNow { get; }
    }
}
