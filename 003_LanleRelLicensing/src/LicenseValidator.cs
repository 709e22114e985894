/*
 * Turns license data into a LicenseValidationResult: ValidateRemote checks a service reply,
 * ValidateLocal the cached record, and ValidateDeactivation a deactivation reply. Each runs its
 * checks in a fixed order and returns at the first failure, so that order decides which state is
 * reported. Plan facts come from LicensePolicy by price id, and machine checks compare stored
 * hashes with the MachineFingerprintInfo composite hash. A result carries a plan only on success.
 */
using System;

namespace LanleRel.Licensing
{
    /// <summary>
    /// Checks server replies and the local record against the policy and this machine. It has no
    /// clock of its own: time checks use the server time carried in the reply.
    /// </summary>
    public sealed class LicenseValidator
    {
        private readonly LicensePolicy policy;

        public LicenseValidator(LicensePolicy policy)
        {
            this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        /// <summary>
        /// SHA-256 of the trimmed, lower-cased address as 64 uppercase hex characters.
        /// </summary>
        public static string HashEmail(string email)
        {
            // A null address is hashed as an empty one rather than throwing; trimming and
            // lower-casing first make addresses that differ only in case or surrounding spaces
            // hash alike.
            return MachineFingerprint.Hash((email ?? string.Empty).Trim().ToLowerInvariant());
        }

        /// <summary>
        /// Order matters: a reply for an expired license on another computer reports
        /// DeviceMismatch, because the machine is checked before the status.
        /// </summary>
        public LicenseValidationResult ValidateRemote(LicenseRemoteData data, MachineFingerprintInfo machine, string expectedInstanceId)
        {
            if (data == null || machine == null)
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, "The license service returned no license data.");
            }

