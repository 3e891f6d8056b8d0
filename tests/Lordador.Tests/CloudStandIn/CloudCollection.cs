using CloudStandIn;
using Lordador.Auth.Supabase;

namespace Lordador.Tests.CloudStandIn;

/// <summary>LORDADOR_CLOUD_URL is process-wide: every test that sets it runs in this collection, one at a time.</summary>
[CollectionDefinition("Cloud", DisableParallelization = true)]
public sealed class CloudCollection;

/// <summary>The stand-in on a free loopback port with LORDADOR_CLOUD_URL pointing at it, and a scratch
/// per-user folder (XDG_CONFIG_HOME, which ApplicationData follows here). Disposing stops the server,
/// restores both variables and removes the scratch folder.</summary>
internal sealed class CloudScope : IAsyncDisposable
{
    private readonly string? _url = Environment.GetEnvironmentVariable(CloudEndpoint.VariableName);
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _scratch = Directory.CreateTempSubdirectory("cloud-appdata-").FullName;

    private CloudScope(CloudStandInServer server)
    {
        Server = server;
        Environment.SetEnvironmentVariable(CloudEndpoint.VariableName, server.BaseUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _scratch);
    }

    public CloudStandInServer Server { get; }

    /// <summary>The scratch folder, removed on dispose.</summary>
    public string Scratch => _scratch;

    public static async Task<CloudScope> StartAsync() => new(await CloudStandInServer.StartAsync());

    /// <summary>A new account, signed in through 007's service (its session kept in memory), with a display name when given.</summary>
    public async Task<ISupabaseAuthService> SignUpAsync(string? name = null)
    {
        var (_, auth, _) = AuthJobsTests.Connect(Server.BaseUrl);
        await auth.SignUpAsync(AuthJobsTests.NewEmail(), "secret-1", name is null ? null : new Dictionary<string, object?> { ["full_name"] = name });
        return auth;
    }

    public async ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable(CloudEndpoint.VariableName, _url);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        await Server.DisposeAsync();
        try { Directory.Delete(_scratch, recursive: true); } catch (IOException) { }
    }
}
