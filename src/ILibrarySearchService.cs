/*
 * Declares the library search contract: two overloads filter search documents from a query model,
 * and a third returns the matches for one application as paged node models.
 */
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business
{
    public interface ILibrarySearchService
    {
        Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterAsync(SearchDocumentQueryModel model);
        /// <summary>
        /// Takes an application id in addition to the query, unlike the overload above.
        /// </summary>
        Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, SearchDocumentQueryModel model);
        Task<Pagination<NodeFullResponseModel>> FilterAsync(Guid applicationId, FileSearchQueryModel model, bool getAncestors);
    }
}
