/*
 * Carries the outcome of one licensing service call: either remote license data, or a failure
 * state with a message and an optional HTTP status. Instances are built only through Success or
 * Failure, so a successful result always has data and a failed one never does.
 */
using System;

namespace LanleRel.Licensing
{
    public sealed class LicenseApiResult
    {
        private LicenseApiResult(
            bool succeeded,
            LicenseRemoteData? data,
            LicenseState failureState,
            string message,
            int? httpStatus)
        {
            Succeeded = succeeded;
            Data = data;
            FailureState = failureState;
            Message = message;
            HttpStatus = httpStatus;
        }

        public bool Succeeded { get; }

        public LicenseRemoteData? Data { get; }

        public LicenseState FailureState { get; }

        public string Message { get; }

        public int? HttpStatus { get; }

        /// <summary>
        /// Only NetworkError counts as a network failure; the license manager uses this flag alone
        /// to choose its offline fallbacks.
        /// </summary>
        public bool IsNetworkFailure => FailureState == LicenseState.NetworkError;

        public static LicenseApiResult Success(LicenseRemoteData data)
        {
            // Success always reports FailureState Licensed, an empty message and status 200,
            // whatever the real response status was.
            return new LicenseApiResult(true, data, LicenseState.Licensed, string.Empty, 200);
        }

        public static LicenseApiResult Failure(LicenseState state, string message, int? httpStatus = null)
        {
            return new LicenseApiResult(false, null, state, message, httpStatus);
        }
    }

    /// <summary>
    /// Mutable holder for what the service returns; string members default to empty rather than
    /// null, so callers can compare them without null checks.
    /// </summary>
    public sealed class LicenseRemoteData
    {
        public bool Activated { get; set; }

        public bool Valid { get; set; }

        public bool Deactivated { get; set; }

        public string LicenseStatus { get; set; } = string.Empty;

        public string InstanceId { get; set; } = string.Empty;

        public string InstanceName { get; set; } = string.Empty;

        public string MachineHash { get; set; } = string.Empty;

        public string PriceId { get; set; } = string.Empty;

        public int ActivationLimit { get; set; }

        public int ActivationUsage { get; set; }

        public DateTimeOffset? ExpiresAtUtc { get; set; }

        public DateTimeOffset? UpdatesUntilUtc { get; set; }

        public DateTimeOffset? ServerTimeUtc { get; set; }
    }
}
