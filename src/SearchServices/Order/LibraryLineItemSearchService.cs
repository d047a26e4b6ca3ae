/*
 * Searches library order line items in Elasticsearch and maps the hits back to OrderLineItem
 * objects. FilterAsync calls FilterSearchDocumentAsync, which resolves the index setting for the
 * query's application, builds a client, a filter query from BuildQueryContainer and a sort list
 * from BuildSortExpression and BuildSimpleSorts, then runs one paged search. The page of documents
 * is sorted again in memory with the same sort expression and converted by
 * ConvertSearchDocumentToLineItem. The filters read metadata filter field names and status lists
 * from the query model and test matching additionProperties fields in the index.
 */
using Elasticsearch.Net;
using Nest;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;
using GALREVAN.SLibrary.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices.Order
{
    public class LibraryLineItemSearchService : ESSearchService, ISearchService, ILibraryLineItemSearchService
    {
        #region Dependency Injection

        /// <summary>
        /// The same resolver, client builder and query helper are also handed to the base class;
        /// these copies serve the search and sort code below.
        /// </summary>
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IOrderLineItemService _orderLineItemService;
        private readonly IElasticClientBuilder _elasticClientBuilder;
        private readonly IEsQueryHelper _esQueryHelper;
        public LibraryLineItemSearchService(IElasticSearchSettingResolver searchServiceSettingsResolver,
            IElasticClientBuilder elasticClientBuilder,
            IEsQueryHelper esQueryHelper,
            Microsoft.Extensions.Logging.ILogger<ESSearchService> logger,
            IOrderLineItemService orderLineItemService) : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
        {
            _searchSettingResolver = searchServiceSettingsResolver;
            _orderLineItemService = orderLineItemService;
            _elasticClientBuilder = elasticClientBuilder;
            _esQueryHelper = esQueryHelper;
        }
        #endregion

        public virtual async Task<Pagination<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, LibraryLineItemQueryModel query)
        {
            // The setting is looked up by query.ApplicationId, while the filter query is built
            // from the applicationId argument.
            var setting = _searchSettingResolver.GetSetting(query.ApplicationId.ToString());
            if (setting == null)
            {
                // A null result means no index setting; FilterAsync turns this into an empty page.
                return null;
            }

            // query.Type picks both the client and, in the request below, the index name, so both
            // target the same index.
            var client = await BuildClient(setting, query.Type);
            var esQ = BuildQueryContainer(applicationId, query);
            var sort = BuildSortExpression(query);
            var lstSort = BuildSimpleSorts(sort);

            if (query.ListTextSearch != null)
            {
                // The text search runs over LibraryConstants.LineItemSearchFields with a boost of
                // 100 and is AND-ed onto the filters, so a hit must pass both.
                esQ &= _esQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, fields: LibraryConstants.LineItemSearchFields, boost: 100.0);
            }

            // All filters and the text search sit in one must clause, so every part has to match.
            var boolQuery = new BoolQuery
            {
                Must = new QueryContainer[] { esQ }
            };

            var searchRequest = new SearchRequest<SearchDocumentResponseModel>(_elasticClientBuilder.BuildIndexName(setting, query.Type))
            {
                Query = boolQuery,
                Sort = lstSort
            };
            return await client.GetPagedAsync<SearchDocumentResponseModel>(searchRequest, query);
        }

        public virtual async Task<Pagination<OrderLineItem>> FilterAsync(Guid applicationId, LibraryLineItemQueryModel query)
        {
            #region Search item

            // When the search returns null (no setting), an empty page with zero totals stands in,
            // so callers get an empty list rather than null.
            var searchDocs = await FilterSearchDocumentAsync(applicationId, query) ?? new Pagination<SearchDocumentResponseModel>(new List<SearchDocumentResponseModel>(), 0, 0, 0);
            var pagedSearchDocs = searchDocs.Content;

            #endregion

            #region Convert search document to application model

            // The sort is rebuilt so the returned page is ordered in memory the same way the
            // search request ordered it.
            var sort = BuildSortExpression(query);
            #endregion

            return new Pagination<OrderLineItem>(
                ConvertSearchDocumentToLineItem(pagedSearchDocs.AsQueryable().ApplySorting(sort).ToList()),
                searchDocs.TotalRecords, searchDocs.CurrentPage, searchDocs.PageSize);
        }

        #region Convert search document to application model

        public static List<OrderLineItem> ConvertSearchDocumentToLineItem(List<SearchDocumentResponseModel> searchDocuments)
        {
            // Null or empty input gives a new empty list, never null.
            if (searchDocuments == null || searchDocuments.Count == 0)
            {
                return new List<OrderLineItem>();
            }

            // Each document is mapped by the single-document overload; a null document becomes a
            // null entry.
            return searchDocuments.Select(ConvertSearchDocumentToLineItem).ToList();
        }

        public static OrderLineItem ConvertSearchDocumentToLineItem(SearchDocumentResponseModel searchDocument)
        {
            if (searchDocument == null)
            {
                return null;
            }

            #region Metadata value

            // The metadata values come as JSON text under the "MetadataContentJson" key of the
            // document's Metadata.
            var metadataValues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GALREVAN.Framework.Entities.Metadata.MetadataValue>>(
                searchDocument.Metadata["MetadataContentJson"].ToString());
            // The line item id comes from the document id and the order id from the first parent
            // id; both must be valid Guid strings for Guid.Parse.
            var orderLineItem = new OrderLineItem()
            {
                LineItemId = Guid.Parse(searchDocument.Id),
                ItemId = searchDocument.Code,
                ItemName = searchDocument.Title,
                OrderId = Guid.Parse(searchDocument.ParentIds.FirstOrDefault()!),
            };
            // MetadataContentObjs is set only for a non-empty list, so a JSON null or an empty
            // array leaves the property untouched.
            if (metadataValues != null && metadataValues.Any())
            {
                orderLineItem.MetadataContentObjs = metadataValues;
            }

            #endregion

            #region Addition properties

            // Each addition property is optional; a missing key leaves the target property unset,
            // while a key with a null value gives an empty string.
            if (searchDocument.AdditionProperties.TryGetValue("Type", out var type))
            {
                orderLineItem.ItemDescription = type?.ToString() ?? string.Empty;
            }

            if (searchDocument.AdditionProperties.TryGetValue("CustomerName", out var customerName))
            {
                orderLineItem.CustomerName = customerName?.ToString() ?? string.Empty;
            }
            if (searchDocument.AdditionProperties.TryGetValue("OrderStatusObj", out var status))
            {
                // The status is stored as a number; for example "2" becomes (OrderStatusEnum)2,
                // while a non-numeric value leaves OrderStatusObj unset.
                if (int.TryParse(status?.ToString(), out var statusInt))
                {
                    orderLineItem.OrderStatusObj = (OrderStatusEnum)statusInt;
                }
            }
            if (Guid.TryParse(searchDocument.ApplicationId, out var appId))
            {
                orderLineItem.ApplicationId = appId;
            }
            #endregion

            return orderLineItem;
        }

        #endregion


        private QueryContainer BuildQueryContainer(Guid appId, LibraryLineItemQueryModel query)
        {
            // The query starts empty and each filter present in the model is AND-ed on with &=.
            var esQ = new QueryContainer();

            if (query.Property?.Any() == true)
            {
                // Each property pair becomes an exact keyword term; for example key "Code" with
                // value "A1" tests additionProperties.Code.keyword for "A1", and all pairs must
                // match.
                var propertyQueries = query.Property?.Select(prop =>
                    (QueryContainer)new TermQuery
                    {
                        Field = $"additionProperties.{prop.Key}.keyword",
                        Value = prop.Value
                    }).ToList();

                esQ &= new BoolQuery
                {
                    Must = propertyQueries
                };
            }

            if (query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "Type") != null)
            {
                // Only the value "borrow" adds a filter, and it is mapped to the stored type
                // "lineitem-borrow"; any other Type value adds no condition.
                if (query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "Type")
                        ?.Compare.FirstOrDefault()?.FieldValues == "borrow")
                {
                    esQ &= new TermQuery
                    {
                        Field = "additionProperties.Type.keyword",
                        Value = $"lineitem-borrow"
                    };
                }
            }

            if (query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "SoThe") != null)
            {
                // The first compare entry is used whatever its operator.
                var value = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "SoThe")
                    ?.Compare.FirstOrDefault()?.FieldValues;

                esQ &= new TermQuery
                {
                    Field = $"additionProperties.SoThe.keyword",
                    Value = value
                };
            }

            // The two date filters are collected here and added together as one must clause.
            var mustQueries = new List<QueryContainer>();

            if (query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "NgayMuon") !=
                null)
            {
                // A "GE" compare gives the lower bound and an "LE" compare the upper bound; either
                // may be missing, and the range is added only when at least one is present.
                var fromDate = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "NgayMuon")
                    ?.Compare.FirstOrDefault(c => c.FieldOperator == "GE")
                    ?.FieldValues;
                var toDate = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "NgayMuon")
                    ?.Compare.FirstOrDefault(c => c.FieldOperator == "LE")
                    ?.FieldValues;

                if (!string.IsNullOrEmpty(fromDate) || !string.IsNullOrEmpty(toDate))
                {
                    // TermRangeQuery compares the bounds as terms, so the stored date text and the
                    // filter values need the same format for the range to hold.
                    mustQueries.Add(AddDateTermRangeQuery("additionProperties.BorrowDate", fromDate, toDate));
                }

            }

            if (query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "CustomTermEndDate") != null)
            {
                var fromDate = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "CustomTermEndDate")
                    ?.Compare.FirstOrDefault(c => c.FieldOperator == "GE")
                    ?.FieldValues;
                var toDate = query.MetaDataQueries.SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "CustomTermEndDate")
                    ?.Compare.FirstOrDefault(c => c.FieldOperator == "LE")
                    ?.FieldValues;

                if (!string.IsNullOrEmpty(fromDate) || !string.IsNullOrEmpty(toDate))
                {
                    mustQueries.Add(AddDateTermRangeQuery("additionProperties.customTermEndDate", fromDate, toDate));
                }

            }

            if (mustQueries.Any())
            {
                esQ &= new BoolQuery
                {
                    Must = mustQueries
                };
            }

            // A single status and a status list may both be given; both conditions are AND-ed, so
            // a hit must satisfy each.
            if (query.OrderStatusObj != null)
            {
                esQ &= new TermQuery
                {
                    Field = "additionProperties.OrderStatusObj",
                    Value = (int)query.OrderStatusObj
                };
            }

            if (query.ListOrderStatusObj != null && query.ListOrderStatusObj.Any())
            {
                var termQueries = query.ListOrderStatusObj
                    .Select(status => new TermQuery
                    {
                        Field = "additionProperties.OrderStatusObj",
                        Value = (int)status
                    })
                    .Select(termQuery => new QueryContainer(termQuery))
                    .ToList();

                // With MinimumShouldMatch set to 1, a line item whose status equals any one listed
                // status matches.
                esQ &= new BoolQuery
                {
                    Should = termQueries,
                    MinimumShouldMatch = 1,
                };
            }

            var khoTaiLieu = query.MetaDataQueries.SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "KhoTaiLieu");
            // Only the first compare entry of the first "KhoTaiLieu" filter is used, and a null
            // value adds no filter.
            var khoTaiLieuFieldValues = khoTaiLieu?.Compare?.FirstOrDefault()?.FieldValues;
            if (khoTaiLieuFieldValues != null)
            {
                esQ &= new TermQuery
                {
                    Field = "additionProperties.KhoTaiLieu.keyword",
                    Value = khoTaiLieuFieldValues
                };
            }

            return esQ;
        }

        /// <summary>
        /// Empty bounds are skipped, so a range with only one bound is open on the other side.
        /// </summary>
        private TermRangeQuery AddDateTermRangeQuery(string field, string fromDate, string toDate)
        {
            var rangeQuery = new TermRangeQuery
            {
                Field = field
            };
            if (!string.IsNullOrEmpty(fromDate))
            {
                rangeQuery.GreaterThanOrEqualTo = fromDate;
            }

            if (!string.IsNullOrEmpty(toDate))
            {
                rangeQuery.LessThanOrEqualTo = toDate;
            }

            return rangeQuery;
        }

        private static string BuildSortExpression(LibraryLineItemQueryModel query)
        {
            string sort;
            // A null, empty or whitespace Sort falls back to the default expression on
            // CreatedOnDate and LastModifiedOnDate; any other value goes through
            // QueryUtils.FormatSortInput.
            if (string.IsNullOrWhiteSpace(query.Sort))
            {
                sort = $"-CreatedOnDate,+LastModifiedOnDate";
            }
            else
            {
                sort = QueryUtils.FormatSortInput(query.Sort);
            }
            return sort;
        }

        public virtual List<ISort> BuildSimpleSorts(string sortExpression)
        {
            // The helper is called twice on the same expression: once plainly, and once with a
            // mapper that gives ItemName a field inside AdditionProperties.
            var outcome = _esQueryHelper.BuildSimpleBaseSorts(sortExpression);
            var fieldSort = _esQueryHelper.BuildSimpleBaseSorts(sortExpression, field =>
            {
                return field switch
                {
                    "ItemName" => Infer.Field<SearchDocumentResponseModel>((SearchDocumentResponseModel x) => x.AdditionProperties.Suffix("ItemName").Suffix("Keyword")),
                    _ => null
                };
            });
            // The mapped sorts are appended after the plain ones, so the plain sorts are applied
            // first.
            outcome.AddRange(fieldSort);
            return outcome;
        }

    }
}
