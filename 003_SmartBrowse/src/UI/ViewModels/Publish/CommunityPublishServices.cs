using System.IO;
using Lordador.Auth.Supabase;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Auth;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Logic.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>
/// The handful of services the publish dialog needs, resolved from the already-initialized
/// infrastructure — the dialog itself stays constructible by hand (and unit-testable) without a
/// DI container. Tests assign the properties directly.
/// </summary>
public sealed class CommunityPublishServices
{
    /// <summary>The contributions-API client; null when it is not registered.</summary>
    public ICommunityContributionsClient? Client { get; set; }

    public ICommunityUploadGateway? Gateway { get; set; }

    /// <summary>The local upload manifest store.</summary>
    public UploadManifestStore? Store { get; set; }

    public ISupabaseAuthService? Auth { get; set; }

    /// <summary>The signed-in user's id, or empty when signed out.</summary>
    public Func<string> CurrentUserId { get; set; } = () => string.Empty;

    /// <summary>Runs the interactive sign-in when signed out; false = cancelled/failed.</summary>
    public Func<bool> EnsureSignedIn { get; set; } = () => false;

    public Func<string, CancellationToken, Task<string>>? ReadSavedRevitYear { get; set; }

    public string StagingDirectory { get; set; } = Path.Combine(UploadManifestStore.DefaultDirectory, "staging");

    /// <summary>
    /// Sending needs all three; Auth and the delegates keep their defaults and do not affect this
    /// check.
    /// </summary>
    public bool CanSend => Client != null && Gateway != null && Store != null;

    /// <summary>
    /// Resolves whatever is registered; anything missing (test host, plugin still starting)
    /// leaves the corresponding service null and the dialog simply blocks upload attempts.
    /// </summary>
    public static CommunityPublishServices Resolve()
    {
        var services = new CommunityPublishServices();

        try
        {
            // The gateway is only built on top of a registered client, so a missing client leaves
            // both null.
            services.Client = ServiceLocator.GetServiceOrDefault<ICommunityContributionsClient>();
            if (services.Client != null)
            {
                services.Gateway = new CommunityUploadGateway(services.Client);
            }

            services.Store = new UploadManifestStore(UploadManifestStore.DefaultDirectory);

            var auth = ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>();
            services.Auth = auth;
            // Evaluated per call, so it reflects sign-ins or sign-outs that happen after Resolve.
            services.CurrentUserId = () =>
                auth is { IsAuthenticated: true } ? auth.CurrentUser?.Id ?? string.Empty : string.Empty;
            services.EnsureSignedIn = () => InteractiveAuth.EnsureSignedIn(null);

            var metadata = ServiceLocator.GetServiceOrDefault<ILibraryMetadataService>();
            if (metadata != null)
            {
                // Only set when metadata is available; the delegate returns the first atom's
                // Version, or empty when nothing was extracted.
                services.ReadSavedRevitYear = async (path, ct) =>
                {
                    var atoms = await metadata.ExtractAsync(new[] { path }, ct).ConfigureAwait(false);
                    return atoms is { Count: > 0 } ? atoms[0]?.Version ?? string.Empty : string.Empty;
                };
            }
        }
        catch (Exception ex)
        {
            // Any exception keeps whatever was resolved before it and returns a partial object
            // instead of failing the dialog.
            Log.Warning(ex, "PublishDialog: resolving the Community publish services failed");
        }

        return services;
    }
}
