/*
 * Turns order line items into search documents and sends them to the search service, and removes
 * indexed documents by id. Conversion goes through the injected document converter, while both
 * indexing and deletion go through the search service. Beyond these injected dependencies and the
 * logger, the class holds no state of its own.
 */
using Serilog;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Index
{
    public class LibraryLineItemIndexer : ISearchObjectService<OrderLineItem>
    {
        private readonly ISearchService _searchService;
        private readonly ISearchDocumentConverter<OrderLineItem> _searchDocumentConverter;
        private readonly ILogger _logger;

        public LibraryLineItemIndexer(ISearchService searchService, ISearchDocumentConverter<OrderLineItem> searchDocumentConverter, Serilog.ILogger logger)
        {
            _searchService = searchService;
            _searchDocumentConverter = searchDocumentConverter;
            _logger = logger;
        }

        /// <summary>
        /// Every failure is logged and swallowed, including a null result from the search service,
        /// which is turned into an exception so it reaches the same handler. The caller therefore
        /// gets the id back whether or not the delete happened.
        /// </summary>
        public virtual async Task<string> DeleteAsync(Guid applicationId, Guid id)
        {
            try
            {
                var result = await _searchService.DeleteAsync(applicationId.ToString(), id.ToString());
                if (result == null)
                    throw new Exception($"Cannot delete index {id}");
            }
            catch (Exception e)
            {
                _logger.Error(e, "FailedToDeleteIndex" + id.ToString());
            }
            return id.ToString();
        }

        /// <summary>
        /// Follows the same contract as the single delete: errors are logged, never rethrown, and
        /// the input ids are returned unchanged whatever the search service did.
        /// </summary>
        public virtual async Task<IEnumerable<string>> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds)
        {
            try
            {
                var deleteResult = await _searchService.DeleteManyAsync(applicationId, documentIds);
                if (deleteResult == null)
                    throw new Exception($"Cannot delete index {documentIds}");
            }
            catch (Exception e)
            {
                _logger.Error(e, "FailedToDeleteIndex" + documentIds.ToString());
            }

            return documentIds;
        }

        /// <summary>
        /// Returns an empty string when the converter yields no document, and null when the search
        /// service returns null. Otherwise it returns the first id the service reports for the
        /// one-document list.
        /// </summary>
        public virtual async Task<string> IndexAsync(Guid applicationId, OrderLineItem item)
        {
            SearchDocumentResponseModel document = await _searchDocumentConverter.ConvertFromObject(item);
            if (document == null)
                return string.Empty;

            var indexResult = await _searchService.IndexAsync(new List<SearchDocumentResponseModel> { document });
            return indexResult?.FirstOrDefault();
        }

        /// <summary>
        /// Converts items one at a time in input order, drops those the converter returns as null,
        /// then indexes the rest in batches of 50; for 120 usable items that is three calls of 50,
        /// 50 and 20. Ids from each batch are appended in batch order, and a batch returning null
        /// or nothing adds no ids. Exceptions from the converter or the search service are not
        /// caught here and reach the caller.
        /// </summary>
        public virtual async Task<IEnumerable<string>> IndexAsync(Guid applicationId,
            IEnumerable<OrderLineItem> items)
        {
            var indexedList = new List<string>();

            var docs = new List<SearchDocumentResponseModel>();

            foreach (var item in items)
            {
                docs.Add(await _searchDocumentConverter.ConvertFromObject(item));
            }

            docs = docs.Where(x => x is not null).ToList();

            foreach (var batch in docs.Chunk(50))
            {
                var results = await _searchService.IndexAsync(batch.ToList());
                if (results != null && results.Any())
                {
                    indexedList.AddRange(results);
                }
            }

            return indexedList;
        }
    }
}
