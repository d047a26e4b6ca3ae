/*
 * Wraps NEST ElasticClient searches with page-based paging. GetSearchResponseAsync turns a page
 * number and page size into From and Size, runs the search and throws when the response is
 * invalid; both public readers go through it. GetListAsync returns only the documents.
 * GetPagedAsync also reshapes each hit with its score and highlights, sends a separate count
 * request for the totals, and turns aggregations into pagination groups, expanding one named
 * nested aggregation into one group per sub-aggregation.
 */
using Elasticsearch.Net;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public static class LibraryElasticClientExtensions
    {
        public static async Task<IEnumerable<T>> GetListAsync<T>(this ElasticClient esClient, ISearchRequest searchRequest, PaginationRequest model)
            where T : class
        {
            // Paging is applied inside GetSearchResponseAsync, which writes From and Size onto the
            // caller's request object.
            var searchResponse = await esClient.GetSearchResponseAsync<T>(searchRequest, model);

            var documents = searchResponse
                .Documents
                .ToList();

            return documents;
        }

        public static async Task<ExtraPaginationResponse<T>> GetPagedAsync<T>(this ElasticClient esClient, ISearchRequest searchRequest, PaginationRequest model)
            where T : class
        {
            List<T> documents = new();
            
            var searchResponse = await esClient.GetSearchResponseAsync<T>(searchRequest, model);
            foreach (var hit in searchResponse.Hits)
            {
                // Each hit's source is read as a SearchDocumentResponseModel and passed through
                // AutoMapperUtils, and the result then receives the hit's relevance score plus its
                // highlight fragments as a list per field.
                var doc = AutoMapperUtils.AutoMap<SearchDocumentResponseModel, SearchDocumentResponseModel>(hit.Source as SearchDocumentResponseModel);
                doc.Score = hit.Score;
                doc.Highlight = hit.Highlight.ToDictionary(x => x.Key, x => x.Value.ToList());
                // The cast through object only succeeds when T is SearchDocumentResponseModel or a
                // type it derives from; any other T throws InvalidCastException here.
                documents.Add((T)(object)doc);
            }
            
            // The total comes from a separate count request on the same index and query, so it
            // counts every match rather than only the fetched page.
            var totalRecord = (int)(await esClient.CountAsync(new CountRequest<T>(searchRequest.Index)
            {
                Query = searchRequest.Query
            })).Count;

            // PageSize must have a value at this point or .Value throws. Example: 45 records at a
            // page size of 10 give 4.5, which rounds up to 5 pages, and 0 records give 0 pages.
            var totalPage = (int)Math.Ceiling((float)totalRecord / model.PageSize!.Value);
            var groups = new List<PaginationGroup>();

            var aggs = searchResponse.Aggregations;
            if (aggs != null && aggs.Any())
            {
                foreach (var key in aggs.Keys)
                {
                    // This key is read as a nested aggregation whose sub-aggregations each become
                    // their own group. Every other key is read as a terms aggregation under its
                    // own name.
                    if (key == "labels_object_code_count")
                    {
                        var nLabelObjectGroups = BuildGroupFromNestAggregate(searchResponse.Aggregations, key);
                        groups.AddRange(nLabelObjectGroups);
                        continue;
                    }
                    
                    var values = BuildGroupFromAggregate(searchResponse.Aggregations, key);

                    groups.Add(new()
                    {
                        GroupName = key,
                        GroupCounts = values
                    });
                }
            }

            // NumberOfRecords counts only the documents on this page, while TotalRecords is the
            // full count. CurrentPage falls back to 1 when it is null.
            return new ExtraPaginationResponse<T>()
            {
                CurrentPage = model.CurrentPage.GetValueOrDefault(1),
                PageSize = model.PageSize.Value,
                Content = documents,
                NumberOfRecords = documents.Count,
                TotalPages = totalPage,
                TotalRecords = totalRecord,
                PaginationGroups = groups
            };
        }

        public static async Task<ISearchResponse<T>> GetSearchResponseAsync<T>(this ElasticClient esClient,
            ISearchRequest searchRequest, PaginationRequest model)
            where T : class
        {
            // Example: page 3 with a page size of 20 gives From 40 and Size 20. If either value is
            // null, From becomes null.
            searchRequest.From = (model.CurrentPage - 1) * model.PageSize;
            searchRequest.Size = model.PageSize;
            var response = await esClient.SearchAsync<T>(searchRequest);
            if (!response.IsValid)
            {
                // An invalid response throws, using the transport exception's message when there
                // is one and otherwise the server error text.
                throw new Exception(response.OriginalException?.Message ?? response.ServerError?.ToString(), response.OriginalException);
            }

            return response;
        }

        /// <summary>
        /// Builds aggregation names such as "labels_object_code" into "labels_object_code_count",
        /// the suffix form that GetPagedAsync checks for.
        /// </summary>
        public static string BuildGroupCount(string groupName)
        {
            return $"{groupName}_count";
        }

        private static List<PaginationGroupCount> BuildGroupFromAggregate(AggregateDictionary aggs, string gName)
        {
            // Each terms bucket yields its key as a string, its document count and the shard error
            // bound on that count.
            var gc = aggs.Terms(gName);

            var values = new List<PaginationGroupCount>();
            foreach (var bucket in gc.Buckets)
            {
                values.Add(new()
                {
                    GroupKey = bucket.Key.ToString(),
                    DocCount = bucket.DocCount,
                    DocCountErrorUpperBound = bucket.DocCountErrorUpperBound
                });
            }

            return values;
        }
        
        private static List<PaginationGroup> BuildGroupFromNestAggregate(AggregateDictionary aggs, string gName)
        {
            // The nested aggregate is itself an aggregate dictionary, so its keys are
            // sub-aggregation names and each one is read as a terms aggregation.
            var nestedGroup = aggs.Nested(gName);

            var values = new List<PaginationGroup>();
            foreach (var bucket in nestedGroup.Keys)
            {
                values.Add(new()
                {
                    GroupName = bucket,
                    GroupCounts = BuildGroupFromAggregate(nestedGroup, bucket)
                });
            }

            return values;
        }
    }
}
