/*
 * Searches library variants through the shared library search service and turns the documents into
 * variant models with the variant factory. Filtering and child listing use
 * FilterSearchDocumentAsync with a FileSearchQueryModel, while lookup by id uses FilterAsync with
 * a SearchDocumentQueryModel; all three hand the results to the same factory.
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
    public class LibraryVariantSearchService : ILibraryVariantSearchService
    {
        private readonly ILibrarySearchService _searchService;
        private readonly IVariantBaseModelFactory _variantBaseModelFactory;

        public LibraryVariantSearchService(ILibrarySearchService searchService, IVariantBaseModelFactory variantBaseModelFactory)
        {
            _searchService = searchService;
            _variantBaseModelFactory = variantBaseModelFactory;
        }

        /// <summary>
        /// Passes the whole search result to the factory so paging information is kept.
        /// </summary>
        public async Task<Pagination<LibraryVariantSearchDocument>> FilterAsync(Guid applicationId, FileSearchQueryModel filter)
        {
            var result = await _searchService.FilterSearchDocumentAsync(applicationId, filter);

            return _variantBaseModelFactory.Create(result);
        }

        public async Task<LibraryVariantSearchDocument> FindAsync(Guid applicationId, Guid id)
        {
            // Goes through FilterAsync rather than the file-search path; First throws when no
            // document has this id.
            var result = await _searchService.FilterAsync(new SearchDocumentQueryModel()
            {
                Id = id,
                ApplicationId = applicationId
            });

            return _variantBaseModelFactory.Create(result.Content.First());
        }

        public async Task<IEnumerable<LibraryVariantSearchDocument>> ListByParentIdAsync(Guid applicationId, Guid parentId)
        {
            // Children are selected by type "variant" and by a ParentId property compared as text.
            // Guid.ToString() gives the default hyphenated lower-case form, so stored values must
            // use that same form to match.
            var filter = new FileSearchQueryModel()
            {
                ApplicationId = applicationId,
                Type = "variant",
                Property = new Dictionary<string, string> { { "ParentId", parentId.ToString() } }
            };

            var result = await _searchService.FilterSearchDocumentAsync(applicationId, filter);

            // Only the content of the search result is returned, with no paging information.
            return _variantBaseModelFactory.Create(result.Content);
        }
    }
}
