/*
 * Searches an Elasticsearch index for library order documents and maps each hit to an OrderGroup.
 * FilterAsync calls FilterSearchDocumentAsync, which resolves per-application settings and builds
 * a client and an index name. It combines the filters from BuildQueryContainer with the sorts from
 * BuildSortExpression and BuildSimpleSorts, and returns one page of raw hits. FilterAsync then
 * re-sorts that page in memory with the same expression and converts each hit through
 * ConvertSearchDocumentToOrderGroup, which reads fixed keys from the hit's AdditionProperties.
 * Filters and sorts are rebuilt on every call, and only the injected services are kept as state.
 */
using Elasticsearch.Net;
using Microsoft.Extensions.Logging;
using Nest;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    /// <summary>
    /// Extends the base search service with order-specific filters, sort mapping and conversion;
    /// the public instance methods are virtual, so a subclass can replace any of those steps.
    /// </summary>
    public class LibraryBaseOrderSearchService : ESSearchService, Order.ILibraryBaseOrderSearchService
    {
        /// <summary>
        /// These are kept alongside the base constructor arguments so this class can resolve
        /// settings, build index names and build sorts itself.
        /// </summary>
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly OrderService.Business.IOrderService _orderService;
        private readonly IElasticClientBuilder _elasticClientBuilder;
        private readonly IEsQueryHelper _esQueryHelper;
        public LibraryBaseOrderSearchService(
            IElasticSearchSettingResolver searchServiceSettingsResolver,
            IElasticClientBuilder elasticClientBuilder,
            IEsQueryHelper esQueryHelper,
            ILogger<ESSearchService> logger,
            GALREVAN.OrderService.Business.IOrderService orderService
            ) : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
        {
            _elasticClientBuilder = elasticClientBuilder;
            _searchSettingResolver = searchServiceSettingsResolver;
            _orderService = orderService;
            _esQueryHelper = esQueryHelper;
        }

        /// <summary>
        /// Returns null when no settings exist for the query's application; otherwise returns one
        /// page of matching hits, paged by GetPagedAsync from the query's paging values.
        /// </summary>
        public virtual async Task<Pagination<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, LibraryBaseOrderQueryModel query)
        {
            // Settings are looked up by query.ApplicationId, while the filter below uses the
            // applicationId argument, so the two ids are separate inputs.
            var settings = _searchSettingResolver.GetSetting(query.ApplicationId.ToString());
            if (settings == null)
            {
                return null;
            }
            // The client and the index name both take query.Type, so the type chooses which index
            // is searched as well as filtering within it.
            var elasticClient = await BuildClient(settings, query.Type);

            var queryContainer = BuildQueryContainer(applicationId, query);

            var sortExpression = BuildSortExpression(query);
            var sorts = BuildSimpleSorts(sortExpression);

            // The whole filter sits in a single Must clause, so every condition built by
            // BuildQueryContainer must hold for a hit to be returned.
            var searchRequest = new SearchRequest<SearchDocumentResponseModel>(_elasticClientBuilder.BuildIndexName(settings, query.Type))
            {
                Query = new BoolQuery
                {
                    Must = new QueryContainer[] { queryContainer },
                },
                Sort = sorts
            };

            return await elasticClient.GetPagedAsync<SearchDocumentResponseModel>(searchRequest, query);
        }

        public virtual async Task<Pagination<OrderGroup>> FilterAsync(Guid applicationId, LibraryBaseOrderQueryModel query)
        {
            // A null result, which means no settings were found, becomes an empty page with zero
            // totals, so the caller still receives a Pagination.
            var searchResult = await FilterSearchDocumentAsync(applicationId, query) ?? new Pagination<SearchDocumentResponseModel>(new List<SearchDocumentResponseModel>(), 0, 0, 0);

            var docs = searchResult.Content;

            var sortExpression = BuildSortExpression(query);

            // This sort only reorders the hits already on this page; the order across pages comes
            // from the Elasticsearch sort built in FilterSearchDocumentAsync.
            var sortedDocs = docs.AsQueryable().ApplySorting(sortExpression).ToList();

            // The paging totals are copied from the search result, so they describe the search
            // hits rather than the converted list.
            return new Pagination<OrderGroup>(ConvertSearchDocumentToOrderGroup(sortedDocs), searchResult.TotalRecords, searchResult.CurrentPage, searchResult.PageSize);
        }

        public static List<OrderGroup> ConvertSearchDocumentToOrderGroup(List<SearchDocumentResponseModel> searchDocuments)
        {
            // Null or empty input yields an empty list rather than null.
            if (searchDocuments == null || searchDocuments.Count == 0)
            {
                return new List<OrderGroup>();
            }
            return searchDocuments.Select(ConvertSearchDocumentToOrderGroup).ToList();
        }
        /// <summary>
        /// Returns null for a null document. Id, Code and Title map straight onto the group; every
        /// other field is optional and is set only when its key is present in AdditionProperties
        /// and its value parses, so a missing or malformed value leaves that property at its
        /// default.
        /// </summary>
        public static OrderGroup ConvertSearchDocumentToOrderGroup(SearchDocumentResponseModel searchDocument)
        {
            if (searchDocument == null)
            {
                return null;
            }
            // The metadata arrives as a JSON string under MetadataContentJson and is deserialized
            // to a list; an empty or null list is not assigned, leaving MetadataContentObjs
            // untouched.
            var metadataValues = JsonConvert.DeserializeObject<List<MetadataValue>>(searchDocument.Metadata["MetadataContentJson"].ToString());
            // Guid.Parse throws a FormatException when Id is not a GUID string, unlike the
            // TryParse calls used for the optional fields below.
            var model = new OrderGroup()
            {
                Id = Guid.Parse(searchDocument.Id),
                OrderNumber = searchDocument.Code,
                Name = searchDocument.Title
            };

            if (metadataValues != null && metadataValues.Any())
            {
                model.MetadataContentObjs = metadataValues;
            }

            if (searchDocument.AdditionProperties.TryGetValue("Type", out var typeObj))
            {
                model.Type = typeObj?.ToString() ?? string.Empty;
            }

            if (searchDocument.AdditionProperties.TryGetValue("CustomerName", out var customerNameObj))
            {
                model.CustomerName = customerNameObj?.ToString() ?? string.Empty;
            }

            // Status is stored as an integer and cast to OrderStatusEnum; a value such as 3
            // becomes (OrderStatusEnum)3 even if no member has that number.
            if (searchDocument.AdditionProperties.TryGetValue("StatusEnumObj", out var statusEnumObj))
            {
                if (int.TryParse(statusEnumObj?.ToString(), out var statusValue))
                {
                    model.StatusEnumObj = (OrderStatusEnum)statusValue;
                }
            }

            // The key is spelled customTermEndDate here, matching the field name used by the range
            // filter in BuildQueryContainer.
            if (searchDocument.AdditionProperties.TryGetValue("customTermEndDate", out var customTermEndDateObj))
            {
                if (DateTime.TryParse(customTermEndDateObj?.ToString(), out var customTermEndDateValue))
                {
                    model.CustomTermEndDate = customTermEndDateValue;
                }
            }
            // A single address is always built and attached, even when none of the address keys
            // exist, so AddressEntities always holds exactly one entry.
            var address = new OrderAddress()
            {
                OrderId = Guid.Parse(searchDocument.Id),
                MetadataContentObjs = new List<MetadataValue>()
            };

            if (searchDocument.AdditionProperties.TryGetValue("AddressLine1", out var addressLine1))
            {
                address.Line1 = addressLine1.ToString();
            }
            if (searchDocument.AdditionProperties.TryGetValue("AddressLine2", out var addressLine2))
            {
                address.Line2 = addressLine2.ToString();
            }
            // SoThe is stored as a Text metadata value on the address, with the same string passed
            // for both value arguments.
            if (searchDocument.AdditionProperties.TryGetValue("SoThe", out var soThe))
            {
                var soTheValue = soThe.ToString();
                address.MetadataContentObjs.SetMetadataValue(
                    "SoThe",
                    soTheValue,
                    soTheValue,
                    MetafieldTypeEnum.Text
                );
            }
            model.AddressEntities = new List<OrderAddress> { address };

            if (searchDocument.AdditionProperties.TryGetValue("CreatedByUserId", out var createdByUserIdObj))
            {
                if (Guid.TryParse(createdByUserIdObj?.ToString(), out var createdByUserId))
                {
                    model.CreatedByUserId = createdByUserId;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("LastModifiedByUserId", out var lastModifiedByUserIdObj))
            {
                if (Guid.TryParse(lastModifiedByUserIdObj?.ToString(), out var lastModifiedByUserId))
                {
                    model.LastModifiedByUserId = lastModifiedByUserId;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("CreatedOnDate", out var createdOnDateObj))
            {
                if (DateTime.TryParse(createdOnDateObj?.ToString(), out var createdOnDate))
                {
                    model.CreatedOnDate = createdOnDate;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("LastModifiedOnDate", out var lastModifiedOnDateObj))
            {
                if (DateTime.TryParse(lastModifiedOnDateObj?.ToString(), out var lastModifiedOnDate))
                {
                    model.LastModifiedOnDate = lastModifiedOnDate;
                }
            }
            // ApplicationId is kept only when it parses as a GUID.
            if (Guid.TryParse(searchDocument.ApplicationId, out var appId))
            {
                model.ApplicationId = appId;
            }

            return model;
        }

        /// <summary>
        /// Thêm điều kiện query
        /// </summary>
        private QueryContainer BuildQueryContainer(Guid appId, LibraryBaseOrderQueryModel query)
        {
            // Starts empty; each &= ANDs one more clause onto it, and the application id term is
            // always present.
            QueryContainer queryContainer = new();
            // Matching on the keyword subfield compares the exact id string instead of analyzed
            // tokens.
            queryContainer &= new TermQuery() { Field = Infer.Field<SearchDocument>(x => x.ApplicationId.Suffix("keyword")), Value = appId.ToString() };

            // Type is filtered only when given; a null or empty type leaves all types in the
            // result.
            if (!string.IsNullOrEmpty(query.Type))
            {
                queryContainer &= new TermQuery { Field = "additionProperties.Type.keyword", Value = query.Type };
            }

            // Date ranges collect here and are added together as one nested Must clause after both
            // have been checked.
            var mustList = new List<QueryContainer>();
            //---Ngày mượn
            if (query.MetaDataQueries
                   .SelectMany(x => x.Filters)
                   .FirstOrDefault(f => f.FieldName == "NgayMuon") != null)
            {
                // The GE comparison supplies the lower bound and the LE comparison the upper
                // bound; both come from the first NgayMuon filter found, and either may be
                // missing.
                var fromDate = query.MetaDataQueries
                    .SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "NgayMuon")
                    ?.Compare.FirstOrDefault(c => c.FieldOperator == "GE")?.FieldValues;

                var toDate = query.MetaDataQueries
                    .SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "NgayMuon")
                    ?.Compare.FirstOrDefault(c => c.FieldOperator == "LE")?.FieldValues;

                // One bound is enough, and the missing side of the range stays open.
                if (!string.IsNullOrEmpty(fromDate) || !string.IsNullOrEmpty(toDate))
                {
                    // The NgayMuon filter is applied to the document's BorrowDate field.
                    mustList.Add(AddDateTermRangeQuery("additionProperties.BorrowDate", fromDate, toDate));
                }
            }
            //Hạn trả
            if (query.CustomTermEndDateFrom != null || query.CustomTermEndDateTo != null)
            {
                // Formatting as yyyy-MM-dd makes string order match date order, which the term
                // range comparison relies on.
                var fromTerm = query.CustomTermEndDateFrom?.ToString("yyyy-MM-dd");
                var toTerm = query.CustomTermEndDateTo?.ToString("yyyy-MM-dd");

                if (!string.IsNullOrEmpty(fromTerm) || !string.IsNullOrEmpty(toTerm))
                {
                    mustList.Add(AddDateTermRangeQuery("additionProperties.customTermEndDate", fromTerm, toTerm));
                }
            }

            if (mustList.Any())
            {
                queryContainer &= new BoolQuery { Must = mustList };
            }


            if (query.StatusEnumObj.HasValue)
            {
                // The status is sent as its integer value, the same form the converter parses
                // back.
                queryContainer &= new TermQuery { Field = "additionProperties.StatusEnumObj", Value = (int)query.StatusEnumObj };
            }
            //---Kho tài liệu
            if (query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "KhoTaiLieu") != null)
            {
                // Only the first comparison of the first KhoTaiLieu filter is used, whatever its
                // operator.
                var valueKhoTaiLieu = query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "KhoTaiLieu")?.Compare.FirstOrDefault()?.FieldValues;
                // Wrapping the value in asterisks matches it anywhere inside the keyword; a null
                // value gives "**", which matches any value.
                queryContainer &= new WildcardQuery { Field = "additionProperties.KhoTaiLieu.keyword", Value = "*" + valueKhoTaiLieu + "*" };
            }
            return queryContainer;
        }

        /// <summary>
        /// Builds an inclusive string range on the field; a null or empty bound is left unset, so
        /// that side of the range is unbounded.
        /// </summary>
        private TermRangeQuery AddDateTermRangeQuery(string field, string fromDate, string toDate)
        {
            var query = new TermRangeQuery()
            {
                Field = field,
            };
            if (!string.IsNullOrEmpty(fromDate))
            {
                query.GreaterThanOrEqualTo = fromDate;
            }
            if (!string.IsNullOrEmpty(toDate))
            {
                query.LessThanOrEqualTo = toDate;
            }
            return query;
        }

        /// <summary>
        /// A blank Sort falls back to the fixed OrderNumber expression; any other input is
        /// normalized by QueryUtils.FormatSortInput before use.
        /// </summary>
        private static string BuildSortExpression(LibraryBaseOrderQueryModel query)
        {
            string sortExpression;

            if (string.IsNullOrWhiteSpace(query.Sort))
            {
                sortExpression = "-OrderNumber,+OrderNumber";
            }
            else
            {
                sortExpression = QueryUtils.FormatSortInput(query.Sort);
            }

            return sortExpression;
        }

        /// <summary>
        /// Builds two sort lists from the same expression. The first uses the default field
        /// mapping; the second maps OrderNumber to the keyword subfield under AdditionProperties
        /// and returns null for every other name.
        /// </summary>
        public virtual List<ISort> BuildSimpleSorts(string sortExpression)
        {
            var simpleBaseSorts = _esQueryHelper.BuildSimpleBaseSorts(sortExpression);

            var simpleLibSorts =
                _esQueryHelper.BuildSimpleBaseSorts(
                    sortExpression,
                    x => x == nameof(OrderGroup.OrderNumber) ? Infer.Field<SearchDocumentResponseModel>(z => z.AdditionProperties.Suffix("OrderNumber").Suffix("keyword")) : null);
            // The base sorts come first, so they take precedence and the library sorts apply only
            // as tie-breakers.
            simpleBaseSorts.AddRange(simpleLibSorts);

            return simpleBaseSorts;
        }
    }
}
