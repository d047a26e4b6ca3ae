// Stand-in for the maker's platform search core (GALREVAN.SearchService.*, GALREVAN.IndexedBaseCategory.*,
// GALREVAN.BaseService.*), which is not to be had: documents go to Elasticsearch through NEST.
using System.Collections.Concurrent;
using Elasticsearch.Net;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Nest;

namespace GALREVAN.SearchService.Entities
{
    /// <summary>
    /// Search documents are built from entities and then indexed in, deleted from or filtered over
    /// Elasticsearch through NEST. The setting resolver maps an application id to a URL and index
    /// name from configuration. The client builder caches one ElasticClient per URL and returns the
    /// lowercased index name whatever the type. ESSearchService groups documents by application and
    /// bulk-indexes or deletes them with a refresh. It returns the ids the bulk response marks
    /// valid (index) or status 200 (delete). An application with no URL is skipped on index and
    /// gives null on delete and filter. Filtering terms on the application keyword and then adds
    /// Id, Type and property terms. A keyword adds a multi-match, with highlights on the same
    /// fields stripped of their boost. Pages are 1-based and default to page 1 of 20.
    /// DefaultSearchDocumentConverter builds the base document, then lets subclasses add properties
    /// and metadata, where TryAddProps skips null values and normalizes keys.
    /// </summary>
    public class SearchDocument
    {
        public string Id { get; set; }
        public string ApplicationId { get; set; }
        public string Title { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Content { get; set; }
        public string SearchKeyword { get; set; }
        public string ImageUrl { get; set; }
        public string OwnerId { get; set; }
        public string ObjectType { get; set; }
        public string OriginalType { get; set; }
        public string ObjectGetterService { get; set; }
        public List<string> ParentIds { get; set; } = new();
        public Dictionary<string, object> AdditionProperties { get; set; } = new();
        public Dictionary<string, object> Metadata { get; set; } = new();
    }

    public class SearchDocumentResponseModel : SearchDocument
    {
        public double? Score { get; set; }
        public Dictionary<string, List<string>> Highlight { get; set; }
    }

    public class SearchDocumentQueryModel : PaginationRequest
    {
        public Guid? Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Type { get; set; }
        public string Keyword { get; set; }
        public string Sort { get; set; }
        public Dictionary<string, string> Property { get; set; }
    }

    public class PaginationGroupCount
    {
        public string GroupKey { get; set; }
        public long? DocCount { get; set; }
        public long? DocCountErrorUpperBound { get; set; }
    }

    public class PaginationGroup
    {
        public string GroupName { get; set; }
        public List<PaginationGroupCount> GroupCounts { get; set; }
    }

    public class ExtraPaginationResponse<T> : Pagination<T>
    {
        public List<PaginationGroup> PaginationGroups { get; set; }
        public List<string> ObjectTypes { get; set; }
    }
}

namespace GALREVAN.SearchService.Common
{
    public interface IEsQueryHelper
    {
        Fields GetTextSearchFields(SearchDocumentQueryModel query);
        List<ISort> BuildSimpleBaseSorts(string sortExpression);
        List<ISort> BuildSimpleBaseSorts(string sortExpression, Func<string, Field> fieldMap);
        QueryContainer BuildListTextSearchQuery(IEnumerable<string> textSearches, string[] fields, double boost);
    }
}

namespace GALREVAN.SearchService.Common.Helper
{
    public class EsQueryHelper : IEsQueryHelper
    {
        public virtual Fields GetTextSearchFields(SearchDocumentQueryModel query)
            => Infer.Field<SearchDocument>(x => x.Title, 2)
                .And<SearchDocument>(x => x.Description)
                .And<SearchDocument>(x => x.Content)
                .And<SearchDocument>(x => x.SearchKeyword);

        /// <summary>Sorts on the fields every search document has; other names are skipped.</summary>
        public virtual List<ISort> BuildSimpleBaseSorts(string sortExpression)
            => BuildSimpleBaseSorts(sortExpression, name => name switch
            {
                "Id" => Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword")),
                "Title" => Infer.Field<SearchDocument>(x => x.Title.Suffix("keyword")),
                "Code" => Infer.Field<SearchDocument>(x => x.Code.Suffix("keyword")),
                "CreatedOnDate" or "LastModifiedOnDate" => Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(name)),
                _ => null
            });

