/*
 * Builds RestSharp client options for dossier manager requests, and can relax server certificate
 * validation through a flag in a JSON file in the application's base folder. The overload without
 * the flag reads that file on every call. It yields false when the file, section or key is
 * missing, or when the value is neither JSON true nor a string that parses as true. When the flag
 * is on, a warning naming the URL is reported and a permissive validation callback is installed.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using CECommon.Structures;
using RestSharp;

namespace CEActDossierManager.Services
{
    // Internal development override for self-signed/private-CA local environments.
    internal static class DossierManagerRestClientOptions
    {
        internal const string ConfigurationFileName = "octobox.appsettings.json";

        /// <summary>
        /// Used only in the warning text; the lookup uses the two separate names below.
        /// </summary>
        internal const string AllowInvalidServerCertificatesPath =
            "DossierManager:AllowInvalidServerCertificates";

        private const string DossierManagerSectionName = "DossierManager";
        private const string AllowInvalidServerCertificatesName = "AllowInvalidServerCertificates";

        /// <summary>
        /// Lets hand-edited settings contain comments and trailing commas. Other malformed JSON
        /// makes Parse throw, and that exception reaches the caller of Create.
        /// </summary>
        private static readonly JsonDocumentOptions JsonOptions = new()
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Skip,
        };

        internal static RestClientOptions Create(
            string baseUrl,
            IProgress<ProgressMessage>? progress,
            int processId)
        {
            return Create(
                baseUrl,
                LoadAllowInvalidServerCertificates(),
                progress,
                processId);
        }

        internal static RestClientOptions Create(
            string baseUrl,
            bool allowInvalidServerCertificates,
            IProgress<ProgressMessage>? progress = null,
            int processId = 0)
        {
            var options = new RestClientOptions(baseUrl);

            if (!allowInvalidServerCertificates)
            {
                return options;
            }

            progress?.Report(new ProgressMessage(
                $"WARNING: {AllowInvalidServerCertificatesPath}=true disables TLS certificate validation for DossierManager URL '{baseUrl}'.",
                processId,
                ProgressTypes.Information));

            options.RemoteCertificateValidationCallback = AcceptUntrustedChainServerCertificate;

            return options;
        }

        internal static bool LoadAllowInvalidServerCertificates()
        {
            return LoadAllowInvalidServerCertificates(AppContext.BaseDirectory);
        }

        internal static bool LoadAllowInvalidServerCertificates(string basePath)
        {
            var configurationPath = Path.Combine(basePath, ConfigurationFileName);
            // A missing file simply means the flag is off.
            if (!File.Exists(configurationPath))
            {
                return false;
            }

            return ReadAllowInvalidServerCertificates(File.ReadAllText(configurationPath));
        }

        internal static bool ReadAllowInvalidServerCertificates(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            using var document = JsonDocument.Parse(json, JsonOptions);

            if (!TryGetProperty(document.RootElement, DossierManagerSectionName, out var dossierManager))
            {
                return false;
            }

            if (!TryGetProperty(dossierManager, AllowInvalidServerCertificatesName, out var value))
            {
                return false;
            }

            // Example: true or "True" turns the flag on, because bool.TryParse ignores case, while
            // "yes", 1 or null leave it off.
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => bool.TryParse(value.GetString(), out var parsedValue) && parsedValue,
                _ => false,
            };
        }

        /// <summary>
        /// Matches names ignoring case, so "dossiermanager" also matches. When names repeat, the
        /// first match wins, and an element that is not an object yields false.
        /// </summary>
        private static bool TryGetProperty(
            JsonElement element,
            string propertyName,
            out JsonElement property)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                property = default;
                return false;
            }

            foreach (var existingProperty in element.EnumerateObject())
            {
                if (!string.Equals(
                        existingProperty.Name,
                        propertyName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                property = existingProperty.Value;
                return true;
            }

            property = default;
            return false;
        }

        /// <summary>
        /// Accepts a certificate that is fully valid or whose only error is an untrusted chain. A
        /// name mismatch or a missing certificate sets other flags, so those still fail, even when
        /// combined with chain errors.
        /// </summary>
        private static bool AcceptUntrustedChainServerCertificate(
            object sender,
            X509Certificate? certificate,
            X509Chain? chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None
                   || sslPolicyErrors == SslPolicyErrors.RemoteCertificateChainErrors;
        }
    }
}
