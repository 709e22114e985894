/*
 * Sends license activation, validation and deactivation requests as JSON posts and turns each
 * reply into a LicenseApiResult. Each public method fills a LicenseRequest and hands it to
 * SendAsync. SendAsync serializes the request once and posts it to the base address joined with
 * the action name. It repeats the post on server errors and transport failures, up to the
 * configured attempt count. A 2xx body goes through FromReply into LicenseRemoteData; any other
 * status below 500 goes through FromRefusal, which maps the body's error code to a LicenseState.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanleRel.Licensing
{
    /// <summary>
    /// Talks JSON over HTTPS to the license service at LicenseConfiguration.LicenseApiBaseUrl:
    /// POST activate, validate and deactivate. A service that cannot be reached (after the
    /// configured attempts, each with the configured timeout) gives NetworkError; a refusal gives
    /// the state its error code names, with the service's message.
    /// </summary>
    public sealed class LicenseServiceClient : ILicenseServiceClient
    {
        /// <summary>
        /// Action names are resolved against this with new Uri(baseUri, path), so it needs a
        /// trailing slash to keep its last segment: a base ending in /api/ gives /api/activate,
        /// while one ending in /api gives /activate.
        /// </summary>
        private readonly Uri baseUri;
        /// <summary>
        /// One HttpClient per instance, shared by every call; its timeout from LicenseConfiguration
        /// bounds each attempt on its own, not the whole retry loop.
        /// </summary>
        private readonly HttpClient http;

        public LicenseServiceClient()
            : this(new Uri(LicenseConfiguration.LicenseApiBaseUrl))
        {
        }

        /// <summary>
        /// A null address throws here at construction rather than at the first request.
        /// </summary>
        internal LicenseServiceClient(Uri baseUri)
        {
            this.baseUri = baseUri ?? throw new ArgumentNullException(nameof(baseUri));
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(LicenseConfiguration.NetworkTimeoutSeconds) };
        }

        public Task<LicenseApiResult> ActivateAsync(
            string licenseKey,
            string purchaseEmail,
            string machineHash,
            string instanceName,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Activation sends no instance id; since EmitDefaultValue is off, the null field is
            // left out of the JSON body.
            return SendAsync("activate", new LicenseRequest
            {
                LicenseKey = licenseKey,
                PurchaseEmail = purchaseEmail,
                MachineHash = machineHash,
                InstanceName = instanceName
            }, cancellationToken);
        }

        public Task<LicenseApiResult> ValidateAsync(
            string licenseKey,
            string instanceId,
            string machineHash,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // Validation and deactivation name the activation by instance id and send no email or
            // instance name.
            return SendAsync("validate", new LicenseRequest
            {
                LicenseKey = licenseKey,
                InstanceId = instanceId,
                MachineHash = machineHash
            }, cancellationToken);
        }

        public Task<LicenseApiResult> DeactivateAsync(
            string licenseKey,
            string instanceId,
            string machineHash,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return SendAsync("deactivate", new LicenseRequest
            {
                LicenseKey = licenseKey,
                InstanceId = instanceId,
                MachineHash = machineHash
            }, cancellationToken);
        }

        private async Task<LicenseApiResult> SendAsync(string path, LicenseRequest request, CancellationToken cancellationToken)
        {
            // Serialized once so every attempt posts the same bytes; each attempt still builds its
            // own ByteArrayContent because the using block disposes it.
            byte[] body = Write(request);
            // Status of the most recent reply, kept across attempts so a final NetworkError can
            // report it; it stays null when no attempt got a reply.
            int? lastStatus = null;
            // With MaximumNetworkAttempts at zero or below, no request is sent and NetworkError
            // comes back with a null status.
            for (int attempt = 0; attempt < LicenseConfiguration.MaximumNetworkAttempts; attempt++)
            {
                try
                {
                    using (var content = new ByteArrayContent(body))
                    {
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        using (var response = await http.PostAsync(new Uri(baseUri, path), content, cancellationToken).ConfigureAwait(false))
                        {
                            // The body is read before the status is checked, because both the
                            // success and the refusal paths parse it.
                            byte[] reply = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            lastStatus = (int)response.StatusCode;
                            // A failing server counts like an unreachable one and is tried again.
                            if (lastStatus >= 500)
                            {
                                // The next attempt starts at once, with no delay, after the using
                                // block has disposed this reply.
                                continue;
                            }

                            // Example: a 200 reply is parsed as license data, while a 403 whose
                            // body has error "expired" becomes an Expired failure carrying status
                            // 403.
                            return response.IsSuccessStatusCode
                                ? FromReply(reply, lastStatus.Value)
                                : FromRefusal(reply, lastStatus.Value);
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // A cancellation the caller asked for reaches the caller instead of becoming
                    // NetworkError; the filter tells it apart from a timeout, which is swallowed
                    // below and retried.
                    throw;
                }
                catch (OperationCanceledException)
                {
                    // HttpClient reports its own timeout as a cancellation.
                }
                catch (HttpRequestException)
                {
                }
                catch (WebException)
                {
                }
                catch (IOException)
                {
                }
            }

            // lastStatus keeps the last reply's code even when a later attempt fails without a
            // reply: a 503 followed by a timeout reports 503, and two timeouts report null.
            return LicenseApiResult.Failure(
                LicenseState.NetworkError,
                "The welriNex license service could not be reached.",
                lastStatus);
        }

        /// <summary>
        /// Missing fields do not fail here: strings become empty, integers stay 0 and flags false,
        /// leaving such values to checks like LicenseValidator.ValidateRemote.
        /// </summary>
        private static LicenseApiResult FromReply(byte[] reply, int status)
        {
            LicenseResponse response = Read(reply);
            // An empty or unparsable body on a success status counts as an invalid license, not a
            // network error.
            if (response == null)
            {
                return LicenseApiResult.Failure(LicenseState.InvalidLicense, "The license service sent an unreadable reply.", status);
            }

            // The try covers ParseTime: a time string DateTimeOffset.Parse cannot read throws
            // FormatException, which becomes the same unreadable-reply failure.
            try
            {
                return LicenseApiResult.Success(new LicenseRemoteData
                {
                    Activated = response.Activated,
                    Valid = response.Valid,
                    Deactivated = response.Deactivated,
                    LicenseStatus = response.LicenseStatus ?? string.Empty,
                    InstanceId = response.InstanceId ?? string.Empty,
                    InstanceName = response.InstanceName ?? string.Empty,
                    MachineHash = response.MachineHash ?? string.Empty,
                    PriceId = response.PriceId ?? string.Empty,
                    ActivationLimit = response.ActivationLimit,
                    ActivationUsage = response.ActivationUsage,
                    ExpiresAtUtc = ParseTime(response.ExpiresAt),
                    UpdatesUntilUtc = ParseTime(response.UpdatesUntil),
                    ServerTimeUtc = ParseTime(response.ServerTime)
                });
            }
            catch (FormatException)
            {
                return LicenseApiResult.Failure(LicenseState.InvalidLicense, "The license service sent an unreadable reply.", status);
            }
        }

        private static LicenseApiResult FromRefusal(byte[] reply, int status)
        {
            // The body may be empty or not JSON; then response is null and both the message and
            // the state fall back to their defaults.
            LicenseResponse response = Read(reply);
            string message = string.IsNullOrWhiteSpace(response?.Message)
                ? "The license service refused the request."
                : response.Message;
            LicenseState state;
            // Codes compare exactly and case-sensitively: "expired" maps to Expired, but
            // "Expired", an unknown code or no code at all gives InvalidLicense.
            switch (response?.Error)
            {
                case "expired": state = LicenseState.Expired; break;
                case "disabled": state = LicenseState.Disabled; break;
                case "device_mismatch": state = LicenseState.DeviceMismatch; break;
                case "activation_limit_reached": state = LicenseState.ActivationLimitReached; break;
                default: state = LicenseState.InvalidLicense; break;
            }

            return LicenseApiResult.Failure(state, message, status);
        }

        /// <summary>
        /// Times travel as ISO-8601 strings, which DataContractJsonSerializer does not read itself.
        /// </summary>
        private static DateTimeOffset? ParseTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // AssumeUniversal reads a time without an offset as UTC; a time with an offset such as
            // +02:00 is shifted to UTC, two hours earlier.
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
        }

        /// <summary>
        /// Produces the UTF-8 JSON bytes that SendAsync posts on each attempt.
        /// </summary>
        private static byte[] Write(LicenseRequest request)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(LicenseRequest)).WriteObject(stream, request);
                return stream.ToArray();
            }
        }

        private static LicenseResponse Read(byte[] reply)
        {
            // A null or empty body gives null straight away, without running the serializer.
            if (reply == null || reply.Length == 0)
            {
                return null;
            }

            try
            {
                using (var stream = new MemoryStream(reply))
                {
                    return new DataContractJsonSerializer(typeof(LicenseResponse)).ReadObject(stream) as LicenseResponse;
                }
            }
            catch (Exception)
            {
                // An unreadable body is treated as no body.
                return null;
            }
        }

        /// <summary>
        /// EmitDefaultValue = false on every member leaves null fields out of the body, so each
        /// action sends only the fields it set.
        /// </summary>
        [DataContract]
        internal sealed class LicenseRequest
        {
            [DataMember(Name = "license_key", EmitDefaultValue = false)]
            public string LicenseKey { get; set; }

            [DataMember(Name = "purchase_email", EmitDefaultValue = false)]
            public string PurchaseEmail { get; set; }

            [DataMember(Name = "instance_id", EmitDefaultValue = false)]
            public string InstanceId { get; set; }

            [DataMember(Name = "instance_name", EmitDefaultValue = false)]
            public string InstanceName { get; set; }

            [DataMember(Name = "machine_hash", EmitDefaultValue = false)]
            public string MachineHash { get; set; }
        }

        /// <summary>
        /// Reply fields; a refusal carries only error (a code) and message.
        /// </summary>
        [DataContract]
        internal sealed class LicenseResponse
        {
            /// <summary>
            /// Fields absent from a reply keep their defaults of false, 0 or null, so a refusal
            /// body reads as all flags false.
            /// </summary>
            [DataMember(Name = "activated")] public bool Activated { get; set; }
            [DataMember(Name = "valid")] public bool Valid { get; set; }
            [DataMember(Name = "deactivated")] public bool Deactivated { get; set; }
            [DataMember(Name = "license_status")] public string LicenseStatus { get; set; }
            [DataMember(Name = "instance_id")] public string InstanceId { get; set; }
            [DataMember(Name = "instance_name")] public string InstanceName { get; set; }
            [DataMember(Name = "machine_hash")] public string MachineHash { get; set; }
            [DataMember(Name = "price_id")] public string PriceId { get; set; }
            [DataMember(Name = "activation_limit")] public int ActivationLimit { get; set; }
            [DataMember(Name = "activation_usage")] public int ActivationUsage { get; set; }
            /// <summary>
            /// Kept as strings and turned into UTC DateTimeOffset values by ParseTime in FromReply.
            /// </summary>
            [DataMember(Name = "expires_at")] public string ExpiresAt { get; set; }
            [DataMember(Name = "updates_until")] public string UpdatesUntil { get; set; }
            [DataMember(Name = "server_time")] public string ServerTime { get; set; }
            [DataMember(Name = "error")] public string Error { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
        }
    }
}