        /// <summary>"+A,-B" as sorts on the fields the map gives; a null field skips the name.</summary>
        public virtual List<ISort> BuildSimpleBaseSorts(string sortExpression, Func<string, Field> fieldMap)
        {
            var sorts = new List<ISort>();
            if (string.IsNullOrWhiteSpace(sortExpression)) return sorts;
            foreach (var part in sortExpression.FormatSortInput().Split(','))
            {
                var field = fieldMap(part[1..]);
                if (field != null)
                {
                    sorts.Add(new FieldSort { Field = field, Order = part[0] == '-' ? SortOrder.Descending : SortOrder.Ascending });
                }
            }
            return sorts;
        }

        /// <summary>Every text must match one of the fields with all its words.</summary>
        public virtual QueryContainer BuildListTextSearchQuery(IEnumerable<string> textSearches, string[] fields, double boost)
        {
            QueryContainer query = new QueryContainer();
            foreach (var text in textSearches.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                query &= new MultiMatchQuery { Query = text, Fields = fields, Operator = Operator.And, Boost = boost };
            }
            return query;
        }
    }
}

namespace GALREVAN.SearchService.Business
{
    public interface IElasticSearchSettingResolver
    {
        ElasticSearchConfig GetSetting(string applicationId);
    }

    /// <summary>Reads "ElasticSearch:Applications:{appId}:Url" and ":IndexName"; an unknown application gets null.</summary>
    public class ElasticSearchSettingResolver : IElasticSearchSettingResolver
    {
        private readonly IConfiguration _configuration;

        public ElasticSearchSettingResolver(IConfiguration configuration) => _configuration = configuration;

        public ElasticSearchConfig GetSetting(string applicationId)
        {
            var section = _configuration.GetSection($"ElasticSearch:Applications:{applicationId}");
            return string.IsNullOrEmpty(section["Url"]) ? null : new ElasticSearchConfig { Url = section["Url"], IndexName = section["IndexName"] };
        }
    }

    public interface IElasticClientBuilder
    {
        ElasticClient BuildClient(ElasticSearchConfig settings);
        string BuildIndexName(ElasticSearchConfig settings, string type);
    }

    public class ElasticClientBuilder : IElasticClientBuilder
    {
        private static readonly ConcurrentDictionary<string, ElasticClient> Clients = new();

        public ElasticClient BuildClient(ElasticSearchConfig settings)
            => Clients.GetOrAdd(settings.Url, url => new ElasticClient(new ConnectionSettings(new Uri(url)).DefaultIndex(settings.IndexName)));

        /// <summary>One index an application, whatever the type.</summary>
        public string BuildIndexName(ElasticSearchConfig settings, string type) => settings.IndexName.ToLowerInvariant();
    }

    public interface ISearchDocumentBuilder<T>
    {
        SearchDocumentResponseModel Build(T item);
    }

    public class DefaultSearchDocumentBuilder<T> : ISearchDocumentBuilder<T>
    {
        public SearchDocumentResponseModel Build(T item) => new SearchDocumentResponseModel
        {
            Id = (item as IIdEntity)?.Id.ToString(),
            ApplicationId = (item as IApplicationEntity)?.ApplicationId.ToString(),
            ObjectType = typeof(T).Name,
            OriginalType = typeof(T).Name,
            ObjectGetterService = typeof(T).FullName
        };
    }

    public interface ISearchObjectGetterService<T>
    {
        Task<T> FindSearchObjectAsync(string applicationId, string id);
    }

    public interface ISearchDocumentConverter<T>
    {
        Task<SearchDocumentResponseModel> ConvertFromObject(T item);
        Task<T> ConvertToObject(SearchDocumentResponseModel document);
    }