            // An unknown price id stops here; the variant found supplies the device limit and plan
            // type checked below and is returned on success.
            if (!policy.TryGetVariant(data.PriceId, out var variant))
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, "This license is not for a welriNex plan.");
            }

            // The instance id must equal the expected one exactly, case included; a blank id fails
            // even when the expected id is blank too.
            if (string.IsNullOrWhiteSpace(data.InstanceId) ||
                !string.Equals(data.InstanceId, expectedInstanceId, StringComparison.Ordinal))
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, "The license service returned a different activation.");
            }

            if (!SameMachine(data.MachineHash, machine.CompositeHash))
            {
                return LicenseValidationResult.Failure(LicenseState.DeviceMismatch, "This license activation belongs to a different computer.");
            }

            // Trimmed and lower-cased, so " Active " still matches; a null status becomes empty
            // and fails the active test.
            var status = (data.LicenseStatus ?? string.Empty).Trim().ToLowerInvariant();
            if (status == "expired")
            {
                return LicenseValidationResult.Failure(LicenseState.Expired, "This welriNex license has expired.");
            }

            if (status == "disabled")
            {
                return LicenseValidationResult.Failure(LicenseState.Disabled, "This welriNex license has been disabled.");
            }

            // Either flag is enough: activated true with valid false passes, both false fails.
            if (status != "active" || !(data.Activated || data.Valid))
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, "The license service did not confirm an active license.");
            }

            // Must match the plan exactly, higher or lower: a plan limit of 3 with a reply limit
            // of 5 fails as InvalidLicense.
            if (data.ActivationLimit != variant.DeviceLimit)
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, "The license device limit does not match its plan.");
            }

            // Usage equal to the limit passes; only more, such as 4 of 3, fails.
            if (data.ActivationUsage > data.ActivationLimit)
            {
                return LicenseValidationResult.Failure(LicenseState.ActivationLimitReached, "This license is already active on the maximum number of computers.");
            }

            // Subscriptions need an end date later than the server's clock; lifetime plans have none.
            if (variant.PlanType != LicensePlanType.Lifetime &&
                (!data.ExpiresAtUtc.HasValue ||
                 (data.ServerTimeUtc.HasValue && data.ExpiresAtUtc.Value <= data.ServerTimeUtc.Value)))
            {
                // Without a server time, only a missing end date fails; an end date equal to the
                // server time counts as ended.
                return LicenseValidationResult.Failure(LicenseState.Expired, "This welriNex subscription has ended.");
            }

            return LicenseValidationResult.Success(LicenseState.Licensed, "License: Active", variant);
        }

        /// <summary>
        /// Reads no clock: times are only compared with each other, so whether the offline deadline
        /// has passed is not decided here.
        /// </summary>
        public LicenseValidationResult ValidateLocal(LicenseRecord record, MachineFingerprintInfo machine)
        {
            const string invalid = "The local license cache is invalid.";
            // A cache written under another schema version fails the same way as one with a blank
            // key, instance, price id or email hash.
            if (record == null || machine == null ||
                record.SchemaVersion != LicenseConfiguration.LocalSchemaVersion ||
                string.IsNullOrWhiteSpace(record.LicenseKey) ||
                string.IsNullOrWhiteSpace(record.InstanceId) ||
                string.IsNullOrWhiteSpace(record.PriceId) ||
                string.IsNullOrWhiteSpace(record.CustomerEmailHash))
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, invalid);
            }

            // Checked before the plan lookup, so a record copied from another computer reports
            // DeviceMismatch.
            if (!SameMachine(record.MachineHash, machine.CompositeHash))
            {
                return LicenseValidationResult.Failure(LicenseState.DeviceMismatch, "The local license belongs to a different computer.");
            }

            if (!policy.TryGetVariant(record.PriceId, out var variant))
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, invalid);
            }

            // Plan, device limit and offline deadline must be what the manager wrote for this plan.
            if (record.PlanType != variant.PlanType ||
                record.DeviceLimit != variant.DeviceLimit ||
                record.OfflineDeadlineUtc > record.LastSuccessfulValidationUtc + variant.OfflineGracePeriod)
            {
                // Example: with a seven-day grace and the last validation on day 10, a deadline on
                // day 18 is flagged, while day 17 or earlier passes.
                return LicenseValidationResult.Failure(LicenseState.TamperSuspected, "The local license was changed. Connect to the internet to verify your license.");
            }

            return LicenseValidationResult.Success(LicenseState.Licensed, "License: Active", variant);
        }

        public LicenseValidationResult ValidateDeactivation(LicenseRemoteData data)
        {
            if (data == null || !data.Deactivated)
            {
                return LicenseValidationResult.Failure(LicenseState.InvalidLicense, "The license service did not confirm the deactivation.");
            }

            // Only the Deactivated flag is checked; success carries state Missing and no plan, as
            // this PC then holds no license.
            return LicenseValidationResult.Success(LicenseState.Missing, "This PC has been deactivated.", null);
        }

        private static bool SameMachine(string hash, string compositeHash)
        {
            // An empty stored hash never matches, even against an empty composite; hex case is
            // ignored.
            return !string.IsNullOrEmpty(hash) && string.Equals(hash, compositeHash, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Result of one validator check; Variant is the matched plan, or null when none was found.
    /// </summary>
    public sealed class LicenseValidationResult
    {
        /// <summary>
        /// Built only through Success and Failure; Failure always leaves Variant null.
        /// </summary>
        private LicenseValidationResult(bool succeeded, LicenseState state, string message, VariantConfiguration? variant)
        {
            Succeeded = succeeded;
            State = state;
            Message = message;
            Variant = variant;
        }

        public bool Succeeded { get; }

        public LicenseState State { get; }

        public string Message { get; }

        public VariantConfiguration? Variant { get; }

        public static LicenseValidationResult Success(LicenseState state, string message, VariantConfiguration? variant)
        {
            return new LicenseValidationResult(true, state, message, variant);
        }

        public static LicenseValidationResult Failure(LicenseState state, string message)
        {
            return new LicenseValidationResult(false, state, message, null);
        }
    }
}
