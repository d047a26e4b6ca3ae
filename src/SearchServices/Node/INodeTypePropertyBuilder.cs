/*
 * Declares per-type builders that add addition properties and metadata content to a node's search
 * document, and a factory that gives the builder for a type string.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices.Node
{
    /// <summary>Builds the search properties of the node types it supports.</summary>
    public interface INodeTypePropertyBuilder
    {
        string SupportedType { get; }
        Task BuildAdditionProperties(SearchDocumentResponseModel document, NodeEntity entity);
        Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity entity);
    }

    public interface INodeTypePropertyBuilderFactory
    {
        INodeTypePropertyBuilder GetBuilder(string type);
    }
}
