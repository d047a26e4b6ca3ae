/*
 * Declares the conversion of raw search documents into library record documents, singly, as a
 * sequence, or as a page with extra paging data.
 */
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;

namespace GALREVAN.SLibrary.Business.ModelFactories
{
    public interface ILibraryRecordSearchFactory
    {
        LibraryFilenetRecordSearchDocument Create(SearchDocumentResponseModel searchDocument);
        IEnumerable<LibraryFilenetRecordSearchDocument> Create(IEnumerable<SearchDocumentResponseModel> searchDocuments);
        ExtraPaginationResponse<LibraryFilenetRecordSearchDocument> Create(ExtraPaginationResponse<SearchDocumentResponseModel> pagination);
    }
}
