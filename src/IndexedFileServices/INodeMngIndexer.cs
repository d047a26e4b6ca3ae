/*
 * Indexes file-management nodes. Each node is stamped with the application id and turned into a
 * search document by the injected converter, and all non-null documents go to the search service
 * in one call. Removal deletes a node's document by its id.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.SLibrary.Business.IndexedFileServices
{
    public interface INodeMngIndexer
    {
        Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes);
        Task DeleteIndexedNode(Guid applicationId, NodeEntity node);
    }

    /// <summary>Indexes nodes through the registered node converter, and takes them out of the index.</summary>
    public class NodeMngIndexer : INodeMngIndexer
    {
        private readonly ISearchService _searchService;
        private readonly ISearchDocumentConverter<NodeEntity> _searchDocumentConverter;

        public NodeMngIndexer(ISearchService searchService, ISearchDocumentConverter<NodeEntity> searchDocumentConverter)
        {
            _searchService = searchService;
            _searchDocumentConverter = searchDocumentConverter;
        }

        public async Task IndexNodes(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            var documents = new List<GALREVAN.SearchService.Entities.SearchDocumentResponseModel>();
            foreach (var node in nodes)
            {
                // This is set before conversion so that the converter sees the application the
                // node is indexed under; it also changes the caller's node object.
                node.ApplicationId = applicationId;
                documents.Add(await _searchDocumentConverter.ConvertFromObject(node));
            }

            await _searchService.IndexAsync(documents.Where(x => x != null).ToList());
        }

        public async Task DeleteIndexedNode(Guid applicationId, NodeEntity node)
        {
            // A null node is ignored rather than failing.
            if (node != null)
            {
                await _searchService.DeleteAsync(applicationId.ToString(), node.Id.ToString());
            }
        }
    }
}
