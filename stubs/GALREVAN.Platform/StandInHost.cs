// Stand-in for the host web API that loads the library: it registers the platform stand-ins and runs
// Hangfire on in-memory storage. Tests and the example call it before RegisterLibrarySearchComponents.
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Logging;
using GALREVAN.Metadata.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Business;
using Hangfire;
using Hangfire.AspNetCore;
using Hangfire.InMemory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Platform.StandIn
{
    public static class StandInHost
    {
        public static IServiceCollection AddPlatformStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            return services
                .AddSingleton(configuration)
                .AddLogging()
                .AddSingleton<FileSettings>()
                .AddSingleton<IWorkContentService, WorkContentService>()
                .AddSingleton<IFileRepository, FileRepository>()
                .AddSingleton<IPermissionValidatorResolver, PermissionValidatorResolver>()
                .AddSingleton<INodeEsQueryHepper, NodeEsQueryHepper>()
                .AddSingleton<InMemoryMetaClassRepository>()
                .AddSingleton<IMetaClassRepository>(x => x.GetRequiredService<InMemoryMetaClassRepository>())
                .AddSingleton<INodeRepository, InMemoryNodeRepository>()
                .AddSingleton<MetadataService>()
                .AddSingleton<IMetadataService>(x => x.GetRequiredService<MetadataService>())
                .AddSingleton<LoggingService>()
                .AddSingleton<ILoggingService>(x => x.GetRequiredService<LoggingService>())
                .AddSingleton<IArticleCategoryRelationRepository, InMemoryArticleCategoryRelationRepository>()
                .AddSingleton<ISearchDocumentBuilder<NodeEntity>, DefaultSearchDocumentBuilder<NodeEntity>>()
                .AddScoped<ISearchObjectGetterService<NodeEntity>, NodeGetterService>()
                .AddSingleton<OrderStore>()
                .AddScoped<OrderService.Business.OrderService>()
                .AddScoped<IOrderService>(x => x.GetRequiredService<OrderService.Business.OrderService>())
                .AddScoped<IOrderLineItemService>(x => x.GetRequiredService<OrderService.Business.OrderService>())
                .AddScoped<IOrderGroupFactory>(x => x.GetRequiredService<OrderService.Business.OrderService>())
                .AddScoped<IOrderLineItemFactory>(x => x.GetRequiredService<OrderService.Business.OrderService>());
        }

        /// <summary>Starts a Hangfire server on in-memory storage whose jobs are created from the provider.</summary>
        public static BackgroundJobServer StartHangfire(this IServiceProvider provider)
        {
            var storage = new InMemoryStorage();
            GlobalConfiguration.Configuration
                .UseStorage(storage)
                .UseActivator(new AspNetCoreJobActivator(provider.GetRequiredService<IServiceScopeFactory>()));
            return new BackgroundJobServer(new BackgroundJobServerOptions { WorkerCount = 2, SchedulePollingInterval = TimeSpan.FromMilliseconds(200) }, storage);
        }
    }
}
