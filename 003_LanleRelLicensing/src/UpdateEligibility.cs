/*
 * Decides whether update downloads are allowed for a license snapshot. It returns the decision
 * together with a message, which is empty when updates are allowed.
 */
using System;

namespace LanleRel.Licensing
{
    public static class UpdateEligibility
    {
        public static ValueTuple<bool, string> Check(LicenseSnapshot license, DateTimeOffset nowUtc)
        {
            LicenseState licenseState = license.State;
            // An unconfigured or missing license does not block updates.
            if (licenseState == LicenseState.NotConfigured || licenseState == LicenseState.Missing)
            {
                return new ValueTuple<bool, string>(true, string.Empty);
            }

            // Every other state except Licensed blocks updates, including offline grace.
            if (licenseState != LicenseState.Licensed)
            {
                return new ValueTuple<bool, string>(false,
                    "Connect to the internet and verify an active welriNex license before downloading updates.");
            }

            // Monthly and Annual plans need no coverage check.
            if (license.PlanType != LicensePlanType.Lifetime)
            {
                return new ValueTuple<bool, string>(true, string.Empty);
            }

            if (!license.UpdatesUntilUtc.HasValue)
            {
                return new ValueTuple<bool, string>(false,
                    "welriNex could not verify the update coverage for this perpetual license. " +
                    "Contact support@vendor.example.");
            }

            // Only a time strictly later than the coverage end blocks, so the exact end instant
            // still passes.
            if (nowUtc.ToUniversalTime() > license.UpdatesUntilUtc.Value.ToUniversalTime())
            {
                return new ValueTuple<bool, string>(false,
                    "Your perpetual license remains valid, but its included year of updates has ended. " +
                    "Your installed version will continue to work. Contact support@vendor.example for optional update renewal.");
            }

            return new ValueTuple<bool, string>(true, string.Empty);
        }
    }
}
