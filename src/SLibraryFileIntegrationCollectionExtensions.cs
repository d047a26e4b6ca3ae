/*
 * Registers the library module's services with the dependency injection container in one chained
 * extension method: indexed-category and search components, node and order interceptors, the order
 * and line-item indexing pipelines, and the node type property builders. Every registration is
 * scoped except the query helper and the Serilog logger, which are singletons. Several interfaces
 * get more than one implementation, so consumers resolving an IEnumerable of them receive all of
 * them in registration order, while a single resolve returns the last one registered.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseService.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Logging;
using GALREVAN.IndexedBaseCategory.Business;
using GALREVAN.Metadata.Business;
using GALREVAN.NewsMng.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SLibrary.Business.IndexedFileServices;
using GALREVAN.SLibrary.Business.ModelFactories;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Business.SearchServices.Node;
using GALREVAN.SLibrary.Business.SearchServices.Node.Converter;
using Serilog;

namespace GALREVAN.SLibrary.Business
{
    public static class SLibraryFileIntegrationCollectionExtensions
    {
        public static IServiceCollection RegisterLibrarySearchComponents(
            this IServiceCollection services, IConfiguration configuration)
        {
            // The shared indexed-category components are registered first, and the library's
            // document builder and node converter are chained onto the collection that call
            // returns.
            services.RegisterIndexedCategoryComponents(configuration)
                .AddScoped<ISearchDocumentBuilder<BaseCategoryEntity>, DefaultSearchDocumentBuilder<BaseCategoryEntity>>()
                .AddScoped<ISearchDocumentConverter<NodeEntity>, LibraryNodeSearchDocumentConverter>()
                ;

            // LibrarySearchService is registered under two separate scoped entries, so resolving
            // ILibrarySearchService and ISearchService in one scope yields two different
            // instances.
            services.AddScoped<ILibrarySearchService, LibrarySearchService>();
            services
                .AddScoped<ISearchService, LibrarySearchService>()
                .AddScoped<ILibraryRecordSearchService, LibraryRecordSearchService>()
                .AddScoped<ILibraryVariantSearchService, LibraryVariantSearchService>()
                .AddScoped<ILibraryRecordSearchFactory, FilenetRecordBaseModelFactory>()
                .AddScoped<IVariantBaseModelFactory, VariantBaseModelFactory>()
                .AddSingleton<IEsQueryHelper, LibraryEsQueryHelper>()
                ;

            // Both after-saved interceptors stay registered, and a consumer taking the whole set
            // runs the logging one before the variant-update one.
            services.AddScoped<INodeAfterSavedInterceptor, Interceptors.LibraryLoggingAfterNodeSavedInterceptor>();
            services.AddScoped<INodeAfterSavedInterceptor, Interceptors.UpdateVariantAfterChangeFilenetRecordInterceptor>();
            services.AddScoped<INodeAfterDeletedInterceptor, Interceptors.LibraryLoggingAfterNodeDeletedInterceptor>();
            services.AddScoped<ILoggingBeforeExportExcelNodeInterceptor, Interceptors.LibraryLoggingBeforeExportExcelInterceptor>();
            services
                .AddScoped<IOrderGroupAfterSavedInterceptor, Order.Interceptors.ChangeStatusDkcbAfterSaveOrder>();
            services.AddScoped<INodeService, DbIndexNodeExtendService>()
                .AddScoped<INodeMngIndexer, NodeMngIndexer>()
                .AddScoped<IMetadataFactory, LibraryMetadataFactory>();

            services.AddScoped<ISearchObjectGetterService<OrderGroup>, Index.OrderGetterService>()
                .AddScoped<ISearchDocumentBuilder<OrderGroup>, DefaultSearchDocumentBuilder<OrderGroup>>()
                .AddScoped<ISearchDocumentConverter<OrderGroup>, SearchServices.Order.Converter.LibraryOrderSearchDocumentConverter>()
                .AddScoped<ISearchObjectService<OrderGroup>, Index.LibraryOrderIndexer>()
                ;
            services.AddScoped<ISearchObjectGetterService<OrderLineItem>, Index.LineItemGetterService>()
                .AddScoped<ISearchDocumentBuilder<OrderLineItem>, DefaultSearchDocumentBuilder<OrderLineItem>>()
                .AddScoped<ISearchDocumentConverter<OrderLineItem>, SearchServices.Order.Converter.LibraryLineItemSearchDocumentConverter>()
                .AddScoped<ISearchObjectService<OrderLineItem>, Index.LibraryLineItemIndexer>()
                ;
            services.AddScoped<SearchServices.Order.ILibraryBaseOrderSearchService, SearchServices.Order.LibraryBaseOrderSearchService>()
                .AddScoped<SearchServices.Order.ILibraryLineItemSearchService, SearchServices.Order.LibraryLineItemSearchService>()
                ;

            // Captures whatever Serilog logger Log.Logger holds at this moment as a singleton, so
            // Log.Logger must already be configured before this method runs.
            services.AddSingleton(Log.Logger);

            // DefaultLibraryNodeTypePropertyBuilder is registered both as itself and as an
            // INodeTypePropertyBuilder, and these are separate registrations that produce separate
            // instances within a scope.
            services
                .AddScoped<DefaultLibraryNodeTypePropertyBuilder>()
                .AddScoped<INodeTypePropertyBuilder, NewsCategoryNodeTypePropertyBuilder>()
                .AddScoped<INodeTypePropertyBuilder, NewsArticleNodeTypePropertyBuilder>()
                .AddScoped<INodeTypePropertyBuilder, DefaultLibraryNodeTypePropertyBuilder>()
                .AddScoped<INodeTypePropertyBuilderFactory>(provider =>
                {
                    // The enumeration holds the news category, news article and default builders,
                    // in that order.
                    var builders = provider.GetServices<INodeTypePropertyBuilder>();
                    // The default builder is also handed to the factory on its own, apart from the
                    // list that already contains a default instance.
                    var defaultBuilder = provider.GetRequiredService<DefaultLibraryNodeTypePropertyBuilder>();
                    return new NodeTypePropertyBuilderFactory(builders, defaultBuilder);
                });

            return services;
        }
    }
}
