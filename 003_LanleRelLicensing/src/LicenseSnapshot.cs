/*
 * Carries one moment's license state, message and plan figures in read-only properties, with
 * AllowsUse deciding from the state alone whether the plug-in may run.
 */
using System;

namespace LanleRel.Licensing
{
    /// <summary>
    /// Immutable view of the license state that the manager hands to the plug-in and its dialogs.
    /// </summary>
    public sealed class LicenseSnapshot
    {
        /// <summary>
        /// Null strings are stored as empty strings, so the message, PC id and masked key never
        /// read null; nullable times and plan stay null when unknown.
        /// </summary>
        public LicenseSnapshot(
            LicenseState state,
            string message,
            string pcDisplayId,
            LicensePlanType? planType,
            int deviceLimit,
            int deviceUsage,
            DateTimeOffset? expiresAtUtc,
            DateTimeOffset? lastCheckedUtc,
            DateTimeOffset? offlineDeadlineUtc,
            string maskedLicenseKey,
            DateTimeOffset? updatesUntilUtc)
        {
            State = state;
            Message = message ?? string.Empty;
            PcDisplayId = pcDisplayId ?? string.Empty;
            PlanType = planType;
            DeviceLimit = deviceLimit;
            DeviceUsage = deviceUsage;
            ExpiresAtUtc = expiresAtUtc;
            LastCheckedUtc = lastCheckedUtc;
            OfflineDeadlineUtc = offlineDeadlineUtc;
            MaskedLicenseKey = maskedLicenseKey ?? string.Empty;
            UpdatesUntilUtc = updatesUntilUtc;
        }

        public LicenseState State { get; }

        public string Message { get; }

        public string PcDisplayId { get; }

        public LicensePlanType? PlanType { get; }

        public int DeviceLimit { get; }

        public int DeviceUsage { get; }

        public DateTimeOffset? ExpiresAtUtc { get; }

        public DateTimeOffset? LastCheckedUtc { get; }

        public DateTimeOffset? OfflineDeadlineUtc { get; }

        public string MaskedLicenseKey { get; }

        public DateTimeOffset? UpdatesUntilUtc { get; }

        /// <summary>
        /// Use is allowed while licensed, within offline grace, or when licensing is not configured.
        /// </summary>
        public bool AllowsUse
        {
            get
            {
                // Any other state, such as Expired, DeviceMismatch or NetworkError, gives false,
                // so OfflineGrace allows use while NetworkError does not; plan, device counts and
                // dates play no part.
                return State == LicenseState.Licensed ||
                       State == LicenseState.OfflineGrace ||
                       State == LicenseState.NotConfigured;
            }
        }
    }
}
