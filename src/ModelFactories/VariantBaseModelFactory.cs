/*
 * Converts search-service hits into library variant documents. The single-hit Create reads
 * warehouse, type, status and date tags from metadata, joins the 082a and 082b values into a DDC
 * number, and takes Code from the additional properties. The collection and pagination overloads
 * reuse it per hit.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.SLibrary.Business.ModelFactories
{
    public class VariantBaseModelFactory : IVariantBaseModelFactory
    {
        public LibraryVariantSearchDocument Create(SearchDocumentResponseModel searchDocument)
        {
            var document = new LibraryVariantSearchDocument()
            {
                Id = Guid.Parse(searchDocument.Id),
                ApplicationId = Guid.Parse(searchDocument.ApplicationId),
                Name = searchDocument.Title
            };
            foreach (string key in searchDocument.Metadata.Keys)
            {
                switch (key)
                {
                    case "952b":
                        document.WarehouseId = searchDocument.Metadata[key].ToString();
                        break;
                    case "852b":
                        document.WarehouseName = searchDocument.Metadata[key].ToString();
                        break;
                    case "952y":
                        document.DocumentType = searchDocument.Metadata[key].ToString();
                        break;
                    // bool.Parse throws on anything other than a true/false text, which aborts the
                    // mapping of this hit.
                    case "9520":
                        document.Status = bool.Parse(searchDocument.Metadata[key].ToString());
                        break;
                    case "952d":
                        document.AdditionalDate = searchDocument.Metadata[key].ToString();
                        break;
                }
            }
            // Null tag values become empty strings here, so the completeness check below only has
            // to test for empty.
            var ddc = searchDocument.Metadata.Where(x => x.Key == "082a" || x.Key == "082b").ToDictionary(x => x.Key, x => x.Value?.ToString() ?? string.Empty);
            var ddc082a = ddc.TryGetValue("082a", out var classNumber);
            var ddc082b = ddc.TryGetValue("082b", out var itemNumber);
            // A DDC number is built only when both parts are present and non-empty, and it does
            // not depend on key order: 082a "895" with 082b "N45" gives "895/N45", while 082a
            // alone gives an empty string.
            string ddcValue = ddc082a && ddc082b && !string.IsNullOrEmpty(classNumber) && !string.IsNullOrEmpty(itemNumber) ? (classNumber + "/" + itemNumber) : string.Empty;

            document.DDC = ddcValue;

            // The null-conditional operator only guards a null value; in that case Code becomes
            // null.
            document.Code = searchDocument.AdditionProperties["Code"]?.ToString();
            return document;
        }

        public IEnumerable<LibraryVariantSearchDocument> Create(IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            // Null or empty input returns null rather than an empty sequence.
            if (searchDocuments == null || !searchDocuments.Any())
            {
                return null;
            }

            var documents = new List<LibraryVariantSearchDocument>();
            foreach (var searchDocument in searchDocuments)
            {
                documents.Add(this.Create(searchDocument));
            }

            return documents;
        }

        /// <summary>
        /// Paging figures are copied unchanged; null or empty Content becomes null.
        /// </summary>
        public Pagination<LibraryVariantSearchDocument> Create(Pagination<SearchDocumentResponseModel> pagination)
        {
            var paginationResult = new Pagination<LibraryVariantSearchDocument>()
            {
                PageSize = pagination.PageSize,
                TotalPages = pagination.TotalPages,
                CurrentPage = pagination.CurrentPage,
                NumberOfRecords = pagination.NumberOfRecords,
                TotalRecords = pagination.TotalRecords,
                Content = pagination.Content != null ? this.Create(pagination.Content) : null
            };
            return paginationResult;
        }
    }
}
