/*
 * Defines the license record that LicenseManager saves for each machine, keyed by the composite
 * machine hash. Its DataContract names fix the serialized field names, and the Order values fix
 * the field order. The record holds the key, instance and plan details together with the time
 * references used for rollback checks, validation intervals and the offline deadline.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace LanleRel.Licensing
{
    [DataContract]
    public sealed class LicenseRecord
    {
        /// <summary>
        /// DataContractSerializer writes members by Order, not by declaration, so renumbering them
        /// changes the serialized layout.
        /// </summary>
        [DataMember(Name = "schema_version", Order = 1)]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "license_key", Order = 2)]
        public string LicenseKey { get; set; } = string.Empty;

        [DataMember(Name = "instance_id", Order = 3)]
        public string InstanceId { get; set; } = string.Empty;

        [DataMember(Name = "machine_hash", Order = 4)]
        public string MachineHash { get; set; } = string.Empty;

        [DataMember(Name = "price_id", Order = 5)]
        public string PriceId { get; set; } = string.Empty;

        /// <summary>
        /// Orders 6 and 7 are unused; the numbering jumps from 5 to 8.
        /// </summary>
        [DataMember(Name = "plan_type", Order = 8)]
        public LicensePlanType PlanType { get; set; }

        [DataMember(Name = "device_limit", Order = 9)]
        public int DeviceLimit { get; set; }

        [DataMember(Name = "customer_email_hash", Order = 10)]
        public string CustomerEmailHash { get; set; } = string.Empty;

        [DataMember(Name = "activated_at", Order = 11)]
        public DateTimeOffset ActivatedAtUtc { get; set; }

        /// <summary>
        /// Set to the trusted reference time; LicenseManager adds the variant's validation interval
        /// to it to decide when a server check is due.
        /// </summary>
        [DataMember(Name = "last_successful_validation_utc", Order = 12)]
        public DateTimeOffset LastSuccessfulValidationUtc { get; set; }

        [DataMember(Name = "server_time_reference", Order = 13)]
        public DateTimeOffset? ServerTimeReferenceUtc { get; set; }

        [DataMember(Name = "local_time_reference", Order = 14)]
        public DateTimeOffset LocalTimeReferenceUtc { get; set; }

        [DataMember(Name = "last_seen_utc", Order = 15)]
        public DateTimeOffset LastSeenUtc { get; set; }

        /// <summary>
        /// Set to the trusted reference plus the offline grace period, so on each successful
        /// validation it moves forward from the new reference.
        /// </summary>
        [DataMember(Name = "offline_deadline", Order = 16)]
        public DateTimeOffset OfflineDeadlineUtc { get; set; }

        [DataMember(Name = "expires_at", Order = 18)]
        public DateTimeOffset? ExpiresAtUtc { get; set; }

        [DataMember(Name = "activation_usage", Order = 19)]
        public int ActivationUsage { get; set; }

        [DataMember(Name = "updates_until", Order = 20)]
        public DateTimeOffset? UpdatesUntilUtc { get; set; }

        /// <summary>
        /// Declared last, but Order 17 places it between offline_deadline and expires_at when
        /// serialized.
        /// </summary>
        [DataMember(Name = "application_version", Order = 17)]
        public string ApplicationVersion { get; set; } = string.Empty;
    }
}
