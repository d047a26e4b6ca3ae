/*
 * Searches an Elasticsearch index of order documents for one application and turns the hits into
 * OrderGroup entities. FilterAsync calls FilterSearchDocumentAsync, which resolves index settings,
 * builds a client, combines the filter from BuildQueryContainer with optional text search, and
 * adds the sorts from BuildSimpleSorts before fetching one page. FilterAsync then sorts that page
 * again in memory with the same expression and maps each document through
 * ConvertSearchDocumentToOrderGroup. That mapper reads the document's AdditionProperties
 * dictionary and a JSON metadata string. BuildSortExpression supplies the shared sort text and
 * falls back to an OrderNumber default when the query has none.
 */
using Elasticsearch.Net;
using Hangfire.Server;
using Microsoft.Extensions.Logging;
using Nest;
using Newtonsoft.Json;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Common;
using GALREVAN.SLibrary.Business.Model;
using GALREVAN.Metadata.Models;
using GALREVAN.Metadata.Models.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;


namespace GALREVAN.SLibrary.Business.SearchServices.Order
{
    public class LibraryBaseOrderSearchService : ESSearchService, ISearchService, ILibraryBaseOrderSearchService
    {
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly OrderService.Business.IOrderService _orderService;
        private readonly IElasticClientBuilder _elasticClientBuilder;
        private readonly IEsQueryHelper _esQueryHelper;

        /// <summary>
        /// The shared dependencies go to the base search service, and this class also keeps its own
        /// references for building the query, the index name and the sorts.
        /// </summary>
        public LibraryBaseOrderSearchService(IElasticSearchSettingResolver searchServiceSettingsResolver,
            IElasticClientBuilder elasticClientBuilder,
            IEsQueryHelper esQueryHelper,
            ILogger<ESSearchService> logger,
            OrderService.Business.IOrderService orderService) : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
        {
            _elasticClientBuilder = elasticClientBuilder;
            _searchSettingResolver = searchServiceSettingsResolver;
            _orderService = orderService;
            _esQueryHelper = esQueryHelper;
        }
        public virtual async Task<Pagination<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, LibraryBaseOrderQueryModel query)
        {
            // Settings are looked up by the query's ApplicationId. The term filter further down
            // uses the applicationId argument instead. A null result means no index is configured,
            // and callers receive null rather than an empty page.
            var settings = _searchSettingResolver.GetSetting(query.ApplicationId.ToString());
            if (settings == null)
            {
                return null;
            }
            // The client and the index name on the request below are both derived from the same
            // settings and query.Type pair, so they point at the same index.
            var client = await BuildClient(settings, query.Type);
            var filterQuery = BuildQueryContainer(applicationId, query);


            // When query.Sort is blank this gives "-OrderNumber,+OrderNumber", and the same text
            // is rebuilt in FilterAsync for the in-memory sort.
            var sortExpression = BuildSortExpression(query);
            var simpleSorts = BuildSimpleSorts(sortExpression);

            // The text search is ANDed onto the filter, so it narrows the results rather than
            // widening them.
            if (query.ListTextSearch != null)
                filterQuery &= _esQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, LibraryConstants.OrderSearchFields, 100);
            var boolQuery = new BoolQuery
            {
                Must = new List<QueryContainer> { filterQuery }
            };
           var searchRequest = new SearchRequest<SearchDocumentResponseModel>(_elasticClientBuilder.BuildIndexName(settings, query.Type))
            {
                Query = boolQuery,
                Sort = simpleSorts
            };

