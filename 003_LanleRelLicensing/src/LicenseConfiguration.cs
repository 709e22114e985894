/*
 * Holds the product's fixed licensing settings and the table of price variants, and builds one
 * shared LicensePolicy from them. LicensePolicy decides whether enforcement is on by checking the
 * service address and the variant list, and looks up a variant by price ID. LicenseManager takes
 * the policy and AllowedClockSkew from here, and reports NotConfigured everywhere while the policy
 * check fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanleRel.Licensing
{
    /// <summary>
    /// Product-wide licensing settings. The Worker URL is intentionally shared by all variants.
    /// </summary>
    public static class LicenseConfiguration
    {
        public const string LicenseApiBaseUrl = "https://api.vendor.example";

        public const string CheckoutBaseUrl = "https://www.vendor.example/checkout.html";

        public const bool CheckoutEnabled = false;
        public const int LocalSchemaVersion = 2;
        public const int NetworkTimeoutSeconds = 10;
        public const int MaximumNetworkAttempts = 2;
        /// <summary>
        /// Passed by LicenseManager to its SecureClock when the manager is constructed.
        /// </summary>
        public static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(10);

        public static bool IsProductionConfigured => Policy.IsProductionConfigured;

        /// <summary>
        /// Arguments are price ID, plan, device count, validation interval in days and offline
        /// grace in days; for example, (Annual, 1, 1, 14) requires a server check after 1 day and
        /// allows 14 days offline.
        /// </summary>
        public static readonly IReadOnlyList<VariantConfiguration> Variants = new[]
        {
            Variant("pri_01m3efm0djtc6r0wtcbwvj77fa", LicensePlanType.Monthly, 1, 1, 7),
            Variant("pri_01m3efvwsx7ggne3ntrg9nnhxp", LicensePlanType.Monthly, 3, 1, 7),
            Variant("pri_01m3efp57bph5aymp3ksmnvr85", LicensePlanType.Annual, 1, 1, 14),
            Variant("pri_01m3efxgfv51ddxvjtqv557se0", LicensePlanType.Annual, 3, 1, 14),
            Variant("pri_01m3efqsrg7e60tfgd9p1bpw7w", LicensePlanType.Lifetime, 1, 7, 30),
            Variant("pri_01m3efzatbcyhg9szq5kjtny85", LicensePlanType.Lifetime, 3, 7, 30)
        };

        /// <summary>
        /// Static initializers run in text order, so this must stay below Variants; if moved above
        /// it, Variants would still be null and the LicensePolicy constructor would throw.
        /// </summary>
        public static LicensePolicy Policy { get; } = new LicensePolicy(LicenseApiBaseUrl, Variants);

        public static bool TryGetVariant(string priceId, out VariantConfiguration configuration)
        {
            // Matches price IDs with exact, case-sensitive equality; on no match the out value is
            // null and the method returns false.
            configuration = Variants.FirstOrDefault(variant => variant.PriceId == priceId)!;
            return configuration != null;
        }

        private static VariantConfiguration Variant(string priceId, LicensePlanType plan, int devices, int validationDays, int offlineDays)
        {
            // Day counts become TimeSpans here, and the last argument is always an empty string.
            return new VariantConfiguration(priceId, plan, devices, TimeSpan.FromDays(validationDays), TimeSpan.FromDays(offlineDays), string.Empty);
        }
    }

    public sealed class LicensePolicy
    {
        public LicensePolicy(string serviceBaseUrl, IReadOnlyList<VariantConfiguration> variants)
        {
            // A null address becomes empty, which fails Uri.TryCreate and so turns enforcement off
            // instead of throwing.
            ServiceBaseUrl = serviceBaseUrl ?? string.Empty;
            Variants = variants ?? throw new ArgumentNullException(nameof(variants));
        }

        public string ServiceBaseUrl { get; }

        public IReadOnlyList<VariantConfiguration> Variants { get; }

        public bool IsProductionConfigured
        {
            get
            {
                // Enforcement requires an absolute https address whose host does not end in
                // ".invalid", plus at least one variant.
                if (!Uri.TryCreate(ServiceBaseUrl, UriKind.Absolute, out var uri) ||
                    uri.Scheme != Uri.UriSchemeHttps ||
                    uri.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase) ||
                    Variants.Count == 0)
                {
                    return false;
                }

                // Every variant must also report HasProductionId, and no price ID may repeat; for
                // example, two variants sharing one ID give a distinct count of 1 against a list
                // count of 2, and the result is false.
                return Variants.All(variant => variant.HasProductionId) &&
                    Variants.Select(variant => variant.PriceId).Distinct().Count() == Variants.Count;
            }
        }

        public bool TryGetVariant(string priceId, out VariantConfiguration configuration)
        {
            configuration = Variants.FirstOrDefault(variant => variant.PriceId == priceId)!;
            return configuration != null;
        }
    }
}
