/*
 * Runs ProductionEntryCoordinator with a probe that returns or throws whatever each test supplies.
 * Its surfaces object logs every call as a string, and each test compares the logged calls in
 * order. The coordinator gets a => a() as its dispatcher, so surface calls run inline and are
 * logged before RequestAsync completes. The last theory checks ProductionAccessRules.Decide on its
 * own, from the sign-in flag and the two list outcomes.
 */
using Production.Services.Data.Access;

namespace Lordador.Tests.ProductionUI;

/// <summary>
/// The decision behind both ribbon commands (ProductionEntry.Request): the access probe's answer
/// picks the showcase or the window, through the coordinator ProductionEntry owns.
/// </summary>
public class EntryDecisionTests
{
    private sealed class Probe(Func<ProductionAccessKind> answer) : IProductionAccessProbe
    {
        /// <summary>
        /// answer() runs inside CheckAsync itself, so a throwing answer throws from the call rather
        /// than returning a faulted task.
        /// </summary>
        public Task<ProductionAccessKind> CheckAsync(CancellationToken ct) => Task.FromResult(answer());
    }

    private sealed class Surfaces : IProductionEntrySurfaces
    {
        /// <summary>
        /// Entries read showcase:origin:kind, close-showcase or window:origin, in call order.
        /// </summary>
        public List<string> Calls { get; } = new();
        public void ShowShowcase(ProductionEntryPoint origin, ProductionAccessKind kind) => Calls.Add($"showcase:{origin}:{kind}");
        public void CloseShowcase() => Calls.Add("close-showcase");
        public void OpenWindow(ProductionEntryPoint origin) => Calls.Add($"window:{origin}");
    }

    private static async Task<List<string>> RunAsync(Func<ProductionAccessKind> answer, ProductionEntryPoint origin, bool fromShowcase = false)
    {
        var surfaces = new Surfaces();
        using var coordinator = new ProductionEntryCoordinator(new Probe(answer), surfaces, a => a());
        await coordinator.RequestAsync(origin, fromShowcase);
        return surfaces.Calls;
    }

    [Theory]
    [InlineData(ProductionAccessKind.NotSignedIn, ProductionEntryPoint.Bcf, "showcase:Bcf:NotSignedIn")]
    [InlineData(ProductionAccessKind.NoAccess, ProductionEntryPoint.CheckIn, "showcase:CheckIn:NoAccess")]
    [InlineData(ProductionAccessKind.PendingSetup, ProductionEntryPoint.Bcf, "showcase:Bcf:PendingSetup")]
    [InlineData(ProductionAccessKind.Granted, ProductionEntryPoint.CheckIn, "window:CheckIn")]
    [InlineData(ProductionAccessKind.Unverified, ProductionEntryPoint.Bcf, "window:Bcf")]
    public async Task Each_access_kind_shows_its_surface(ProductionAccessKind kind, ProductionEntryPoint origin, string expected)
    {
        // Only Granted and Unverified open the window. The three other kinds show the showcase,
        // carrying their kind.
        Assert.Equal(new[] { expected }, await RunAsync(() => kind, origin));
    }

    [Fact]
    public async Task A_probe_that_fails_opens_the_window()
    {
        // A probe that throws leads straight to the window, with no showcase shown.
        Assert.Equal(new[] { "window:Bcf" }, await RunAsync(() => throw new HttpRequestException("down"), ProductionEntryPoint.Bcf));
    }

    [Fact]
    public async Task A_recheck_from_the_showcase_closes_it_only_when_the_window_opens()
    {
        // From the showcase, the close comes before the window opens. When access is still
        // missing, the showcase is shown again and no close is logged.
        Assert.Equal(new[] { "close-showcase", "window:CheckIn" },
            await RunAsync(() => ProductionAccessKind.Granted, ProductionEntryPoint.CheckIn, fromShowcase: true));
        Assert.Equal(new[] { "showcase:CheckIn:NoAccess" },
            await RunAsync(() => ProductionAccessKind.NoAccess, ProductionEntryPoint.CheckIn, fromShowcase: true));
    }

    [Theory]
    [InlineData(false, ProbeListOutcome.NonEmpty, null, ProductionAccessKind.NotSignedIn)]
    [InlineData(true, ProbeListOutcome.NonEmpty, null, ProductionAccessKind.Granted)]
    [InlineData(true, ProbeListOutcome.Unauthorized, null, ProductionAccessKind.NotSignedIn)]
    [InlineData(true, ProbeListOutcome.Unreachable, null, ProductionAccessKind.Unverified)]
    [InlineData(true, ProbeListOutcome.Empty, ProbeListOutcome.NonEmpty, ProductionAccessKind.PendingSetup)]
    [InlineData(true, ProbeListOutcome.Empty, ProbeListOutcome.Unauthorized, ProductionAccessKind.NotSignedIn)]
    [InlineData(true, ProbeListOutcome.Empty, ProbeListOutcome.Empty, ProductionAccessKind.NoAccess)]
    public void Access_rules_decide_from_the_probe_lists(bool signedIn, ProbeListOutcome entitled, ProbeListOutcome? pending, ProductionAccessKind expected)
    {
        // Signed out gives NotSignedIn whatever the lists say. A non-empty entitled list grants
        // access, Unauthorized means NotSignedIn and Unreachable means Unverified. Only an empty
        // entitled list consults the pending list: non-empty gives PendingSetup, Unauthorized
        // gives NotSignedIn and empty gives NoAccess.
        Assert.Equal(expected, ProductionAccessRules.Decide(signedIn, entitled, pending));
    }
}
