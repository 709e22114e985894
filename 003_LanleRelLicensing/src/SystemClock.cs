/*
 * Supplies the real current UTC time to the licensing code.
 */
using System;

namespace LanleRel.Licensing
{
    public sealed class SystemClock : ISystemClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
