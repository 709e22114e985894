/*
 * Plan types, the states a license check can report, and the features a license can grant.
 */
namespace LanleRel.Licensing
{
    public enum LicensePlanType
    {
        Monthly,
        Annual,
        /// <summary>
        /// Only Lifetime gets an update-coverage date check in UpdateEligibility.
        /// </summary>
        Lifetime
    }

    public enum LicenseState
    {
        NotConfigured,
        Missing,
        Licensed,
        OfflineGrace,
        ValidationRequired,
        Expired,
        Disabled,
        DeviceMismatch,
        ActivationLimitReached,
        NetworkError,
        InvalidLicense,
        TamperSuspected
    }

    public enum LicenseEntitlement
    {
        DrawDucts,
        GenerateBoq,
        Export,
        UseComponents,
        UseAdvancedTools
    }
}
