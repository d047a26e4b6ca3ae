/*
 * Tests the paging extensions GetPagedAsync and GetListAsync on a NEST ElasticClient against a
 * running Elasticsearch. IndexBooks writes five documents into a fresh index on each call. The
 * tests check page slicing, totals, terms and nested aggregation counts, and that a failed search
 * surfaces as an exception.
 */
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.SearchServices;
using Nest;
using Xunit;

namespace GALREVAN.SLibrary.Tests
{
    public class PagedSearchTests
    {
        private static async Task<(ElasticClient Client, string Index)> IndexBooks()
        {
            // A new index name on each call keeps tests from seeing each other's documents.
            var index = $"paged-{Guid.NewGuid():N}";
            var client = new ElasticClient(new ConnectionSettings(new Uri(TestHost.ElasticsearchUrl)).DefaultIndex(index));
            // The shelves give counts of A 3, B 1 and C 1. Every book is labelled "new", indices
            // 0, 2 and 4 are "even", and 1 and 3 are "odd".
            var shelves = new[] { "A", "B", "A", "C", "A" };
            var documents = shelves.Select((shelf, i) => new SearchDocumentResponseModel
            {
                Id = $"book-{i}",
                Title = $"Book {i}",
                AdditionProperties = new Dictionary<string, object>
                {
                    ["Shelf"] = shelf,
                    ["Labels"] = new[] { new { ObjectCode = "new" }, new { ObjectCode = i % 2 == 0 ? "even" : "odd" } }
                }
            });
            await client.IndexManyAsync(documents);
            return (client, index);
        }

        [Fact]
        public async Task A_page_comes_with_its_total_score_and_group_counts()
        {
            var (client, index) = await IndexBooks();
            // The field paths use camel-cased property names with the dictionary keys as written,
            // and ".keyword" targets the exact-value subfield.
            var request = new SearchRequest<SearchDocumentResponseModel>(index)
            {
                Query = new MatchAllQuery(),
                Sort = new List<ISort> { new FieldSort { Field = "title.keyword", Order = SortOrder.Ascending } },
                Aggregations = new TermsAggregation("shelf_count") { Field = "additionProperties.Shelf.keyword" }
                               && new NestedAggregation("labels_object_code_count")
                               {
                                   // The object_code terms run inside the nested Labels path,
                                   // counting each book's labels separately.
                                   Path = "additionProperties.Labels",
                                   Aggregations = new TermsAggregation("object_code") { Field = "additionProperties.Labels.objectCode.keyword" }
                               }
            };

            // Page 2 of size 2 over five title-sorted books holds Book 2 and Book 3, and five
            // records make three pages.
            var page = await client.GetPagedAsync<SearchDocumentResponseModel>(request, new PaginationRequest { CurrentPage = 2, PageSize = 2 });

            Assert.Equal(new[] { "Book 2", "Book 3" }, page.Content.Select(x => x.Title));
            Assert.Equal((5, 3, 2, 2), (page.TotalRecords, page.TotalPages, page.CurrentPage, page.NumberOfRecords));
            // No highlight was requested, so Highlight is empty.
            Assert.Empty(page.Content.First().Highlight);
            var shelves = page.PaginationGroups.Single(x => x.GroupName == "shelf_count").GroupCounts;
            Assert.Equal(new[] { ("A", 3L), ("B", 1L), ("C", 1L) }, shelves.Select(x => (x.GroupKey, x.DocCount.Value)));
            // The group is found by the inner terms aggregation's name, "object_code", not by the
            // nested aggregation's name.
            var labels = page.PaginationGroups.Single(x => x.GroupName == "object_code").GroupCounts;
            Assert.Equal(new[] { ("new", 5L), ("even", 3L), ("odd", 2L) }, labels.Select(x => (x.GroupKey, x.DocCount.Value)));
        }

        [Fact]
        public async Task A_list_is_one_page_of_matching_documents_and_a_failed_search_throws()
        {
            var (client, index) = await IndexBooks();
            var request = new SearchRequest<SearchDocumentResponseModel>(index)
            {
                Query = new TermQuery { Field = "additionProperties.Shelf.keyword", Value = "A" }
            };

            // Shelf A matches book-0, book-2 and book-4, and the first page of two holds the first
            // two.
            var list = await client.GetListAsync<SearchDocumentResponseModel>(request, new PaginationRequest { CurrentPage = 1, PageSize = 2 });

            Assert.Equal(new[] { "book-0", "book-2" }, list.Select(x => x.Id));
            // ThrowsAsync requires exactly Exception, and the server's error type appears in its
            // message.
            var error = await Assert.ThrowsAsync<Exception>(() => client.GetListAsync<SearchDocumentResponseModel>(
                new SearchRequest<SearchDocumentResponseModel>("no-such-index"), new PaginationRequest { CurrentPage = 1, PageSize = 2 }));
            Assert.Contains("index_not_found_exception", error.Message);
        }
    }
}
