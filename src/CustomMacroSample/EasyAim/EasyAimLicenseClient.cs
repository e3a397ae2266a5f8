using NSec.Cryptography;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CustomMacroSample.EasyAim
{
    /// <summary>
    /// HTTP client of the licence server. Each request's JSON body is signed with the device's
    /// Ed25519 key (header X-Device-Signature, base64). Every call answers the server's JSON body;
    /// a network failure answers ok:false with reason network_error, a timeout with reason timeout.
    /// </summary>
    public sealed class EasyAimLicenseClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly Uri _baseAddress;

        public EasyAimLicenseClient(string baseAddress) => _baseAddress = new Uri(baseAddress.TrimEnd('/') + "/");

        /// <summary>Binds this device (its public key and hardware id) to the licence key.</summary>
        public Task<string> ActivateAsync(Key privateKey, byte[] publicKeyRaw, string licenseKey,
            string hardwareId, string appVersion, string machineName)
            => PostSignedAsync("api/activate", privateKey, new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["hardware_id"] = hardwareId,
                ["device_public_key"] = Convert.ToBase64String(publicKeyRaw),
                ["app_version"] = appVersion,
                ["machine_name"] = machineName
            });

        /// <summary>Asks for a short-lived runtime token for an enrolled device.</summary>
        public Task<string> RequestRuntimeTokenAsync(Key privateKey, string licenseKey, string hardwareId, string appVersion)
            => PostSignedAsync("api/runtime-token", privateKey, new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["hardware_id"] = hardwareId,
                ["app_version"] = appVersion
            });

        private async Task<string> PostSignedAsync(string path, Key privateKey, Dictionary<string, string> fields)
        {
            var body = JsonSerializer.Serialize(fields);
            var signature = SignatureAlgorithm.Ed25519.Sign(privateKey, Encoding.UTF8.GetBytes(body));
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, path))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Device-Signature", Convert.ToBase64String(signature));
            try
            {
                using var response = await Http.SendAsync(request);
                return await response.Content.ReadAsStringAsync();
            }
            catch (TaskCanceledException) { return Failure("timeout", "The license server did not answer in time."); }
            catch (HttpRequestException ex) { return Failure("network_error", "Cannot reach the license server: " + ex.Message); }
        }

        private static string Failure(string reason, string message)
            => JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = false, ["reason"] = reason, ["message"] = message });
    }
}
