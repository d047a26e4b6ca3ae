/*
 * Keeps borrow slips in the search index and loads indexed slips and borrowed items back. Indexing
 * converts each order group with the injected converter, drops null documents and sends the rest
 * in batches of 50. Deleting hands the ids to the search service and logs an error when it answers
 * null. The getters parse the string ids into Guids for the order services.
 */
using Serilog;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Business;

namespace GALREVAN.SLibrary.Business.Index
{
    /// <summary>What <see cref="LibraryLineItemIndexer"/> does, for borrow slips.</summary>
    public class LibraryOrderIndexer : ISearchObjectService<OrderGroup>
    {
        private readonly ISearchService _searchService;
        private readonly ISearchDocumentConverter<OrderGroup> _searchDocumentConverter;
        private readonly ILogger _logger;

        public LibraryOrderIndexer(ISearchService searchService, ISearchDocumentConverter<OrderGroup> searchDocumentConverter, ILogger logger)
        {
            _searchService = searchService;
            _searchDocumentConverter = searchDocumentConverter;
            _logger = logger;
        }

        public virtual async Task<string> DeleteAsync(Guid applicationId, Guid id)
        {
            // Returns the first id that the batch delete hands back, which here is the id passed
            // in.
            return (await DeleteManyAsync(applicationId.ToString(), new[] { id.ToString() })).First();
        }

        public virtual async Task<IEnumerable<string>> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds)
        {
            // A null reply counts as a failure, but it is only logged, and the given ids are
            // returned either way.
            if (await _searchService.DeleteManyAsync(applicationId, documentIds) == null)
            {
                _logger.Error("FailedToDeleteIndex {Ids}", documentIds);
            }

            return documentIds;
        }

        public virtual async Task<string> IndexAsync(Guid applicationId, OrderGroup item)
        {
            // A null document or an empty reply gives no id, so the caller gets an empty string
            // rather than null.
            return (await IndexAsync(applicationId, new[] { item })).FirstOrDefault() ?? string.Empty;
        }

        public virtual async Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<OrderGroup> items)
        {
            var indexedList = new List<string>();
            var docs = new List<GALREVAN.SearchService.Entities.SearchDocumentResponseModel>();
            foreach (var item in items)
            {
                docs.Add(await _searchDocumentConverter.ConvertFromObject(item));
            }

            // Null documents are skipped, and the rest go out in chunks; for example, 120 slips go
            // out as batches of 50, 50 and 20.
            foreach (var batch in docs.Where(x => x is not null).Chunk(50))
            {
                // A batch answered with null adds no ids.
                indexedList.AddRange(await _searchService.IndexAsync(batch.ToList()) ?? Enumerable.Empty<string>());
            }

            return indexedList;
        }
    }

    /// <summary>Loads an indexed borrow slip from the order service.</summary>
    public class OrderGetterService : ISearchObjectGetterService<OrderGroup>
    {
        private readonly IOrderService _orderService;

        public OrderGetterService(IOrderService orderService)
        {
            _orderService = orderService;
        }

        public Task<OrderGroup> FindSearchObjectAsync(string applicationId, string id)
        {
            // Guid.Parse throws on a string that is not a Guid.
            return _orderService.FindAsync(Guid.Parse(applicationId), Guid.Parse(id));
        }
    }

    /// <summary>Loads an indexed borrowed item from the order service.</summary>
    public class LineItemGetterService : ISearchObjectGetterService<OrderLineItem>
    {
        private readonly IOrderLineItemService _orderLineItemService;

        public LineItemGetterService(IOrderLineItemService orderLineItemService)
        {
            _orderLineItemService = orderLineItemService;
        }

        public Task<OrderLineItem> FindSearchObjectAsync(string applicationId, string id)
        {
            return _orderLineItemService.FindAsync(Guid.Parse(applicationId), Guid.Parse(id));
        }
    }
}
