/*
 * Checks the PKCE helpers: a fixed verifier must hash to a fixed S256 challenge, and a freshly
 * generated verifier must be 43 to 128 characters drawn only from letters, digits, underscore and
 * hyphen.
 */
using Lordador.Auth.Supabase;

namespace Lordador.Tests.Shared;

public sealed class PkceTests
{
    [Fact]
    public void S256_challenge_matches_RFC_7636_appendix_B()
    {
        Assert.Equal("E9Melhoa2OwvFrEMTJguCHaoeK1t8URWbuGJSstw-cM",
            Pkce.ComputeS256Challenge("dBjftJeZ4CVP-mB92K27uhbUJU1p1r_wW1gFWFOEjXk"));

        string verifier = Pkce.CreateCodeVerifier();
        Assert.InRange(verifier.Length, 43, 128);
        Assert.Matches("^[A-Za-z0-9_-]+$", verifier);
    }
}
