/*
 * Runs the licence client, and the activation and licence services built on it, against a fresh
 * cloud scope whose licensing endpoints refuse every request. The theory checks each client call's
 * failure code and empty token. The fact wires store, validator and services together and shows
 * that a refused activation and refresh leave the edition at Free with no token saved.
 */
using Lordador.Licensing.Core;
using SmartBrowse.Services.Licensing;

namespace Lordador.Tests.CloudStandIn;

/// <summary>The licensing backend's stand-in refuses every licence and mints no token: through 003's own
/// SupabaseLicenseClient (which finds the backend through LORDADOR_CLOUD_URL), wired as the Library module
/// wires it, the entitlement stays on the Free floor.</summary>
[Collection("Cloud")]
public sealed class LicensingRefusalTests
{
    [Theory]
    [InlineData("activate", "license_not_found")]
    [InlineData("validate", "license_not_found")]
    [InlineData("org", "no_org")]
    public async Task Every_licensing_call_is_refused_without_a_token(string call, string code)
    {
        await using var cloud = await CloudScope.StartAsync();
        var client = new SupabaseLicenseClient(await cloud.SignUpAsync());

        // All three calls return the same outcome shape, so one set of assertions covers them all.
        var outcome = await (call switch
        {
            "activate" => client.ActivateAsync("LDR-0000-0000"),
            "validate" => client.ValidateAsync("lic-1"),
            _ => client.ResolveOrgEntitlementAsync(),
        });

        Assert.False(outcome.Success);
        Assert.Equal(code, outcome.Error);
        // Even on failure, Token is an empty value rather than null, so Assert.Empty can inspect
        // it.
        Assert.Empty(outcome.Token);
    }

    [Fact]
    public async Task Key_activation_is_refused_and_the_entitlement_stays_free()
    {
        await using var cloud = await CloudScope.StartAsync();
        var auth = await cloud.SignUpAsync();
        // CurrentUserId is a delegate, so it is read from the signed-in service each time the
        // options ask for it.
        var options = new LicensingOptions { ProductSlug = global::SmartBrowse.LordadorModule.ProductSlug, CurrentUserId = () => auth.CurrentUser?.Id };
        // The entitlement store is keyed by the product slug, as the options are.
        var store = new SecureEntitlementStore(options.ProductSlug);
        var validator = new EntitlementValidator();
        var license = new LicenseService(store, validator, options);
        var service = new LicenseActivationService(new SupabaseLicenseClient(auth), store, validator, license, options);

        var result = await service.ActivateAsync("LDR-0000-0000");
        // The refresh runs after the refused activation. The server refuses the organisation
        // lookup too, and the service records that as NoSeat.
        await service.RefreshAllAsync();

        Assert.False(result.Success);
        // The refusal reaches the caller as a French user-facing message, not as the raw error
        // code.
        Assert.Equal("Clé de licence inconnue.", result.Message);
        Assert.Equal(OrgEntitlementVerdict.NoSeat, service.LastOrgVerdict);
        Assert.Equal(Edition.Free, license.CurrentEdition);
        // Nothing is saved when every call is refused, so no token can be loaded.
        Assert.Null(store.TryLoadToken());
    }
}
