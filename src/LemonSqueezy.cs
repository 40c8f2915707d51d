using System.Net.Http.Json;
using System.Text.Json;

namespace MarkdownReader;

/// <summary>
/// The licence service: its public licence API (activate, validate, deactivate), reached over
/// HTTPS with form posts. The address can be pointed elsewhere with MDR_LICENSE_API.
/// </summary>
internal static class LemonSqueezy
{
    public const string DefaultApi = "https://api.lemonsqueezy.com/v1/licenses/";

    /// <summary>Licences are on sale, so the key entry and activation are offered.</summary>
    public static bool PurchasingOpen => true;

    /// <summary>Where the licence API is: MDR_LICENSE_API when set, else the service itself.</summary>
    public static Uri Api => new(Environment.GetEnvironmentVariable("MDR_LICENSE_API") is { Length: > 0 } api
        ? api.TrimEnd('/') + "/" : DefaultApi);

    public static ILicenseVerifier CreateVerifier() => new Verifier(new HttpClient { Timeout = TimeSpan.FromSeconds(20) });

    private sealed class Verifier(HttpClient http) : ILicenseVerifier
    {
        public Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken) =>
            PostAsync("activate", [new("license_key", key), new("instance_name", instanceName)], "activated", cancellationToken);

        public Task<LicenseResult> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken) =>
            PostAsync("validate", [new("license_key", key), new("instance_id", instanceId)], "valid", cancellationToken);

        public Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken) =>
            PostAsync("deactivate", [new("license_key", key), new("instance_id", instanceId)], "deactivated", cancellationToken);

        /// <summary>
        /// Posts the form and reads the answer: <paramref name="okField"/> true is Valid, with the
        /// instance id and the customer's name; false is Invalid with the service's error; no
        /// answer, a network error or an answer that is not the API's JSON is Unavailable.
        /// </summary>
        private async Task<LicenseResult> PostAsync(string action, KeyValuePair<string, string>[] form, string okField, CancellationToken cancellationToken)
        {
            JsonElement answer;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Api, action)) { Content = new FormUrlEncodedContent(form) };
                request.Headers.Accept.ParseAdd("application/json");
                using var response = await http.SendAsync(request, cancellationToken);
                answer = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new LicenseResult.Unavailable("The license service couldn't be reached. Check your internet connection and try again.");
            }
            if (answer.ValueKind != JsonValueKind.Object || !answer.TryGetProperty(okField, out var ok) || ok.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return new LicenseResult.Unavailable("The license service gave an answer that couldn't be read.");
            if (!ok.GetBoolean())
                return new LicenseResult.Invalid(Text(answer, "error") is { Length: > 0 } error ? error : "This license key isn't valid.");
            var instance = answer.TryGetProperty("instance", out var i) ? Text(i, "id") : null;
            var licensee = answer.TryGetProperty("meta", out var meta) ? Text(meta, "customer_name") : null;
            return new LicenseResult.Valid(instance ?? form.FirstOrDefault(f => f.Key == "instance_id").Value ?? "", licensee ?? "");
        }

        private static string? Text(JsonElement element, string name) =>
            element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
    }
}
