/*
 * Asynchronous contract for the remote license service. Activation ties a key to a machine hash,
 * using the purchase email and an instance name. Validation and deactivation identify the
 * installation by instance id plus machine hash. All three return LicenseApiResult and accept
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace LanleRel.Licensing
{
    public interface ILicenseServiceClient
    {
        Task<LicenseApiResult> ActivateAsync(
            string licenseKey,
            string purchaseEmail,
            string machineHash,
            string instanceName,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<LicenseApiResult> ValidateAsync(
            string licenseKey,
            string instanceId,
            string machineHash,
            CancellationToken cancellationToken = default(CancellationToken));

        Task<LicenseApiResult> DeactivateAsync(
            string licenseKey,
            string instanceId,
            string machineHash,
            CancellationToken cancellationToken = default(CancellationToken));
    }
}
