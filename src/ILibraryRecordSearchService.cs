/*
 * Declares how library record search documents are read within one application: by a file search
 * query, returned whole, as a plain page or as a page with extra paging data, or singly by id.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;

namespace GALREVAN.SLibrary.Business
{
    public interface ILibraryRecordSearchService
    {
        Task<IEnumerable<LibraryFilenetRecordSearchDocument>> ListAllAsync(Guid applicationId, FileSearchQueryModel searchDocumentQueryModel);
        Task<Pagination<LibraryFilenetRecordSearchDocument>> GetAllAsync(Guid applicationId, FileSearchQueryModel searchDocumentQueryModel);
        Task<ExtraPaginationResponse<LibraryFilenetRecordSearchDocument>> FilterAsync(Guid appId, FileSearchQueryModel searchDocumentQueryModel);
        Task<LibraryFilenetRecordSearchDocument> FindAsync(Guid applicationId, Guid id);
    }
}
