/*
 * Holds the single LicenseManager used across the add-in. It is created lazily from a service
 * client, storage, machine fingerprint, clock, configured policy and assembly version, and helpers
 * cover entitlement checks and the startup check.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanleRel.Licensing;

namespace LanleRel.AutoCAD.Licensing;

internal static class LicenseRuntime
{
    /// <summary>
    /// The default Lazy mode runs CreateManager once, even when several threads ask for Manager at
    /// the same time.
    /// </summary>
    private static readonly Lazy<LicenseManager> ManagerFactory = new(CreateManager);

    public static LicenseManager Manager => ManagerFactory.Value;

    /// <summary>
    /// Returns true when the entitlement is held; otherwise shows the manager's current message as
    /// a warning and returns false.
    /// </summary>
    public static bool Require(LicenseEntitlement entitlement)
    {
        if (Manager.HasEntitlement(entitlement))
        {
            return true;
        }

        MessageBox.Show(
            Manager.Current.Message,
            "welriNex License",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return false;
    }

    public static Task<LicenseSnapshot> CheckStartupAsync() => Manager.CheckStartupLicenseAsync();

    private static LicenseManager CreateManager()
    {
        string productVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        return new LicenseManager(
            new LicenseServiceClient(),
            new LicenseStorage(),
            new MachineFingerprint(),
            new SystemClock(),
            LicenseConfiguration.Policy,
            productVersion);
    }
}
