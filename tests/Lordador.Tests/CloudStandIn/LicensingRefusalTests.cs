using System.Net;
using System.Net.Http.Headers;
using System.Text;
using CloudStandIn;
using Lordador.Licensing.Core;
using Newtonsoft.Json.Linq;

namespace Lordador.Tests.CloudStandIn;

/// <summary>The licensing backend's stand-in refuses every licence and mints no token.</summary>
public sealed class LicensingRefusalTests
{
    /// <summary>The wire calls of 003's SupabaseLicenseClient (which this folder does not reference yet):
    /// POST {base}/functions/v1/{fn} with apikey and the user's bearer token; a refusal is {error}.</summary>
    private sealed class WireLicenseClient(string baseUrl, Func<Task<string>> token) : ILicenseActivationClient
    {
        public Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
            => Post("license-activate", new JObject { ["licenseKey"] = licenseKey, ["fingerprint"] = new JObject { ["machineGuid"] = "m", ["userSid"] = "u" } });
        public Task<ActivationOutcome> ValidateAsync(string licenseId, CancellationToken ct = default)
            => Post("license-validate", new JObject { ["licenseId"] = licenseId, ["fingerprint"] = new JObject() });
        public Task<ActivationOutcome> ResolveOrgEntitlementAsync(CancellationToken ct = default)
            => Post("org-entitlement", new JObject { ["fingerprint"] = new JObject() });

        public async Task<(HttpStatusCode Status, JObject Body)> Send(string fn, JObject body)
        {
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/functions/v1/" + fn);
            req.Headers.Add("apikey", "test-publishable-key");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token());
            req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using var resp = await http.SendAsync(req);
            return (resp.StatusCode, JObject.Parse(await resp.Content.ReadAsStringAsync()));
        }

        private async Task<ActivationOutcome> Post(string fn, JObject body)
        {
            var (status, json) = await Send(fn, body);
            return (int)status < 300 && (string?)json["token"] is { Length: > 0 } t
                ? ActivationOutcome.Ok(t)
                : ActivationOutcome.Fail((string?)json["error"] ?? "http_" + (int)status);
        }
    }

    private static async Task<WireLicenseClient> SignedInClient(CloudStandInServer server)
    {
        var (_, service, _) = AuthJobsTests.Connect(server.BaseUrl);
        await service.SignUpAsync(AuthJobsTests.NewEmail(), "secret-1");
        return new WireLicenseClient(server.BaseUrl, () => service.GetAccessTokenAsync());
    }

    [Theory]
    [InlineData("license-activate", "license_not_found")]
    [InlineData("license-validate", "license_not_found")]
    [InlineData("org-entitlement", "no_org")]
    public async Task Every_licensing_function_refuses_a_signed_in_user_without_a_token(string fn, string code)
    {
        await using var server = await CloudStandInServer.StartAsync();
        var client = await SignedInClient(server);

        var (status, body) = await client.Send(fn, new JObject { ["licenseKey"] = "LDR-0000-0000", ["licenseId"] = "lic-1", ["fingerprint"] = new JObject() });

        Assert.Equal(HttpStatusCode.Forbidden, status);
        Assert.Equal(code, (string?)body["error"]);
        Assert.Null(body["token"]);
    }

    [Fact]
    public async Task Key_activation_through_the_licensing_service_is_refused_and_stores_nothing()
    {
        await using var server = await CloudStandInServer.StartAsync();
        var options = new LicensingOptions { ProductSlug = "cloud-standin-test-" + Guid.NewGuid().ToString("N") };
        var store = new SecureEntitlementStore(options.ProductSlug);
        var validator = new EntitlementValidator();
        var service = new LicenseActivationService(await SignedInClient(server), store, validator, new LicenseService(store, validator, options), options);

        var result = await service.ActivateAsync("LDR-0000-0000");

        Assert.False(result.Success);
        Assert.Equal("Clé de licence inconnue.", result.Message);
        Assert.Null(store.TryLoadToken());
    }

    [Fact]
    public async Task A_call_without_a_live_token_gets_401_unauthorized()
    {
        await using var server = await CloudStandInServer.StartAsync();
        var stale = new WireLicenseClient(server.BaseUrl, () => Task.FromResult("not-a-token"));

        var (status, body) = await stale.Send("license-activate", new JObject());

        Assert.Equal(HttpStatusCode.Unauthorized, status);
        Assert.Equal("unauthorized", (string?)body["error"]);
    }
}
