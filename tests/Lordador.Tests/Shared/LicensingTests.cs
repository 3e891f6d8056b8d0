/*
 * Checks three things: entitlement tokens are refused unless their signature verifies against the
 * key EntitlementToken checks, EntitlementValidator applies status, edition and grace rules, and a
 * failed activation leaves the license Free with nothing stored. Tokens are built in the
 * three-part base64url form header.payload.signature. They are signed ES256 with a P-256 key made
 * fresh for each token.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lordador.Licensing.Core;

namespace Lordador.Tests.Shared;

public sealed class LicensingTests
{
    private const string Product = "lordador-tests-product";

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' signs are
    /// dropped.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string B64Url(string s) => B64Url(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// The expiry lies 30 days ahead and the status is active, so any refusal comes from the header
    /// or the signature.
    /// </summary>
    private static string Payload(string product = Product) =>
        "{\"product\":\"" + product + "\",\"license_id\":\"L-1\",\"edition\":\"team\",\"status\":\"active\"," +
        "\"exp\":" + DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds() + ",\"modules\":[\"smartbrowse.team_governance\"]}";

    /// <summary>A well-formed ES256 token signed with a throw-away key that is not the portal's.</summary>
    private static string SignedByAnotherKey(string payloadJson, string alg = "ES256")
    {
        // A new key on every call, not the one the verifier checks.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string signingInput = B64Url("{\"alg\":\"" + alg + "\",\"typ\":\"JWT\"}") + "." + B64Url(payloadJson);
        // IeeeP1363 gives a fixed 64-byte signature, r then s, which is the shape ES256 tokens
        // carry, so only the key is wrong.
        byte[] sig = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + B64Url(sig);
    }

    public static IEnumerable<object[]> RefusedTokens()
    {
        string header = B64Url("{\"alg\":\"ES256\"}");
        string payload = B64Url(Payload());
        // A null token must be refused like the rest.
        yield return new object[] { null };
        yield return new object[] { header + "." + payload };                                  // no signature
        // Ten bytes where ES256 needs 64.
        yield return new object[] { header + "." + payload + "." + B64Url(new byte[10]) };     // wrong length
        yield return new object[] { SignedByAnotherKey(Payload(), "HS256") };                   // other algorithm
        yield return new object[] { SignedByAnotherKey(Payload()) };                            // foreign key
    }

    [Theory]
    [MemberData(nameof(RefusedTokens))]
    public void Tokens_that_do_not_verify_against_the_portal_key_are_refused(string token)
    {
        Assert.Null(EntitlementToken.Verify(token, Product, DateTimeOffset.UtcNow));
        Assert.Null(EntitlementToken.VerifySignature(token, Product, ""));
    }

    [Theory]
    [InlineData(LicenseStatus.Trial, Edition.Solo, 10, true)]
    [InlineData(LicenseStatus.Suspended, Edition.Team, 10, false)]
    [InlineData(LicenseStatus.Active, Edition.Solo, -29, true)]    // lapsed, inside the 30-day grace
    [InlineData(LicenseStatus.Active, Edition.Team, -31, false)]   // past the grace window
    [InlineData(LicenseStatus.Active, Edition.Free, -400, true)]   // Free never lapses
    public void Validator_applies_status_edition_and_grace_rules(LicenseStatus status, Edition edition, int expiresInDays, bool valid)
    {
        var now = DateTimeOffset.UtcNow;
        var e = new Entitlement { Status = status, Edition = edition, ExpiresAt = now.AddDays(expiresInDays) };
        var validator = new EntitlementValidator();

        Assert.Equal(valid, validator.IsValid(e, now));
        // Grace holds only for an entitlement that is valid, expired and not Free. Solo 29 days
        // past expiry is valid and in grace. Team 31 days past is neither. Free 400 days past is
        // valid but never in grace.
        Assert.Equal(valid && expiresInDays < 0 && edition != Edition.Free, validator.IsInGrace(e, now));
    }

    /// <summary>
    /// Activation returns a token signed by a foreign key, while validation and org lookup both
    /// fail.
    /// </summary>
    private sealed class ForgingClient : ILicenseActivationClient
    {
        public Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default) =>
            Task.FromResult(ActivationOutcome.Ok(SignedByAnotherKey(Payload())));
        public Task<ActivationOutcome> ValidateAsync(string licenseId, CancellationToken ct = default) =>
            Task.FromResult(ActivationOutcome.Fail("not_found"));
        public Task<ActivationOutcome> ResolveOrgEntitlementAsync(CancellationToken ct = default) =>
            Task.FromResult(ActivationOutcome.Fail("no_org"));
    }

    [Fact]
    public async Task License_stays_Free_when_the_activation_token_does_not_verify()
    {
        // A slug with a fresh GUID gives the store a name that no earlier run used, so it starts
        // with no token.
        var options = new LicensingOptions { ProductSlug = Product + "-" + Guid.NewGuid().ToString("N"), FreeModuleSlugs = new[] { "smartbrowse.browse" } };
        var store = new SecureEntitlementStore(options.ProductSlug);
        var validator = new EntitlementValidator();
        var license = new LicenseService(store, validator, options);
        Assert.Equal(Edition.Free, license.Current.Edition);

        var activation = new LicenseActivationService(new ForgingClient(), store, validator, license, options);
        ActivationResult result = await activation.ActivateAsync("KEY-1234");

        // Activation reports failure because its token does not verify.
        Assert.False(result.Success);
        Assert.Equal(Edition.Free, license.Current.Edition);
        Assert.False(license.IsModuleEntitled("smartbrowse.team_governance"));
        // A module listed in FreeModuleSlugs is entitled on Free, and it matches here despite the
        // different letter case.
        Assert.True(license.IsModuleEntitled("SmartBrowse.Browse"));
        // The forged token was never saved.
        Assert.Null(store.TryLoadToken());
    }
}
