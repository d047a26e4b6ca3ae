/*
 * Runs library record searches through the shared library search service and shapes the results
 * with the record factory. Each method makes one FilterSearchDocumentAsync call and differs only
 * in what it returns: the bare content, a page, an extended page, or a single record looked up by
 * id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;
using GALREVAN.SLibrary.Business.ModelFactories;
using GALREVAN.SLibrary.Business.SearchServices;

namespace GALREVAN.SLibrary.Business
{
    public class LibraryRecordSearchService : ILibraryRecordSearchService
    {
        private readonly ILibrarySearchService _searchService;
        private readonly ILibraryRecordSearchFactory _filenetRecordBaseModelFactory;

        public LibraryRecordSearchService(ILibrarySearchService searchService, ILibraryRecordSearchFactory filenetRecordBaseModelFactory)
        {
            _searchService = searchService;
            _filenetRecordBaseModelFactory = filenetRecordBaseModelFactory;
        }

        /// <summary>
        /// Only the page content is passed to the factory, so paging totals are dropped from the
        /// result.
        /// </summary>
        public async Task<IEnumerable<LibraryFilenetRecordSearchDocument>> ListAllAsync(Guid applicationId, FileSearchQueryModel searchDocumentQueryModel)
        {
            var result = await _searchService.FilterSearchDocumentAsync(applicationId, searchDocumentQueryModel);

            return _filenetRecordBaseModelFactory.Create(result.Content);
        }

        /// <summary>
        /// Passes the whole search result to the factory so its paging information goes into the
        /// Pagination result.
        /// </summary>
        public async Task<Pagination<LibraryFilenetRecordSearchDocument>> GetAllAsync(Guid applicationId, FileSearchQueryModel searchDocumentQueryModel)
        {
            var result = await _searchService.FilterSearchDocumentAsync(applicationId, searchDocumentQueryModel);

            return _filenetRecordBaseModelFactory.Create(result);
        }

        /// <summary>
        /// Runs the same query as GetAllAsync; only the returned type differs, an
        /// ExtraPaginationResponse.
        /// </summary>
        public async Task<ExtraPaginationResponse<LibraryFilenetRecordSearchDocument>> FilterAsync(Guid appId, FileSearchQueryModel searchDocumentQueryModel)
        {
            var result = await _searchService.FilterSearchDocumentAsync(appId, searchDocumentQueryModel);

            return _filenetRecordBaseModelFactory.Create(result);
        }

        public async Task<LibraryFilenetRecordSearchDocument> FindAsync(Guid applicationId, Guid id)
        {
            // The query filters on id and application only; First throws InvalidOperationException
            // when nothing matches, so a missing record surfaces as an exception rather than null.
            var result = await _searchService.FilterSearchDocumentAsync(applicationId, new FileSearchQueryModel
            {
                Id = id,
                ApplicationId = applicationId
            });

            return _filenetRecordBaseModelFactory.Create(result.Content.First());
        }
    }
}