    public class DefaultSearchDocumentConverter<T> : ISearchDocumentConverter<T>
    {
        protected readonly ISearchDocumentBuilder<T> SearchDocumentBuilder;
        protected readonly ISearchObjectGetterService<T> SearchObjectGetterService;

        public DefaultSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder, ISearchObjectGetterService<T> searchObjectGetterService)
        {
            SearchDocumentBuilder = searchDocumentBuilder;
            SearchObjectGetterService = searchObjectGetterService;
        }

        public virtual async Task<SearchDocumentResponseModel> ConvertFromObject(T item)
        {
            var document = SearchDocumentBuilder.Build(item);
            await BuildAdditionProperties(document, item);
            await BuildMetadataContent(document, item);
            return document;
        }

        public virtual Task<T> ConvertToObject(SearchDocumentResponseModel document)
            => SearchObjectGetterService.FindSearchObjectAsync(document.ApplicationId, document.Id);

        protected virtual Task BuildAdditionProperties(SearchDocumentResponseModel document, T item) => Task.CompletedTask;

        protected virtual Task BuildMetadataContent(SearchDocumentResponseModel document, T item) => Task.CompletedTask;

        protected virtual void TryAddProps(Dictionary<string, object> props, string key, object value)
        {
            if (value != null)
            {
                props[Framework.ElasticSearch.ElasticUtils.BuildKey(key)] = value;
            }
        }
    }

    public interface ISearchObjectService<T>
    {
        Task<string> IndexAsync(Guid applicationId, T item);
        Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<T> items);
        Task<string> DeleteAsync(Guid applicationId, Guid id);
        Task<IEnumerable<string>> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds);
    }

    public interface ISearchService
    {
        Task<IEnumerable<string>> IndexAsync(List<SearchDocumentResponseModel> documents);
        Task<string> DeleteAsync(string applicationId, string id);
        Task<IEnumerable<string>> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds);
        Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, SearchDocumentQueryModel query);
        Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterAsync(SearchDocumentQueryModel query);
    }

    public class ESSearchService : ISearchService
    {
        protected int sizeAggs = 100;
        private readonly IElasticSearchSettingResolver _settingResolver;
        private readonly IElasticClientBuilder _clientBuilder;
        private readonly IEsQueryHelper _queryHelper;
        protected readonly ILogger<ESSearchService> Logger;

        public ESSearchService(IElasticSearchSettingResolver settingResolver, IElasticClientBuilder clientBuilder, IEsQueryHelper queryHelper, ILogger<ESSearchService> logger)
        {
            _settingResolver = settingResolver;
            _clientBuilder = clientBuilder;
            _queryHelper = queryHelper;
            Logger = logger;
        }

        public virtual Task<ElasticClient> BuildClient(ElasticSearchConfig settings, string type)
            => Task.FromResult(_clientBuilder.BuildClient(settings));

        /// <summary>Indexes each document into its application's index; returns the ids indexed.</summary>
        public virtual async Task<IEnumerable<string>> IndexAsync(List<SearchDocumentResponseModel> documents)
        {
            var ids = new List<string>();
            foreach (var group in documents.Where(x => x != null).GroupBy(x => x.ApplicationId))
            {
                var settings = _settingResolver.GetSetting(group.Key);
                if (settings == null) continue;
                var client = await BuildClient(settings, null);
                var response = await client.BulkAsync(b => b.Index(_clientBuilder.BuildIndexName(settings, null))
                    .IndexMany(group, (descriptor, document) => descriptor.Id(document.Id)).Refresh(Refresh.True));
                ids.AddRange(response.Items.Where(x => x.IsValid).Select(x => x.Id));
            }
            return ids;
        }

        public virtual async Task<string> DeleteAsync(string applicationId, string id)
            => (await DeleteManyAsync(applicationId, new[] { id }))?.FirstOrDefault();

        public virtual async Task<IEnumerable<string>> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds)
        {
            var settings = _settingResolver.GetSetting(applicationId);
            if (settings == null) return null;
            var client = await BuildClient(settings, null);
            var response = await client.BulkAsync(b => b.Index(_clientBuilder.BuildIndexName(settings, null))
                .DeleteMany(documentIds, (descriptor, id) => descriptor.Id(id)).Refresh(Refresh.True));
            return response.Items.Where(x => x.Status == 200).Select(x => x.Id).ToList();
        }

        public virtual Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterAsync(SearchDocumentQueryModel query)
            => FilterSearchDocumentAsync(query.ApplicationId, query);

        /// <summary>Application, Id, Type, Property terms and Keyword (with highlight) over the application's index.</summary>
        public virtual async Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, SearchDocumentQueryModel query)
        {
            var settings = _settingResolver.GetSetting(applicationId.ToString());
            if (settings == null) return null;
            var client = await BuildClient(settings, query.Type);

            QueryContainer filter = new TermQuery { Field = Infer.Field<SearchDocument>(x => x.ApplicationId.Suffix("keyword")), Value = applicationId.ToString() };
            if (query.Id.HasValue)
                filter &= new IdsQuery { Values = new Id[] { query.Id.Value.ToString() } };
            if (!string.IsNullOrEmpty(query.Type))
                filter &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword")), Value = query.Type };
            foreach (var property in query.Property ?? new Dictionary<string, string>())
                filter &= new TermQuery { Field = $"additionProperties.{property.Key}.keyword", Value = property.Value };

            var request = new SearchRequest<SearchDocumentResponseModel>(_clientBuilder.BuildIndexName(settings, query.Type))
            {
                Query = new BoolQuery { Filter = new[] { filter } },
                Sort = _queryHelper.BuildSimpleBaseSorts(query.Sort),
                From = (query.CurrentPage.GetValueOrDefault(1) - 1) * query.PageSize.GetValueOrDefault(20),
                Size = query.PageSize.GetValueOrDefault(20)
            };
            if (!string.IsNullOrWhiteSpace(query.Keyword))
            {
                var fields = _queryHelper.GetTextSearchFields(query);
                request.Query = new BoolQuery { Filter = new[] { filter }, Must = new QueryContainer[] { new MultiMatchQuery { Query = query.Keyword, Fields = fields } } };
                request.Highlight = new Highlight
                {
                    Fields = fields.ToDictionary(f => (Field)client.Infer.Field(f).Split('^')[0], f => (IHighlightField)new HighlightField())
                };
            }

            var response = await client.SearchAsync<SearchDocumentResponseModel>(request);
            if (!response.IsValid)
                throw new InvalidOperationException(response.DebugInformation, response.OriginalException);

            var documents = response.Hits.Select(hit =>
            {
                hit.Source.Score = hit.Score;
                hit.Source.Highlight = hit.Highlight.ToDictionary(x => x.Key, x => x.Value.ToList());
                return hit.Source;
            }).ToList();
            return new ExtraPaginationResponse<SearchDocumentResponseModel>
            {
                Content = documents,
                CurrentPage = query.CurrentPage.GetValueOrDefault(1),
                PageSize = request.Size.Value,
                NumberOfRecords = documents.Count,
                TotalRecords = (int)response.Total,
                TotalPages = (int)Math.Ceiling((double)response.Total / request.Size.Value),
                PaginationGroups = new List<PaginationGroup>()
            };
        }
    }
}

namespace GALREVAN.BaseService.Entities
{
    public class BaseCategoryEntity : IIdEntity, IApplicationEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string Name { get; set; }
    }
}

namespace GALREVAN.IndexedBaseCategory.Business
{
    public static class IndexedCategoryCollectionExtensions
    {
        /// <summary>The search core that indexed categories (and the library) are built on.</summary>
        public static IServiceCollection RegisterIndexedCategoryComponents(this IServiceCollection services, IConfiguration configuration)
        {
            return services
                .AddSingleton<IElasticSearchSettingResolver>(_ => new ElasticSearchSettingResolver(configuration))
                .AddSingleton<IElasticClientBuilder, ElasticClientBuilder>()
                .AddSingleton<IEsQueryHelper, EsQueryHelper>()
                .AddScoped<ISearchService, ESSearchService>();
        }
    }
}
