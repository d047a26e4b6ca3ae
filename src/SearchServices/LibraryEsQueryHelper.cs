/*
 * Replaces the full-text search field list with a weighted set of document fields for library
 * queries.
 */
using Nest;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public class LibraryEsQueryHelper : EsQueryHelper, IEsQueryHelper
    {
        /// <summary>
        /// The AdditionProperties field with the "NhanDe" suffix is boosted 3 and the title 2,
        /// while description, content and keyword keep the default weight, so matches in that
        /// property rank highest.
        /// </summary>
        public override Fields GetTextSearchFields(SearchDocumentQueryModel query)
        {
            Fields fields = Infer.Field<SearchDocument>(
                    x => x.AdditionProperties.Suffix("NhanDe"),
                    3
                )
                .And<SearchDocument>(x => x.Title, boost: 2)
                .And<SearchDocument>(x => x.Description)
                .And<SearchDocument>(x => x.Content)
                .And<SearchDocument>(x => x.SearchKeyword)
                ;

            return fields;
        }
    }
}
