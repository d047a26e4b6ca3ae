/*
 * Declares the conversion of raw search documents into library variant documents, singly, as a
 * sequence, or as a page.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;

namespace GALREVAN.SLibrary.Business.ModelFactories
{
    public interface IVariantBaseModelFactory
    {
        LibraryVariantSearchDocument Create(SearchDocumentResponseModel searchDocument);
        IEnumerable<LibraryVariantSearchDocument> Create(IEnumerable<SearchDocumentResponseModel> searchDocuments);
        Pagination<LibraryVariantSearchDocument> Create(Pagination<SearchDocumentResponseModel> pagination);
    }
}
