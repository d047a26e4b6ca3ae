/*
 * Searches library line items stored in an Elasticsearch index and maps the hits to order line
 * items. FilterAsync calls FilterSearchDocumentAsync. That method resolves index settings and uses
 * BuildQueryContainer to turn the metadata filters and order statuses of a
 * LibraryLineItemQueryModel into one NEST query. It then attaches sorts from BuildSortExpression
 * and BuildSimpleSorts. The returned page of search documents is sorted again in memory with the
 * same expression and converted field by field into OrderLineItem objects, while the paging counts
 * come unchanged from the search result. The conversion methods are static and need no instance
 * state.
 */
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Business;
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

namespace GALREVAN.SLibrary.Business.SearchServices
{
    /// <summary>
    /// Extends ESSearchService with library-specific filter translation, sorting and conversion of
    /// hits into order line items.
    /// </summary>
    public class LibraryLineItemSearchService : ESSearchService, Order.ILibraryLineItemSearchService
    {
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IOrderLineItemService _orderLineItemService;
        private readonly IElasticClientBuilder _elasticClientBuilder;
        private readonly IEsQueryHelper _esQueryHelper;

        public LibraryLineItemSearchService(IElasticSearchSettingResolver searchServiceSettingsResolver,
            IElasticClientBuilder elasticClientBuilder,
            IEsQueryHelper esQueryHelper,
            Microsoft.Extensions.Logging.ILogger<ESSearchService> logger,
            IOrderLineItemService orderLineItemService
            )
            : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
        {
            // The same dependencies also go to the base constructor; this class keeps its own
            // references because its methods call them directly.
            _searchSettingResolver = searchServiceSettingsResolver;
            _orderLineItemService = orderLineItemService;
            _elasticClientBuilder = elasticClientBuilder;
            _esQueryHelper = esQueryHelper;
        }

        /// <summary>
        /// Settings are looked up from query.ApplicationId, while the applicationId argument is
        /// only passed on to BuildQueryContainer.
        /// </summary>
        public virtual async Task<Pagination<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, LibraryLineItemQueryModel query)
        {
            // Attempt to get search settings for the application
            var setting = _searchSettingResolver.GetSetting(query.ApplicationId.ToString());
            // Without settings there is no index to search, so null is returned; FilterAsync turns
            // that into an empty page.
            if (setting == null)
            {
                return null;
            }

            // Build the Elasticsearch client
            var client = await BuildClient(setting, query.Type);

            // Build the query container and sort expression
            var queryContainer = BuildQueryContainer(applicationId, query);
            // FilterAsync rebuilds this same sort expression to reorder the returned page, so the
            // server order and the in-memory order agree.
            var sortExpression = BuildSortExpression(query);
            var sorts = BuildSimpleSorts(sortExpression);

            // Build the search request
            var searchIndex = _elasticClientBuilder.BuildIndexName(setting, query.Type);
            // The index name depends on both the settings and query.Type, matching the client
            // built above; the whole filter sits in a single Must clause, so every condition
            // inside it must hold.
            var request = new SearchRequest<SearchDocumentResponseModel>(searchIndex)
            {
                Query = new BoolQuery
                {
                    Must = new QueryContainer[]
                    {
                        queryContainer
                    }
                },
                Sort = sorts
            };
            // Execute search and return paginated result
            return await client.GetPagedAsync<SearchDocumentResponseModel>(request, query);
        }



        public virtual async Task<Pagination<OrderLineItem>> FilterAsync(Guid applicationId, LibraryLineItemQueryModel query)
        {
            // Tìm kiếm tài liệu trong Elasticsearch
            var searchDocResult = await FilterSearchDocumentAsync(applicationId, query) ?? new Pagination<SearchDocumentResponseModel>(new List<SearchDocumentResponseModel>(), 0, 0, 0);

            // Lấy danh sách tài liệu từ kết quả tìm kiếm
            var searchDocuments = searchDocResult.Content;

            // Xây dựng chuỗi sắp xếp từ các tham số sắp xếp (nếu có)
            var sortExpression = BuildSortExpression(query);

            // Chuyển đổi tài liệu tìm kiếm thành định dạng LineItem và áp dụng sắp xếp
            var lineItems = ConvertSearchDocumentToLineItem(
                searchDocuments.AsQueryable().ApplySorting(sortExpression).ToList()
            );

            // Total and paging values come from the search result, so the in-memory sort only
            // reorders items within this page; when no setting was found all three are zero.
            var result = new Pagination<OrderLineItem>(
                lineItems,
                searchDocResult.TotalRecords,
                searchDocResult.CurrentPage,
                searchDocResult.PageSize
                );

            return result;
        }

        /// <summary>
        /// Null or empty input yields an empty list; a null element inside the list maps to a null
        /// entry because the single-document overload returns null for it.
        /// </summary>
        public static List<OrderLineItem> ConvertSearchDocumentToLineItem(List<SearchDocumentResponseModel> searchDocuments)
        {
            if (searchDocuments == null || searchDocuments.Count == 0)
                return new List<OrderLineItem>();
            return searchDocuments.Select(ConvertSearchDocumentToLineItem).ToList();
        }

