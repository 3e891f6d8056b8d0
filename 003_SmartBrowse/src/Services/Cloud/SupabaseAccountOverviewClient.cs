using System.Net.Http;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// <see cref="IAccountOverviewClient"/> against the deployed <c>account-overview</c> edge function.
/// </summary>
/// <remarks>
/// The wire — URL, bearer, apikey, the 401 single-refresh-and-retry — and the folding of every
/// outcome into a <see cref="CloudResult{T}"/> come from <see cref="CloudCall"/>.
/// </remarks>
public sealed class SupabaseAccountOverviewClient : IAccountOverviewClient
{
    private const string Fn = "account-overview";

    private static readonly HttpClient Http = new();

    private readonly ISupabaseAuthService _auth;

    public SupabaseAccountOverviewClient(ISupabaseAuthService auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    /// <summary>
    /// The overview function takes an empty body; identity comes from the bearer token.
    /// </summary>
    public Task<CloudResult<AccountOverview>> GetAsync(CancellationToken ct = default) =>
        CloudCall.InvokeAsync(Http, _auth, Fn, [], AccountOverviewJson.Parse, Log.Logger, ct);
}
