/*
 * Searches indexed documents for one application and turns each hit into a node model. The node
 * overload of FilterAsync first calls FilterSearchDocumentAsync, which is inherited from the
 * Elasticsearch base service. It then maps every returned document to a NodeFullResponseModel and
 * wraps the list with the paging figures of the original result.
 */
using GALREVAN.SearchService.Business;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Common;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business
{
    public class LibrarySearchService : ESSearchService, ILibrarySearchService
    {
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        public LibrarySearchService(IElasticSearchSettingResolver searchServiceSettingsResolver, IElasticClientBuilder elasticClientBuilder, IEsQueryHelper esQueryHelper,
    ILogger<ESSearchService> logger) : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
        {
            // Assigned in the body, after the base constructor has run, and kept for the life of
            // this instance.
            sizeAggs = 999; // Large aggregation size for Library
            this._searchSettingResolver = searchServiceSettingsResolver;
        }

        /// <summary>The matched nodes, with the metadata their documents keep.</summary>
        public async Task<Pagination<NodeFullResponseModel>> FilterAsync(Guid applicationId, FileSearchQueryModel model, bool getAncestors)
        {
            var result = await FilterSearchDocumentAsync(applicationId, model);
            // Guid.Parse throws if a document id is not a GUID; the parent is the first entry of
            // ParentIds, and is null when that list is missing or empty or its first entry is not
            // a GUID.
            var nodes = result.Content.Select(document => new NodeFullResponseModel
            {
                Id = Guid.Parse(document.Id),
                ApplicationId = applicationId,
                Name = document.Title,
                Type = document.ObjectType,
                ParentId = Guid.TryParse(document.ParentIds?.FirstOrDefault(), out var parentId) ? parentId : null,
                MetadataObj = JToken.FromObject(document.Metadata.GetValueOrDefault("MetadataObj") ?? new List<MetaField>()).ToObject<List<MetaField>>(),
                MetadataContentObj = JToken.FromObject(document.Metadata.GetValueOrDefault("MetadataContentObj") ?? new List<MetaField>()).ToObject<List<MetaField>>()
            }).ToList();

            // Totals and paging come from the search result, so the count covers all matches, not
            // only the nodes on this page.
            return new Pagination<NodeFullResponseModel>(nodes, result.TotalRecords, result.CurrentPage, result.PageSize);
        }
    }
}
