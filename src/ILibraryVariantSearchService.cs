/*
 * Declares lookups of library variant search documents within one application: a filtered page by
 * file search query, one document by id, or those under a parent.
 */
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SLibrary.Business.Model;

namespace GALREVAN.SLibrary.Business
{
    public interface ILibraryVariantSearchService
    {
        Task<Pagination<LibraryVariantSearchDocument>> FilterAsync(Guid applicationId, FileSearchQueryModel filter);
        Task<LibraryVariantSearchDocument> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<LibraryVariantSearchDocument>> ListByParentIdAsync(Guid applicationId, Guid parentId);
    }
}
