/*
 * Wires the UI layer into a dependency-injection container: window view models are registered as
 * transient and the mock data sources as singletons. Both methods return the same collection they
 * were given, so they can be chained with other registrations. The container resolves the last
 * registration made for an interface, so the order in which this class's mock registrations and
 * any other registrations of the same interfaces are added decides which implementation consumers
 * receive.
 */
using Microsoft.Extensions.DependencyInjection;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Mock;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.ViewModels.AssetBrowser;
using SmartBrowse.UI.ViewModels.Community;
using SmartBrowse.UI.ViewModels.ManufacturerBrowse;
using SmartBrowse.UI.ViewModels.OrganisationBrowse;
using SmartBrowse.UI.ViewModels.ProjectFamilies;
using SmartBrowse.UI.ViewModels.InternalFamilies;
using SmartBrowse.UI.ViewModels.Settings;

namespace SmartBrowse.UI;

/// <summary>
/// Registers the UI layer's ViewModels and its mock data sources.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSmartBrowseUiViewModels(this IServiceCollection services)
    {
        // ViewModels are transient — every browser window gets a fresh instance.
        services.AddTransient<InternalFamiliesWindowViewModel>();
        services.AddTransient<AssetBrowserWindowViewModel>();
        services.AddTransient<CommunityBrowseWindowViewModel>();
        services.AddTransient<ManufacturerBrowseWindowViewModel>();
        services.AddTransient<OrganisationBrowseWindowViewModel>();
        services.AddTransient<ProjectFamiliesWindowViewModel>();
        services.AddTransient<SettingsWindowViewModel>();

        return services;
    }

    /// <summary>
    /// Registers the mock data sources as singletons.
    /// </summary>
    public static IServiceCollection AddSmartBrowseUiMocks(this IServiceCollection services)
    {
        // As singletons, every consumer resolving one of these interfaces from the container
        // receives the same mock instance for the container's lifetime.
        services.AddSingleton<IAssetLibrarySource, MockAssetLibrarySource>();
        services.AddSingleton<IDalrebexBrowseSource, MockDalrebexBrowseSource>();
        services.AddSingleton<IProjectFamiliesSource, MockProjectFamiliesSource>();
        services.AddSingleton<IFamilyDetailClient, MockFamilyDetailClient>();
        services.AddSingleton<IFamilySocialClient, MockFamilySocialClient>();
        return services;
    }
}
