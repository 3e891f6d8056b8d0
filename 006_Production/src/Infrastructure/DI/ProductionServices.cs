/*
 * Builds the dependency-injection container for the production add-in and registers every service
 * and view model as a singleton. The Supabase-backed sources share one BCF client and one REST
 * client, both tied to the shared auth session. They feed the BCF, analytics, notification,
 * portfolio and check-in paths up to the window view model at the top of the graph. Factories run
 * on first resolution, so registration order does not matter, but every dependency must be
 * registered before the provider is built.
 */
using Microsoft.Extensions.DependencyInjection;
using Lordador.Auth.Supabase;
using Production.Services;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Access;
using Production.Services.Data.CheckInAttachments;
using Production.Services.Data.CheckInAttachments.Local;
using Production.Services.Data.CheckInSchema;
using Production.Services.Data.Supabase;
using Production.Services.Data.Viewpoints;
using Production.Services.Data.Viewpoints.Local;
using Production.Services.Licensing;
using Production.Services.Revit;
using Production.UI.ViewModels;
using Production.UI.ViewModels.Analytics;
using Production.UI.ViewModels.Bcf;
using Production.UI.ViewModels.Import;
using Production.UI.ViewModels.Projects;
using Production.UI.ViewModels.Settings;

namespace Production.Infrastructure.DI;

internal static class ProductionServices
{
    public static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();

        // Registers the already-configured static Serilog logger instance, so resolved loggers
        // write to the same sinks as the static Log calls.
        services.AddSingleton(Serilog.Log.Logger);
        services.AddSingleton<IClock, SystemClock>();
        // The BCF client takes the shared auth service directly rather than the
        // ISupabaseAuthService registration, though both reach the same session.
        services.AddSingleton<SupabaseBcfClient>(_ => new SupabaseBcfClient(SharedAuth.Service));
        services.AddSingleton<SupabaseBcfDefinitionsSource>(
            sp => new SupabaseBcfDefinitionsSource(sp.GetRequiredService<SupabaseBcfClient>()));
        // Aliases the interface to the concrete singleton, so consumers asking for either type,
        // like the analytics and notification sources below, get one instance.
        services.AddSingleton<IBcfDefinitionsSource>(sp => sp.GetRequiredService<SupabaseBcfDefinitionsSource>());
        services.AddSingleton<IBcfSessionSource>(sp =>
            new SupabaseBcfSessionSource(sp.GetRequiredService<SupabaseBcfClient>()));
        // Combines a remote and a local blob store. A separate remote store is built for the
        // attachment cache below, so the two do not share an instance.
        services.AddSingleton<IViewpointBlobStore>(_ => new CompositeViewpointBlobStore(
            new R2ViewpointBlobStore(SharedAuth.Service),
            new LocalViewpointBlobStore()));
        services.AddSingleton(_ => new BcfAttachmentFileCache(
            new R2ViewpointBlobStore(SharedAuth.Service)));
        services.AddSingleton<IBcfTopicSource>(sp =>
        {
            return new SupabaseBcfTopicSource(
                sp.GetRequiredService<SupabaseBcfClient>(),
                sp.GetRequiredService<IBcfDefinitionsSource>(),
                sp.GetRequiredService<IViewpointBlobStore>());
        });
        // Resolves ViewpointArtefactWriter, which is registered further down; this works because
        // the factory runs only when the image writer is first requested. The PNG converter is
        // passed in as a delegate.
        services.AddSingleton(sp => new Production.Services.Data.Bcfzip.ImportImageWriter(
            sp.GetRequiredService<IViewpointBlobStore>(),
            sp.GetRequiredService<ViewpointArtefactWriter>(),
            Production.UI.Imaging.ImportImageConverter.ToPng));
        services.AddSingleton<IBcfImportSink>(sp => new SupabaseBcfImportSink(
            sp.GetRequiredService<SupabaseBcfClient>(),
            sp.GetRequiredService<Production.Services.Data.Bcfzip.ImportImageWriter>()));
        services.AddSingleton(sp => new BcfImportRunner(
            sp.GetRequiredService<IBcfImportSink>()));
        // The coordinator shares the single import sink with the runner, the BCF view model and
        // the window view model.
        services.AddSingleton(sp => new BcfImportCoordinator(
            sp.GetRequiredService<IBcfImportSink>(),
            sp.GetRequiredService<BcfImportRunner>(),
            sp.GetRequiredService<IBcfDefinitionsSource>(),
            sp.GetRequiredService<IProductionPortfolioSource>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<IRevitViewpointService>()));
        services.AddSingleton<IAnalyticsSource>(sp => new SupabaseAnalyticsSource(
            sp.GetRequiredService<SupabaseBcfClient>(),
            sp.GetRequiredService<SupabaseBcfDefinitionsSource>()));
        services.AddSingleton<INotificationSource>(sp => new SupabaseNotificationSource(
            sp.GetRequiredService<SupabaseBcfClient>(),
            sp.GetRequiredService<SupabaseBcfDefinitionsSource>()));
        services.AddSingleton<ProductionAccessMemory>();
        // Maps the auth abstraction to the forwarding facade, so the REST client, access probe,
        // portfolio source and check-in source all act on the shared session.
        ServiceCollectionServiceExtensions.AddSingleton<ISupabaseAuthService, LazySharedAuthService>(services);
        // The backend address comes from the backend setting (ProductionBackend.Url, read through
        // LORDADOR_CLOUD_URL); the publishable key is the one ProductionBackend holds.
        services.AddSingleton<Services.Data.Supabase.SqmRestClient>(sp =>
            new Services.Data.Supabase.SqmRestClient(
                sp.GetRequiredService<ISupabaseAuthService>(),
                ProductionBackend.Url,
                ProductionBackend.PublishableKey));
        // One schema cache instance, built with no dependencies, is held for the lifetime of the
        // container.
        services.AddSingleton<Services.Data.CheckInSchema.CheckInSchemaCache>(_ =>
            new Services.Data.CheckInSchema.CheckInSchemaCache());
        // The uploader and the check-in source resolve the same local check-in blob store, which
        // is registered below.
        services.AddSingleton(sp => new CheckInImageUploader(
            sp.GetRequiredService<SqmRestClient>(),
            sp.GetRequiredService<ICheckInBlobStore>()));
        services.AddSingleton<IProductionAccessProbe>(sp => new SupabaseProductionAccessProbe(
            sp.GetRequiredService<SqmRestClient>(),
            sp.GetRequiredService<ISupabaseAuthService>(),
            sp.GetRequiredService<ProductionAccessMemory>()));
        services.AddSingleton<IProductionPortfolioSource>(sp => new SupabasePortfolioSource(
            sp.GetRequiredService<SqmRestClient>(),
            sp.GetRequiredService<ISupabaseAuthService>()));
        services.AddSingleton<ICheckInSource>(sp => new SupabaseCheckInSource(
            sp.GetRequiredService<SqmRestClient>(),
            sp.GetRequiredService<CheckInSchemaCache>(),
            sp.GetRequiredService<CheckInImageUploader>(),
            sp.GetRequiredService<ICheckInBlobStore>(),
            sp.GetRequiredService<ISupabaseAuthService>(),
            sp.GetRequiredService<IClock>()));
        // Type-mapped registrations let the container pick the constructor, so each of its
        // parameters must itself be registered.
        services.AddSingleton<IRevitViewpointService, RevitViewpointService>();
        services.AddSingleton<ICheckInBlobStore>(_ => new LocalCheckInBlobStore());
        // The thumbnail encoder is passed in as a delegate; this one writer instance serves both
        // the BCF view model and the import image writer.
        services.AddSingleton(sp => new ViewpointArtefactWriter(
            sp.GetRequiredService<IViewpointBlobStore>(),
            Production.UI.Imaging.ViewpointThumbnailEncoder.Encode));
        services.AddSingleton<ViewpointArtefactReader>();
        services.AddSingleton<ProductionPreferences>();

