using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business
{
    public interface ILibrarySearchService
    {
        Task<ExtraPaginationResponse<SearchDocument>> FilterAsync(SearchDocumentQueryModel model);
    }
}
