/*
 * Runs the license lifecycle for this machine: activation, validation at startup or on demand, and
 * deactivation. Every public operation waits on one semaphore, works against the stored
 * LicenseRecord keyed by the machine's composite hash, and ends by storing a LicenseSnapshot in
 * the current field through Set. Activation asks the service to activate, validates that answer,
 * confirms it with a second validate call, and only then saves the record; if a step fails after
 * an instance has been issued, it tries to deactivate that instance. Validation trusts the cached
 * record until a trigger forces a server call, and on network failure it falls back to the offline
 * grace deadline.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanleRel.Licensing
{
    /// <summary>Coordinates all license state, validation, caching, grace periods and anti-tamper checks.</summary>
    public sealed class LicenseManager
    {
        private readonly ILicenseServiceClient apiClient;
        private readonly ILicenseStorage storage;
        private readonly IMachineFingerprintProvider machineProvider;
        private readonly ISystemClock clock;
        private readonly LicensePolicy policy;
        private readonly LicenseValidator validator;
        private readonly SecureClock secureClock;
        private readonly string applicationVersion;
        /// <summary>
        /// Single permit, so activation, validation and deactivation never overlap on storage or on
        /// current; it is not reentrant, so code holding it must not call another public operation,
        /// or it will wait forever.
        /// </summary>
        private readonly SemaphoreSlim operationLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Replaced only through Set; Current and HasEntitlement read it without taking the lock.
        /// </summary>
        private LicenseSnapshot current;

        public LicenseManager(
            ILicenseServiceClient apiClient,
            ILicenseStorage storage,
            IMachineFingerprintProvider machineProvider,
            ISystemClock clock,
            LicensePolicy policy,
            string applicationVersion)
        {
            this.apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            this.storage = storage ?? throw new ArgumentNullException(nameof(storage));
            this.machineProvider = machineProvider ?? throw new ArgumentNullException(nameof(machineProvider));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
            this.applicationVersion = applicationVersion ?? string.Empty;
            validator = new LicenseValidator(policy);
            secureClock = new SecureClock(LicenseConfiguration.AllowedClockSkew);
            // The starting snapshot reads no storage; SafeMachine keeps a failing fingerprint
            // provider from making the constructor throw.
            current = new LicenseSnapshot(
                policy.IsProductionConfigured ? LicenseState.Missing : LicenseState.NotConfigured,
                policy.IsProductionConfigured
                    ? "welriNex is not activated on this computer."
                    : "Licensing is not configured for this development build.",
                SafeMachine().DisplayId,
                null, 0, 0, null, null, null, string.Empty, null);
        }

        public LicenseSnapshot Current => current;

        public bool IsEnforcementEnabled => policy.IsProductionConfigured;

        public bool HasEntitlement(LicenseEntitlement entitlement)
        {
            // The entitlement argument is not consulted, so every entitlement gets the same answer
            // from the last snapshot.
            return current.AllowsUse;
        }

        public async Task<LicenseSnapshot> ActivateAsync(
            string purchaseEmail,
            string licenseKey,
            CancellationToken cancellationToken = default)
        {
            // If cancellation fires while waiting, the exception leaves before the try block, so
            // finally does not release a permit that was never taken.
            await operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!policy.IsProductionConfigured)
                {
                    return Set(NotConfigured());
                }

                if (!IsValidEmail(purchaseEmail) || string.IsNullOrWhiteSpace(licenseKey))
                {
                    return Set(Failure(LicenseState.InvalidLicense, "Enter the purchase email and license key."));
                }

                var machine = machineProvider.GetCurrent();
                // The trimmed key is used for every service call and is what gets stored, so later
                // validate and deactivate calls send exactly the same key.
                var normalizedKey = licenseKey.Trim();
                // Only a hash of the email goes into the record; the trimmed plain email is sent
                // to the service.
                var emailHash = LicenseValidator.HashEmail(purchaseEmail);
                var activation = await apiClient.ActivateAsync(
                    normalizedKey,
                    purchaseEmail.Trim(),
                    machine.CompositeHash,
                    machine.InstanceName,
                    cancellationToken).ConfigureAwait(false);

                // A response marked as succeeded but carrying no data is also treated as a
                // failure.
                if (!activation.Succeeded || activation.Data == null)
                {
                    return Set(FromApiFailure(activation, machine.DisplayId));
                }

                var activationData = activation.Data;
                // The expected instance is the one this same response returned, so the check
                // covers the machine hash and variant data more than the instance match.
                var activationValidation = validator.ValidateRemote(activationData, machine, activationData.InstanceId);
                if (!activationValidation.Succeeded || activationValidation.Variant == null)
                {
                    // An instance is released only when its price ID is a known variant and an
                    // instance ID is present; otherwise the activation is left on the server.
                    if (CanSafelyDeactivateActivation(activationData))
                    {
                        await BestEffortDeactivateAsync(normalizedKey, activationData.InstanceId).ConfigureAwait(false);
                    }

                    return Set(Failure(
                        activationValidation.State,
                        activationValidation.Message,
                        machine.DisplayId));
                }

                // A second round trip confirms the new instance before anything is saved; any
                // failure from here on tries to release the instance, so the server does not keep
                // a seat that has no local record.
                var confirmed = await apiClient.ValidateAsync(
                    normalizedKey,
                    activationData.InstanceId,
                    machine.CompositeHash,
                    cancellationToken).ConfigureAwait(false);

                if (!confirmed.Succeeded || confirmed.Data == null)
                {
                    await BestEffortDeactivateAsync(normalizedKey, activationData.InstanceId).ConfigureAwait(false);
                    return Set(FromApiFailure(confirmed, machine.DisplayId));
                }

                var validation = validator.ValidateRemote(confirmed.Data, machine, activationData.InstanceId);
                if (!validation.Succeeded || validation.Variant == null)
                {
                    await BestEffortDeactivateAsync(normalizedKey, activationData.InstanceId).ConfigureAwait(false);
                    return Set(Failure(validation.State, validation.Message, machine.DisplayId));
                }

                // Normalizing to UTC keeps the stored local references comparable with server
                // times.
                var now = clock.UtcNow.ToUniversalTime();
                // One trusted time stamps the activation, the last validation and the offline
                // deadline; with a 14-day grace period, a reference of T gives a deadline of T +
                // 14 days.
                var trustedReference = secureClock.TrustedReference(now, confirmed.Data.ServerTimeUtc);
                var record = new LicenseRecord
                {
                    SchemaVersion = LicenseConfiguration.LocalSchemaVersion,
                    LicenseKey = normalizedKey,
                    InstanceId = activationData.InstanceId,
                    MachineHash = machine.CompositeHash,
                    PriceId = confirmed.Data.PriceId,
                    PlanType = validation.Variant.PlanType,
                    DeviceLimit = validation.Variant.DeviceLimit,
                    CustomerEmailHash = emailHash,
                    ActivatedAtUtc = trustedReference,
                    LastSuccessfulValidationUtc = trustedReference,
                    ServerTimeReferenceUtc = confirmed.Data.ServerTimeUtc,
                    LocalTimeReferenceUtc = now,
                    LastSeenUtc = now,
                    OfflineDeadlineUtc = trustedReference + validation.Variant.OfflineGracePeriod,
                    ApplicationVersion = applicationVersion,
                    ExpiresAtUtc = confirmed.Data.ExpiresAtUtc,
                    UpdatesUntilUtc = confirmed.Data.UpdatesUntilUtc,
                    ActivationUsage = confirmed.Data.ActivationUsage
                };

                // Saved before Set, so if saving throws, the catch below reports InvalidLicense
                // and current never becomes Licensed.
                storage.Save(record, machine.CompositeHash);
                return Set(FromRecord(LicenseState.Licensed, "License: Active", record, machine.DisplayId));
            }
            catch (OperationCanceledException)
            {
                // Cancellation reaches the caller as an exception, and current is left as it was.
                throw;
            }
            catch (Exception)
            {
                // Any other exception, from the client, storage or the fingerprint provider,
                // becomes an InvalidLicense snapshot; the display ID is then fetched again through
                // SafeMachine.
                return Set(Failure(LicenseState.InvalidLicense, "welriNex could not securely save or verify the license."));
            }
            finally
            {
                operationLock.Release();
            }
        }

        /// <summary>
        /// The startup check uses the cached record while it is fresh, whereas ValidateAsync always
        /// goes to the server.
        /// </summary>
        public Task<LicenseSnapshot> CheckStartupLicenseAsync(CancellationToken cancellationToken = default)
        {
            return ValidateCoreAsync(forceRemote: false, cancellationToken);
        }

        public Task<LicenseSnapshot> ValidateAsync(CancellationToken cancellationToken = default)
        {
            return ValidateCoreAsync(forceRemote: true, cancellationToken);
        }

        public async Task<LicenseSnapshot> DeactivateAsync(CancellationToken cancellationToken = default)
        {
            await operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!policy.IsProductionConfigured)
                {
                    return Set(NotConfigured());
                }

                var machine = machineProvider.GetCurrent();
                var loaded = storage.Load(machine.CompositeHash);
                if (!loaded.Exists)
                {
                    return Set(Failure(LicenseState.Missing, "welriNex is not activated on this computer.", machine.DisplayId));
                }

                if (loaded.IsCorrupt || loaded.Record == null)
                {
                    return Set(Failure(LicenseState.InvalidLicense, "The local license cache is invalid.", machine.DisplayId));
                }

                // The stored record must pass local validation before its key and instance are
                // sent, so a record that does not belong to this machine cannot drive a
                // deactivation.
                var localValidation = validator.ValidateLocal(loaded.Record, machine);
                if (!localValidation.Succeeded)
                {
                    return Set(Failure(localValidation.State, localValidation.Message, machine.DisplayId));
                }

                var result = await apiClient.DeactivateAsync(
                    loaded.Record.LicenseKey,
                    loaded.Record.InstanceId,
                    machine.CompositeHash,
                    cancellationToken).ConfigureAwait(false);

                // A successful response whose Deactivated flag is false carries FailureState
                // Licensed and an empty message, so the resulting snapshot reports Licensed with
                // no plan details.
                if (!result.Succeeded || result.Data == null || !result.Data.Deactivated)
                {
                    return Set(FromApiFailure(result, machine.DisplayId));
                }

                var deactivated = validator.ValidateDeactivation(result.Data);
                if (!deactivated.Succeeded)
                {
                    // If the server's deactivation answer fails validation, the record is kept and
                    // the snapshot still shows its plan details.
                    return Set(FromRecord(deactivated.State, deactivated.Message, loaded.Record, machine.DisplayId));
                }

                // The local record is removed only after the server has confirmed the
                // deactivation.
                storage.Delete();
                return Set(Failure(
                    LicenseState.Missing,
                    "This PC has been deactivated.",
                    machine.DisplayId));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // Every non-cancellation exception, including one from storage, is reported as
                // NetworkError.
                return Set(Failure(
                    LicenseState.NetworkError,
                    "This PC could not be deactivated. The local license was kept."));
            }
            finally
            {
                operationLock.Release();
            }
        }

        private async Task<LicenseSnapshot> ValidateCoreAsync(bool forceRemote, CancellationToken cancellationToken)
        {
            await operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!policy.IsProductionConfigured)
                {
                    return Set(NotConfigured());
                }

                var machine = machineProvider.GetCurrent();
                var loaded = storage.Load(machine.CompositeHash);
                if (!loaded.Exists)
                {
                    return Set(Failure(
                        LicenseState.Missing,
                        "welriNex is not activated on this computer.",
                        machine.DisplayId));
                }

                if (loaded.IsCorrupt || loaded.Record == null)
                {
                    return Set(Failure(
                        LicenseState.InvalidLicense,
                        "The local license cache is invalid.",
                        machine.DisplayId));
                }

                var record = loaded.Record;
                var localValidation = validator.ValidateLocal(record, machine);
                if (!localValidation.Succeeded || localValidation.Variant == null)
                {
                    return Set(Failure(localValidation.State, localValidation.Message, machine.DisplayId));
                }

                var now = clock.UtcNow.ToUniversalTime();
                // Computed before LastSeenUtc is overwritten below, so the check sees the stored
                // values, not this run's.
                var rollbackSuspected = secureClock.IsRollbackSuspected(record, now);
                // A null expiry never ends; an expiry of T counts as ended from T itself onward,
                // because the comparison is >=.
                var periodEnded = record.ExpiresAtUtc.HasValue && now >= record.ExpiresAtUtc.Value;
                record.LastSeenUtc = now;
                record.ApplicationVersion = applicationVersion;
                // For example, with a 7-day interval and a last validation at day 0, a server call
                // becomes due at day 7.
                var intervalExpired = now >= record.LastSuccessfulValidationUtc + localValidation.Variant.ValidationInterval;
                // Fast path: with no trigger, the record is saved only to keep LastSeenUtc and the
                // application version current.
                if (!(forceRemote || rollbackSuspected || periodEnded || intervalExpired))
                {
                    storage.Save(record, machine.CompositeHash);
                    return Set(FromRecord(LicenseState.Licensed, "License: Active", record, machine.DisplayId));
                }

                var result = await apiClient.ValidateAsync(
                    record.LicenseKey,
                    record.InstanceId,
                    machine.CompositeHash,
                    cancellationToken).ConfigureAwait(false);

                if (!result.Succeeded || result.Data == null)
                {
                    // When a clock rollback is suspected, the record is not saved, so the earlier
                    // clock reading does not overwrite the stored LastSeenUtc.
                    if (!rollbackSuspected)
                    {
                        storage.Save(record, machine.CompositeHash);
                    }

                    // Network-failure fallbacks are checked in order: a suspected rollback first,
                    // then an ended period, then grace, then validation required; the first match
                    // wins.
                    if (rollbackSuspected && result.IsNetworkFailure)
                    {
                        return Set(FromRecord(
                            LicenseState.TamperSuspected,
                            "The computer clock changed unexpectedly. Connect to the internet to verify your license.",
                            record,
                            machine.DisplayId));
                    }

                    if (periodEnded && result.IsNetworkFailure)
                    {
                        return Set(FromRecord(
                            LicenseState.ValidationRequired,
                            "Connect to the internet to verify renewal of your welriNex license.",
                            record,
                            machine.DisplayId));
                    }

                    // With a 14-day grace period and a last trusted validation at T, a network
                    // failure at T + 10 days gives OfflineGrace, and one at T + 15 days gives
                    // ValidationRequired.
                    if (result.IsNetworkFailure && now <= record.OfflineDeadlineUtc)
                    {
                        return Set(FromRecord(LicenseState.OfflineGrace, "License: Active (offline)", record, machine.DisplayId));
                    }

                    if (result.IsNetworkFailure)
                    {
                        return Set(FromRecord(
                            LicenseState.ValidationRequired,
                            "Connect to the internet to verify your welriNex license.",
                            record,
                            machine.DisplayId));
                    }

                    // A rejection that is not a network failure passes on the server's state and
                    // message; the local record is kept, not deleted.
                    return Set(FromRecord(result.FailureState, result.Message, record, machine.DisplayId));
                }

                // The remote data must match the stored instance ID as well as this machine.
                var remoteValidation = validator.ValidateRemote(result.Data, machine, record.InstanceId);
                if (!remoteValidation.Succeeded || remoteValidation.Variant == null)
                {
                    return Set(FromRecord(remoteValidation.State, remoteValidation.Message, record, machine.DisplayId));
                }

                // A successful check moves every time reference forward and restarts the offline
                // deadline from the new trusted time.
                var trustedReference = secureClock.TrustedReference(now, result.Data.ServerTimeUtc);
                record.LastSuccessfulValidationUtc = trustedReference;
                record.ServerTimeReferenceUtc = result.Data.ServerTimeUtc;
                record.LocalTimeReferenceUtc = now;
                record.LastSeenUtc = now;
                record.OfflineDeadlineUtc = trustedReference + remoteValidation.Variant.OfflineGracePeriod;
                record.ExpiresAtUtc = result.Data.ExpiresAtUtc;
                record.UpdatesUntilUtc = result.Data.UpdatesUntilUtc;
                record.ActivationUsage = result.Data.ActivationUsage;
                record.ApplicationVersion = applicationVersion;
                storage.Save(record, machine.CompositeHash);
                return Set(FromRecord(LicenseState.Licensed, "License: Active", record, machine.DisplayId));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return Set(Failure(LicenseState.InvalidLicense, "welriNex could not securely read or verify the local license."));
            }
            finally
            {
                operationLock.Release();
            }
        }

        /// <summary>
        /// Cleanup runs with CancellationToken.None so it still runs after the caller cancels; it
        /// skips blank instance IDs and swallows every exception.
        /// </summary>
        private async Task BestEffortDeactivateAsync(string licenseKey, string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                return;
            }

            try
            {
                var machine = machineProvider.GetCurrent();
                await apiClient.DeactivateAsync(licenseKey, instanceId, machine.CompositeHash, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Never let cleanup helpers mask the authoritative activation result.
            }
        }

        private bool CanSafelyDeactivateActivation(LicenseRemoteData data)
        {
            return policy.TryGetVariant(data.PriceId, out _) && !string.IsNullOrWhiteSpace(data.InstanceId);
        }

        /// <summary>
        /// Every snapshot passes through here, so current always matches what the public method
        /// returns.
        /// </summary>
        private LicenseSnapshot Set(LicenseSnapshot snapshot)
        {
            current = snapshot;
            return snapshot;
        }

        private LicenseSnapshot NotConfigured()
        {
            return Failure(
                LicenseState.NotConfigured,
                "Licensing is not configured for this development build.");
        }

        /// <summary>
        /// Builds a snapshot with no plan, limits, dates or key; if no display ID is given, it asks
        /// the provider again through SafeMachine.
        /// </summary>
        private LicenseSnapshot Failure(LicenseState state, string message, string? pcDisplayId = null)
        {
            return new LicenseSnapshot(
                state,
                message,
                pcDisplayId ?? SafeMachine().DisplayId,
                null,
                0,
                0,
                null,
                null,
                null,
                string.Empty,
                null);
        }

        /// <summary>
        /// Copies only the service's state and message; the failed result carries no license data.
        /// </summary>
        private static LicenseSnapshot FromApiFailure(LicenseApiResult result, string pcDisplayId)
        {
            return new LicenseSnapshot(
                result.FailureState,
                result.Message,
                pcDisplayId,
                null,
                0,
                0,
                null,
                null,
                null,
                string.Empty,
                null);
        }

        /// <summary>
        /// Only a masked form of the key reaches the snapshot.
        /// </summary>
        private static LicenseSnapshot FromRecord(
            LicenseState state,
            string message,
            LicenseRecord record,
            string pcDisplayId)
        {
            return new LicenseSnapshot(
                state,
                message,
                pcDisplayId,
                record.PlanType,
                record.DeviceLimit,
                record.ActivationUsage,
                record.ExpiresAtUtc,
                record.LastSuccessfulValidationUtc,
                record.OfflineDeadlineUtc,
                Mask(record.LicenseKey),
                record.UpdatesUntilUtc);
        }

        /// <summary>
        /// Falls back to placeholder values, so building a snapshot never fails because of the
        /// fingerprint provider.
        /// </summary>
        private MachineFingerprintInfo SafeMachine()
        {
            try
            {
                return machineProvider.GetCurrent();
            }
            catch (Exception)
            {
                return new MachineFingerprintInfo(string.Empty, string.Empty, string.Empty, string.Empty, new string('0', 64));
            }
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var normalized = (email ?? string.Empty).Trim();
                var mail = new System.Net.Mail.MailAddress(normalized);
                return string.Equals(mail.Address, normalized, StringComparison.OrdinalIgnoreCase);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string Mask(string licenseKey)
        {
            var normalized = (licenseKey ?? string.Empty).Trim();
            // For example, "ABCD-1234-WXYZ" becomes "XXXX-XXXX-XXXX-WXYZ"; a key of four
            // characters or fewer is shown whole, and an empty key leaves only the prefix.
            var suffix = normalized.Length <= 4 ? normalized : normalized.Substring(normalized.Length - 4);
            return "XXXX-XXXX-XXXX-" + suffix;
        }
    }
}