        services.AddSingleton<ILicenseInfoProvider, MockLicenseInfoProvider>();

        // These view models are built by constructor selection, while the BCF and window view
        // models use explicit factories.
        services.AddSingleton<ProjectsViewModel>();
        services.AddSingleton<BcfViewModel>(sp => new BcfViewModel(
            sp.GetRequiredService<IBcfTopicSource>(),
            sp.GetRequiredService<IProductionPortfolioSource>(),
            sp.GetRequiredService<IRevitViewpointService>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<ProductionPreferences>(),
            sp.GetRequiredService<IBcfDefinitionsSource>(),
            sp.GetRequiredService<ViewpointArtefactWriter>(),
            sp.GetRequiredService<ViewpointArtefactReader>(),
            sp.GetRequiredService<IViewpointBlobStore>(),
            sp.GetRequiredService<BcfImportCoordinator>(),
            sp.GetRequiredService<IBcfImportSink>(),
            sp.GetRequiredService<BcfAttachmentFileCache>()));
        services.AddSingleton<AnalyticsViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<ProductionWindowViewModel>(sp => new ProductionWindowViewModel(
            sp.GetRequiredService<ProjectsViewModel>(),
            sp.GetRequiredService<BcfViewModel>(),
            sp.GetRequiredService<AnalyticsViewModel>(),
            sp.GetRequiredService<SettingsViewModel>(),
            sp.GetRequiredService<INotificationSource>(),
            sp.GetRequiredService<IProductionPortfolioSource>(),
            sp.GetRequiredService<IBcfSessionSource>(),
            sp.GetRequiredService<IClock>(),
            sp.GetRequiredService<BcfImportCoordinator>(),
            sp.GetRequiredService<IBcfImportSink>()));

        // Each call builds a fresh provider with its own singletons. No validation runs here, so a
        // missing dependency throws only when a service that needs it is first resolved.
        return services.BuildServiceProvider();
    }

    private sealed class MockAccessProbe : IProductionAccessProbe
    {
        public Task<ProductionAccessKind> CheckAsync(CancellationToken ct) =>
            Task.FromResult(ProductionAccessKind.Unverified);
    }
}