        public static OrderLineItem ConvertSearchDocumentToLineItem(SearchDocumentResponseModel searchDocument)
        {
            if (searchDocument == null) return null;

            // The metadata entry is turned into a string and deserialized as a JSON array of
            // MetadataValue.
            var metaContentJson = searchDocument.Metadata["MetadataContentJson"].ToString();
            var contentObjs = JsonConvert.DeserializeObject<List<MetadataValue>>(metaContentJson);

            // Id must be a GUID string and the first entry of ParentIds must be a GUID, otherwise
            // Guid.Parse throws; that first parent id is taken as the order id.
            var lineItem = new OrderLineItem
            {
                LineItemId = Guid.Parse(searchDocument.Id),
                ItemId = searchDocument.Code,
                ItemName = searchDocument.Title,
                OrderId = Guid.Parse(searchDocument.ParentIds.FirstOrDefault())
            };
            // An empty or missing metadata list leaves MetadataContentObjs at its default instead
            // of assigning an empty list.
            if (contentObjs != null && contentObjs.Any())
            {
                lineItem.MetadataContentObjs = contentObjs;
            }
            // The stored Type value is carried in ItemDescription; a key that is present with a
            // null value becomes an empty string.
            if (searchDocument.AdditionProperties.TryGetValue("Type", out var type))
            {
                lineItem.ItemDescription = type?.ToString() ?? string.Empty; ;
            }
            if (searchDocument.AdditionProperties.TryGetValue("CustomerName", out var customerName))
            {
                lineItem.CustomerName = customerName?.ToString() ?? string.Empty; ;
            }
            if (searchDocument.AdditionProperties.TryGetValue("OrderStatusObj", out var orderstatus))
            {
                // The status goes through its string form, so both 2 and "2" give
                // (OrderStatusEnum)2, while a non-numeric value such as "Done" fails parsing and
                // leaves the status unset.
                var valueObject = (orderstatus)?.ToString();
                if (int.TryParse(valueObject, out var intValue))
                {
                    lineItem.OrderStatusObj = (OrderStatusEnum)intValue;
                }
            }
            // An unparsable application id leaves ApplicationId at its default instead of
            // throwing.
            if (Guid.TryParse(searchDocument.ApplicationId, out var appId))
            {
                lineItem.ApplicationId = appId;
            };
            return lineItem;
        }
        /// <summary>
        /// Each filter is found by FieldName across the filters of all MetaDataQueries, and only
        /// the first match per name is used. Conditions are ANDed onto an initially empty
        /// container, which NEST drops when combining, so the result holds just the conditions that
        /// were added.
        /// </summary>
        private QueryContainer BuildQueryContainer(Guid appId, LibraryLineItemQueryModel query)
        {
            QueryContainer qContainer = new QueryContainer();

            // Define query container based on metadata query type
            if (query.MetaDataQueries
                .SelectMany(x => x.Filters)
                .FirstOrDefault(f => f.FieldName == "Type") != null)
            {
                var typeCompare = query.MetaDataQueries
                .SelectMany(x => x.Filters)
                .FirstOrDefault(f => f.FieldName == "Type")?.Compare?.FirstOrDefault();
                // Only the value "borrow" in the first Compare entry adds a filter, mapped to the
                // stored type "lineitem-borrow"; any other Type value adds no condition.
                if (typeCompare?.FieldValues == "borrow")
                {
                    qContainer &= new TermQuery
                    {
                        Field = "additionProperties.Type.keyword",
                        Value = "lineitem-borrow"
                    };
                }
            }
            if (query.MetaDataQueries
                .SelectMany(x => x.Filters)
                .FirstOrDefault(f => f.FieldName == "SoThe") != null)
            {
                // SoThe is matched exactly against the keyword subfield, using the first Compare
                // value.
                var SoThe = query.MetaDataQueries
                .SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "SoThe")?.Compare?.FirstOrDefault()?.FieldValues;
                qContainer &= new TermQuery
                {
                    Field = "additionProperties.SoThe.keyword",
                    Value = SoThe
                };
            }
            // Borrow date range
            var listQuery = new List<QueryContainer>();
            // The GE compare value becomes the lower bound and the LE value the upper bound;
            // either may be missing, which gives an open-ended range, and when both are empty no
            // range is added.
            if (query.MetaDataQueries
                .SelectMany(x => x.Filters)
                .FirstOrDefault(f => f.FieldName == "NgayMuon") != null)
            {
                var fromDateBorrow = query.MetaDataQueries
                    .SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "NgayMuon")?.Compare?.FirstOrDefault(c => c.FieldOperator == "GE")?.FieldValues;
                var toDateBorrow = query.MetaDataQueries
                    .SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "NgayMuon")?.Compare?.FirstOrDefault(c => c.FieldOperator == "LE")?.FieldValues;
                if (!string.IsNullOrEmpty(fromDateBorrow) || !string.IsNullOrEmpty(toDateBorrow))
                {
                    // TermRangeQuery compares stored values as strings, so the range follows
                    // chronological order only when dates are written in one fixed-width,
                    // year-first format.
                    listQuery.Add(AddDateTermRangeQuery("additionProperties.BorrowDate", fromDateBorrow, toDateBorrow));
                }
            }

            // Custom term end date range
            if (query.MetaDataQueries
                    .SelectMany(x => x.Filters)
                    .FirstOrDefault(f => f.FieldName == "CustomTermEndDate") != null)
            {
                var fromTermEnd = query.MetaDataQueries
                    .SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "CustomTermEndDate")?.Compare?.FirstOrDefault(c => c.FieldOperator == "GE")?.FieldValues;
                var toTermEnd = query.MetaDataQueries
                    .SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "CustomTermEndDate")?.Compare?.FirstOrDefault(c => c.FieldOperator == "LE")?.FieldValues;
                if (!string.IsNullOrEmpty(fromTermEnd) || !string.IsNullOrEmpty(toTermEnd))
                {
                    listQuery.Add(AddDateTermRangeQuery("additionProperties.customTermEndDate", fromTermEnd, toTermEnd));
                }
            }
            // Both date ranges are grouped in one inner Must, so a document must satisfy each
            // range that was given.
            if (listQuery.Any())
            {
                qContainer &= new BoolQuery { Must = listQuery };
            }
            // Order status query
            if (query.OrderStatusObj is not null)
            {
                // The enum is sent as its integer value, which is the same form the converter
                // parses back into OrderStatusObj.
                qContainer &= new TermQuery { Field = "additionProperties.OrderStatusObj", Value = (int)query.OrderStatusObj };
            }
            // Apply filter on ListOrderStatusObj when it has value
            if (query.ListOrderStatusObj != null && query.ListOrderStatusObj.Any())
            {
                // Create a list of QueryContainer with each value of ListOrderStatusObj
                var statusQueries = query.ListOrderStatusObj
                    .Select(status => new TermQuery
                    {
                        Field = "additionProperties.OrderStatusObj",
                        Value = (int)status
                    })
                    .Select(termQuery => new QueryContainer(termQuery))
                    .ToList();

                // The list is an OR over its statuses but is ANDed with the single OrderStatusObj
                // filter: ListOrderStatusObj [1, 3] matches status 1 or 3, and adding
                // OrderStatusObj 2 then matches nothing.
                qContainer &= new BoolQuery
                {
                    Should = statusQueries,
                    MinimumShouldMatch = 1 // At least one value in ListOrderStatusObj must match
                };
            }
            if (query.MetaDataQueries
                .SelectMany(x => x.Filters)
                .FirstOrDefault(f => f.FieldName == "KhoTaiLieu") != null)
            {
                var idKho = query.MetaDataQueries
                .SelectMany(x => x.Filters).FirstOrDefault(f => f.FieldName == "KhoTaiLieu")?.Compare?.FirstOrDefault()?.FieldValues;
                // The value is wrapped in asterisks for a contains match on the keyword subfield,
                // so "K1" also matches "K10" and "AK1".
                qContainer &= new WildcardQuery()
                {
                    Field = "additionProperties.KhoTaiLieu.keyword",
                    Value = "*" + idKho + "*"
                };
            }
            return qContainer;
        }

        /// <summary>
        /// Sets only the bounds that are non-empty, and both bounds are inclusive; the callers add
        /// a range only when at least one bound is present.
        /// </summary>
        private TermRangeQuery AddDateTermRangeQuery(string field, string? fromDate, string? toDate)
        {
            var termRangeQuery = new TermRangeQuery
            {
                Field = field
            };

            if (!string.IsNullOrEmpty(fromDate))
            {
                termRangeQuery.GreaterThanOrEqualTo = fromDate;
            }

            if (!string.IsNullOrEmpty(toDate))
            {
                termRangeQuery.LessThanOrEqualTo = toDate;
            }

            return termRangeQuery;
        }


        private static string BuildSortExpression(LibraryLineItemQueryModel query)
        {
            // A blank Sort falls back to the fixed default expression; any other input is
            // normalized by QueryUtils.FormatSortInput.
            if (string.IsNullOrWhiteSpace(query.Sort))
            {
                return "-CreatedOnDate,+LastModifiedOnDate";
            }

            return QueryUtils.FormatSortInput(query.Sort);
        }

        /// <summary>
        /// Ham chuyen doi string sang Sort
        /// </summary>
        /// <param name="sortExpression"></param>
        /// <returns></returns>
        public virtual List<ISort> BuildSimpleSorts(string sortExpression)
        {
            // The first pass uses the helper's default field mapping; the second pass maps only
            // ItemName to its keyword subfield under AdditionProperties and returns null for every
            // other name.
            var sorts = _esQueryHelper.BuildSimpleBaseSorts(sortExpression);
            var sortsuplicat = _esQueryHelper.BuildSimpleBaseSorts(sortExpression, x =>
            {
                return x switch
                {
                    "ItemName" => Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("ItemName").Suffix("Keyword")),
                    _ => null
                };
            });
            // The mapped sorts are appended after the default ones, so Elasticsearch applies them
            // only to ties left by the earlier sorts.
            sorts.AddRange(sortsuplicat);
            return sorts;
        }
    }
}
