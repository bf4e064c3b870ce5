/*
 * Registers the infrastructure layer in a Microsoft dependency-injection collection, driven by one
 * DataPaths value. Every registration made here is a singleton, including the Entity Framework
 * context factory, whose SQLite connection string comes from those paths. Several concrete classes
 * are added once and then exposed under an interface through a lambda, so the class and the
 * interface resolve to one shared instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using LorbeZo.Local.Core.Brand;
using LorbeZo.Local.Core.Catalog;
using LorbeZo.Local.Core.Clients;
using LorbeZo.Local.Infrastructure.Backup;
using LorbeZo.Local.Core.Offers;
using LorbeZo.Local.Core.Pricing;
using LorbeZo.Local.Infrastructure.Brand;
using LorbeZo.Local.Infrastructure.Catalog;
using LorbeZo.Local.Infrastructure.Data;
using LorbeZo.Local.Infrastructure.Demo;
using LorbeZo.Local.Infrastructure.Imports;
using LorbeZo.Local.Infrastructure.Rendering;
using LorbeZo.Local.Infrastructure.Settings;
using LorbeZo.Local.Infrastructure.Sources;
using LorbeZo.Local.Infrastructure.Sync;
using LorbeZo.Local.Infrastructure.Storage;

namespace LorbeZo.Local.Infrastructure;

/// <summary>
/// Rejestracja wszystkich usług warstwy infrastruktury. Kompozycja żyje w DI,
/// tu nie ma statycznego kontenera.
/// </summary>
public static class InfrastructureServices
{
    public static IServiceCollection AddLocalInfrastructure(this IServiceCollection services, DataPaths paths)
    {
        // The paths record itself becomes injectable, so services built by the container can take
        // DataPaths as a constructor argument.
        services.AddSingleton(paths);
        // Services that need the clock get the system TimeProvider from the container.
        services.AddSingleton(System.TimeProvider.System);

        // Indeks: roboczy cache w AppData, własny plik bazy.
        services.AddDbContextFactory<LorbeZoDbContext>(
            o => o.UseSqlite(paths.ConnectionString), ServiceLifetime.Singleton);

        // Główny magazyn — pliki ofert.
        services.AddSingleton<FileOfferRepository>();
        // Forwarding to the concrete registration keeps a single FileOfferRepository; registering
        // the interface with its own implementation type would create a second instance.
        services.AddSingleton<IOfferRepository>(sp => sp.GetRequiredService<FileOfferRepository>());
        services.AddSingleton<IOfferIndex, OfferIndex>();
        services.AddSingleton<OfferNumberGenerator>();
        services.AddSingleton<IOfferNumberGenerator>(sp => sp.GetRequiredService<OfferNumberGenerator>());
        services.AddSingleton<IOfferCostRepository, OfferCostRepository>();
        services.AddSingleton<ICatalogRepository, CatalogRepository>();
        services.AddSingleton<IClientRepository, ClientRepository>();
        services.AddSingleton<IBrandStore, FileBrandStore>();
        services.AddSingleton<OfferRenderService>();
        services.AddSingleton<OfferService>();
        services.AddSingleton<OfferHistoryService>();
        // OfferHistoryService also answers IOfferRecovery with the same instance, using the same
        // forwarding.
        services.AddSingleton<IOfferRecovery>(sp => sp.GetRequiredService<OfferHistoryService>());
        services.AddSingleton<BackupService>();
        // Built here from the AppData root rather than by the container, so its constructor
        // argument comes from the paths, not from other registrations.
        services.AddSingleton(new AppSettingsStore(paths.AppDataRoot));
        services.AddSingleton<BackupManager>();
        services.AddSingleton<DocumentsLocation>();
        services.AddSingleton<CatalogImportService>();
        services.AddSingleton<DuplicateService>();
        services.AddSingleton<SourceStore>();
        services.AddSingleton<SourceJobQueue>();
        services.AddSingleton<DeviceCryptoService>();
        services.AddSingleton<SyncBundleBuilder>();
        services.AddSingleton<SyncPlannerAndApplier>();
        services.AddSingleton<SyncCoordinatorService>();
        services.AddSingleton<DatabaseInitializer>();
        services.AddSingleton<DemoSeeder>();
        // Returning the collection lets calls be chained.
        return services;
    }
}
