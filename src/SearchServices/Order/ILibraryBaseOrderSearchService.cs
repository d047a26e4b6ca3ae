/*
 * Search contracts for order groups and for order line items, each scoped by application id and
 * driven by its own query model. Each one returns a page either as SearchDocumentResponseModel or
 * as typed OrderGroup or OrderLineItem objects.
 */
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;

namespace GALREVAN.SLibrary.Business.SearchServices.Order
{
    public interface ILibraryBaseOrderSearchService
    {
        Task<Pagination<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, LibraryBaseOrderQueryModel query);
        Task<Pagination<OrderGroup>> FilterAsync(Guid applicationId, LibraryBaseOrderQueryModel query);
    }

    public interface ILibraryLineItemSearchService
    {
        Task<Pagination<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, LibraryLineItemQueryModel query);
        Task<Pagination<OrderLineItem>> FilterAsync(Guid applicationId, LibraryLineItemQueryModel query);
    }
}
