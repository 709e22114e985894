/*
 * Holds the settings of one purchasable plan: price id, plan type, device limit, validation
 * interval, offline grace period and checkout address. It checks the device limit on construction
 * and the checkout link on access.
 */
using System;

namespace LanleRel.Licensing
{
    public sealed class VariantConfiguration
    {
        public VariantConfiguration(
            string priceId,
            LicensePlanType planType,
            int deviceLimit,
            TimeSpan validationInterval,
            TimeSpan offlineGracePeriod,
            string checkoutUrl)
        {
            // A limit below 1 is rejected, and null strings become empty.
            if (deviceLimit < 1) throw new ArgumentOutOfRangeException("deviceLimit");
            PriceId = priceId ?? string.Empty;
            PlanType = planType;
            DeviceLimit = deviceLimit;
            ValidationInterval = validationInterval;
            OfflineGracePeriod = offlineGracePeriod;
            CheckoutUrl = checkoutUrl ?? string.Empty;
        }

        public string PriceId { get; }
        public LicensePlanType PlanType { get; }
        public int DeviceLimit { get; }
        public TimeSpan ValidationInterval { get; }
        public TimeSpan OfflineGracePeriod { get; }
        public string CheckoutUrl { get; }

        public bool HasProductionId
        {
            // Case-sensitive prefix check; an empty price id gives false.
            get { return PriceId.StartsWith("pri_", StringComparison.Ordinal); }
        }

        public Uri CheckoutUri
        {
            get
            {
                Uri uri;
                // Relative or unparseable addresses, including an empty one, yield null.
                if (!Uri.TryCreate(CheckoutUrl, UriKind.Absolute, out uri))
                {
                    return null;
                }

                // Only HTTPS is accepted, except plain HTTP to a loopback host such as localhost.
                if (uri.Scheme != Uri.UriSchemeHttps &&
                    !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                {
                    return null;
                }

                return uri;
            }
        }
    }
}
