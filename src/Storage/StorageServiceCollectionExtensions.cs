/*
 * Registers the storage layer's services with dependency injection, all of them as singletons. The
 * whole application therefore shares one repository, thumbnail cache, encryption service and
 * migration service for its lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Peltebex.ProofMate.Features.Files;
using Peltebex.ProofMate.Storage.Abstractions;
using Peltebex.ProofMate.Storage.Caching;
using Peltebex.ProofMate.Storage.Infrastructure;
using Peltebex.ProofMate.Storage.Repositories;
using Peltebex.ProofMate.Storage.Services;

namespace Peltebex.ProofMate.Storage;

public static class StorageServiceCollectionExtensions
{
    public static IServiceCollection AddProofMateStorage(this IServiceCollection services)
    {
        // Registration order does not affect resolution. A singleton that takes IOcrRepository, as
        // ActivityLogMigrationService does, receives the one shared repository instance.
        services.AddSingleton<SqliteConnectionFactory>();
        services.AddSingleton<IDatabaseEncryptionService, DatabaseEncryptionService>();
        services.AddSingleton<IOcrRepository, OcrRepository>();
        services.AddSingleton<ImageCompressionService>();
        services.AddSingleton<IThumbnailCache, ThumbnailCache>();
        services.AddSingleton<LazyImageLoader>();
        services.AddSingleton<EditTextRevisionService>();
        services.AddSingleton<IDebouncedTextSaver, DebouncedTextSaver>();
        services.AddSingleton<ActiveLogFileReader>();
        // Registered as a concrete class, so consumers must request ActivityLogMigrationService
        // itself, not an interface.
        services.AddSingleton<ActivityLogMigrationService>();
        services.AddSingleton<IProjectMigrationService, ProjectMigrationService>();
        services.AddSingleton<IPdfImportService, PdfImportService>();
        services.AddSingleton<ImageOrderService>();
        services.AddSingleton<ReviewPackageService>();
        services.AddSingleton<ProjectSplitService>();
        services.AddSingleton<ProjectMergeService>();
        services.AddSingleton<ProjectStorageFacade>();
        services.AddSingleton<FilePaneThumbnailService>();
        return services;
    }
}
