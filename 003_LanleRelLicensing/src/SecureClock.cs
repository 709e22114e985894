/*
 * Detects a local clock set back behind stored license timestamps, and picks a reference time,
 * preferring server time when known.
 */
using System;

namespace LanleRel.Licensing
{
    public sealed class SecureClock
    {
        private readonly TimeSpan allowedSkew;

        public SecureClock(TimeSpan allowedSkew)
        {
            allowedSkew = allowedSkew < TimeSpan.Zero ? TimeSpan.Zero : allowedSkew;
            this.allowedSkew = allowedSkew;
        }

        public bool IsRollbackSuspected(LicenseRecord record, DateTimeOffset currentUtc)
        {
            var current = currentUtc.ToUniversalTime();
            // Example with a 5-minute skew and a stored time of 12:00: a current time of 11:54 is
            // suspected, 11:56 is not. Either stored timestamp can trigger it.
            return current < record.LastSeenUtc.ToUniversalTime() - allowedSkew ||
                   current < record.LastSuccessfulValidationUtc.ToUniversalTime() - allowedSkew;
        }

        public DateTimeOffset TrustedReference(DateTimeOffset localUtc, DateTimeOffset? serverUtc)
        {
            return serverUtc.HasValue ? serverUtc.Value.ToUniversalTime() : localUtc.ToUniversalTime();
        }
    }
}