            // Paging values such as page and size come from the query object passed alongside the
            // request.
            return await client.GetPagedAsync<SearchDocumentResponseModel>(searchRequest, query);
        }
        public virtual async Task<Pagination<OrderGroup>> FilterAsync(Guid applicationId, LibraryBaseOrderQueryModel query)
        {
            // A null result, such as one caused by missing settings, becomes an empty page whose
            // total, page number and page size are all zero.
            var searchDocuments = await FilterSearchDocumentAsync(applicationId, query) ?? new Pagination<SearchDocumentResponseModel>(new List<SearchDocumentResponseModel>(), 0, 0, 0);
            var items = searchDocuments.Content;
            var sortExpression = BuildSortExpression(query);
            // ApplySorting reorders only the documents on the current page. The total, page number
            // and size are carried over unchanged from the search result.
            return new Pagination<OrderGroup>(ConvertSearchDocumentToOrderGroup(items.AsQueryable().ApplySorting(sortExpression).ToList()), searchDocuments.TotalRecords, searchDocuments.CurrentPage, searchDocuments.PageSize);
        }

        /// <summary>
        /// The result is never null: a null or empty input gives a new empty list. A null element
        /// inside the input maps to a null entry.
        /// </summary>
        public static List<OrderGroup> ConvertSearchDocumentToOrderGroup(List<SearchDocumentResponseModel> searchDocuments)
        {
            if (searchDocuments == null || searchDocuments.Count == 0)
            {
                return new List<OrderGroup>();
            }
            return searchDocuments.Select(ConvertSearchDocumentToOrderGroup).ToList();
        }
        public static OrderGroup ConvertSearchDocumentToOrderGroup(SearchDocumentResponseModel searchDocument)
        {
            if (searchDocument == null)
            {
                return null;
            }
            // Deserialize MetadataContentJson
            List<MetadataValue> metadataValues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MetadataValue>>(searchDocument.Metadata["MetadataContentJson"].ToString());

            var orderGroup = new OrderGroup
            {
                Id = Guid.Parse(searchDocument.Id),
                OrderNumber = searchDocument.Code,
                Name = searchDocument.Title,
            };

            // The list is assigned only when it has entries, so an empty array leaves the property
            // as OrderGroup initialises it.
            if (metadataValues != null && metadataValues.Any())
            {
                orderGroup.MetadataContentObjs = metadataValues;
            }

            // Map common fields from AdditionProperties
            if (searchDocument.AdditionProperties.TryGetValue("Type", out var type))
            {
                // A key that is present but holds null maps to an empty string. A missing key
                // leaves the property untouched.
                orderGroup.Type = type?.ToString() ?? string.Empty;
            }
            if (searchDocument.AdditionProperties.TryGetValue("CustomerName", out var customerName))
            {
                orderGroup.CustomerName = customerName?.ToString() ?? string.Empty;
            }
            if (searchDocument.AdditionProperties.TryGetValue("StatusEnumObj", out var statusObj))
            {
                // The status is stored as a number. For example, "3" becomes (OrderStatusEnum)3,
                // while a non-numeric value such as an enum name fails to parse and leaves the
                // status unset.
                if (int.TryParse(statusObj?.ToString(), out var statusInt))
                {
                    orderGroup.StatusEnumObj = (OrderStatusEnum)statusInt;
                }
            }
            // The lower-case key matches the field name that the customTermEndDate range filter
            // queries in BuildQueryContainer.
            if (searchDocument.AdditionProperties.TryGetValue("customTermEndDate", out var customTermEndDateObj))
            {
                // DateTime.TryParse uses the current culture, so the stored text must be in a
                // format that culture accepts; otherwise the date stays unset.
                if (DateTime.TryParse(customTermEndDateObj?.ToString(), out var customTermEndDateParsed))
                {
                    orderGroup.CustomTermEndDate = customTermEndDateParsed;
                }
            }

            // Map address fields
            var address = new OrderAddress
            {
                OrderId = Guid.Parse(searchDocument.Id),
                MetadataContentObjs = new List<MetadataValue>()
            };
            if (searchDocument.AdditionProperties.TryGetValue("AddressLine1", out var line1))
            {
                address.Line1 = line1.ToString();
            }
            if (searchDocument.AdditionProperties.TryGetValue("AddressLine2", out var line2))
            {
                address.Line2 = line2.ToString();
            }

            if (searchDocument.AdditionProperties.TryGetValue("SoThe", out var soThe))
            {
                var value = soThe.ToString();
                // SoThe is stored on the address as a Char metadata value, with the same text
                // passed for both value arguments.
                address.MetadataContentObjs.SetMetadataValue("SoThe", value, value, Framework.Entities.Metadata.Enums.MetafieldTypeEnum.Char);
            }
            orderGroup.AddressEntities = new List<OrderAddress> { address };

            if (searchDocument.AdditionProperties.TryGetValue("CreatedByUserId", out var createdBy))
            {
                if (Guid.TryParse(createdBy?.ToString(), out var createdById))
                {
                    orderGroup.CreatedByUserId = createdById;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("LastModifiedByUserId", out var lastModifiedBy))
            {
                if (Guid.TryParse(lastModifiedBy?.ToString(), out var lastModifiedById))
                {
                    orderGroup.LastModifiedByUserId = lastModifiedById;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("CreatedOnDate", out var createdOn))
            {
                if (DateTime.TryParse(createdOn?.ToString(), out var createdOnDate))
                {
                    orderGroup.CreatedOnDate = createdOnDate;
                }
            }
            if (searchDocument.AdditionProperties.TryGetValue("LastModifiedOnDate", out var lastModifiedOn))
            {
                if (DateTime.TryParse(lastModifiedOn?.ToString(), out var lastModifiedOnDate))
                {
                    orderGroup.LastModifiedOnDate = lastModifiedOnDate;
                }
            }
            // The document's ApplicationId is parsed leniently: a value that is not a GUID leaves
            // the group's ApplicationId at its default.
            if (Guid.TryParse(searchDocument.ApplicationId, out var applicationId))
            {
                orderGroup.ApplicationId = applicationId;
            }
            return orderGroup;
        }

        /// <summary>
        /// Every clause is ANDed with &amp;= onto an initially empty container. NEST treats an
        /// empty container as conditionless, so the first &amp;= yields just the added query.
        /// </summary>
        private QueryContainer BuildQueryContainer(Guid appId, LibraryBaseOrderQueryModel query)
        {
            QueryContainer baseQueryContainer = new QueryContainer();
            if (query.Property != null && query.Property.Any())
            {
                // Each Property entry becomes an exact keyword match, and all of them must hold.
                // For example, {"Color":"Red"} matches additionProperties.Color.keyword equal to
                // "Red".
                var propertyQueries = query.Property.Select(prop => (QueryContainer)new TermQuery
                {
                    Field = "additionProperties." + prop.Key + ".keyword",
                    Value = prop.Value
                }).ToList();
                var addFilter = new BoolQuery
                {
                    Must = propertyQueries
                };
                baseQueryContainer &= addFilter;
            }

            // This clause is added unconditionally, so results are always restricted to the given
            // application.
            baseQueryContainer &= new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.ApplicationId.Suffix("keyword")),
                Value = appId.ToString()
            };

            if (!string.IsNullOrEmpty(query.Type))
            {
                baseQueryContainer &= new TermQuery()
                {
                    Field = "additionProperties.Type.keyword",
                    Value = query.Type,
                };
            }

            var lstShouldContainers = new List<QueryContainer>();

            // MetaDataQueries must not be null, because SelectMany throws on null. Only the first
            // filter named NgayMuon is used: its GE value becomes the lower bound and its LE value
            // the upper bound on additionProperties.BorrowDate.
            if (query.MetaDataQueries.SelectMany(x => x.Filters)
                .FirstOrDefault(f => f.FieldName == "NgayMuon") != null)
            {
                var borrowDateFrom = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "NgayMuon")?.Compare
                    .FirstOrDefault(c => c.FieldOperator == "GE")?.FieldValues;

                var borrowDateTo = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "NgayMuon")?.Compare
                    .FirstOrDefault(c => c.FieldOperator == "LE")?.FieldValues;
                if (!string.IsNullOrEmpty(borrowDateFrom) || !string.IsNullOrEmpty(borrowDateTo))
                {
                    lstShouldContainers.Add(AddDateTermRangeQuery("additionProperties.BorrowDate", borrowDateFrom, borrowDateTo));
                }
            }
            if (query.CustomTermEndDateFrom.HasValue || query.CustomTermEndDateTo.HasValue)
            {

                // The dates are formatted as yyyy-MM-dd because a term range compares strings. In
                // that format, string order matches date order.
                var customTermEndDateFrom = query.CustomTermEndDateFrom.HasValue ?
                    query.CustomTermEndDateFrom.Value.ToString("yyyy-MM-dd") : null;


                var customTermEndDateTo = query.CustomTermEndDateTo.HasValue ?
                    query.CustomTermEndDateTo.Value.ToString("yyyy-MM-dd") : null;

                if (!string.IsNullOrEmpty(customTermEndDateFrom) || !string.IsNullOrEmpty(customTermEndDateTo))
                {
                    lstShouldContainers.Add(AddDateTermRangeQuery("additionProperties.customTermEndDate", customTermEndDateFrom, customTermEndDateTo));
                }
            }
            // Despite the list's name, the ranges go into Must, so a borrow-date range and a
            // term-end range must both match when both are given.
            if (lstShouldContainers.Any())
            {
                baseQueryContainer &= new BoolQuery
                {
                    Must = lstShouldContainers
                };
            }
            // The status is compared as an integer on the field itself, without the keyword suffix
            // used for the other fields.
            if (query.StatusEnumObj.HasValue)
            {
                baseQueryContainer &= new TermQuery()
                {
                    Field = "additionProperties.StatusEnumObj",
                    Value = (int)query.StatusEnumObj.Value
                };
            }
            // Only the first Compare entry of the first KhoTaiLieu filter is used, whatever its
            // operator. A missing filter or empty Compare list skips this clause.
            var khoTaiLieuDisplayName = query.MetaDataQueries.SelectMany(x => x.Filters)
                   .FirstOrDefault(f => f.FieldName == "KhoTaiLieu")?.Compare?
                   .FirstOrDefault()?.FieldValues;
            if (khoTaiLieuDisplayName != null)
            {
                baseQueryContainer &= new BoolQuery
                {
                    Should = new List<QueryContainer>
                    {
                        new WildcardQuery
                        {
                            // The wildcard wraps the value in escaped double quotes, so it matches
                            // a keyword that contains the quoted value inside a longer string. The
                            // term branch matches a keyword equal to the value, and one match of
                            // either branch is enough.
                            Field = "additionProperties.KhoTaiLieu.keyword",
                            Value = $"*\\\"{khoTaiLieuDisplayName}\\\"*"
                        },
                        new TermQuery
                        {
                            Field = "additionProperties.KhoTaiLieu.keyword",
                            Value = khoTaiLieuDisplayName
                        }
                    },
                    MinimumShouldMatch = 1
                };
            }
            return baseQueryContainer;
        }

        /// <summary>
        /// Each bound is set only when non-empty, so passing just a from value gives an open-ended
        /// gte range. Callers only invoke this when at least one bound is present.
        /// </summary>
        private TermRangeQuery AddDateTermRangeQuery(string field, string fromDate, string toDate)
        {
            var searchQuery = new TermRangeQuery
            {
                Field = field
            };
            if (!string.IsNullOrEmpty(fromDate))
            {

                searchQuery.GreaterThanOrEqualTo = fromDate;
            }
            if (!string.IsNullOrEmpty(toDate))
            {
                searchQuery.LessThanOrEqualTo = toDate;
            }
            return searchQuery;
        }
        private static String BuildSortExpression(LibraryBaseOrderQueryModel query)
        {
            return string.IsNullOrWhiteSpace(query.Sort) ? "-OrderNumber,+OrderNumber" : query.Sort.FormatSortInput();
        }

        /// <summary>
        /// Two sort lists are concatenated. The first holds the base sorts parsed from the
        /// expression. The second comes from a mapper that resolves OrderNumber to
        /// additionProperties.OrderNumber.keyword and returns null for every other name.
        /// </summary>
        public virtual List<ISort> BuildSimpleSorts(string sortExpression)
        {
            List<ISort> list = _esQueryHelper.BuildSimpleBaseSorts(sortExpression);
            List<ISort> collection = _esQueryHelper.BuildSimpleBaseSorts(sortExpression, (string x) => x switch
            {
                "OrderNumber" => Infer.Field<SearchDocumentResponseModel>((SearchDocumentResponseModel x) => x.AdditionProperties.Suffix("OrderNumber").Suffix("keyword")),
                _ => null
            });
            list.AddRange(collection);
            return list;
        }


    }
}
