/*
 * Search document converter for nodes that hands both property building and metadata building to a
 * builder chosen by the entity's Type. On each call it asks the injected factory for a builder,
 * then delegates, leaving the rest of the conversion to the inherited NodeSearchDocumentConverter.
 */
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices.Node.Converter
{
    public class LibraryNodeSearchDocumentConverter : NodeSearchDocumentConverter, ISearchDocumentConverter<NodeEntity>
    {
        /// <summary>
        /// The factory is asked on every call, so the builder always follows the entity's current
        /// Type.
        /// </summary>
        private readonly INodeTypePropertyBuilderFactory _propertyBuilderFactory;

        public LibraryNodeSearchDocumentConverter(INodeTypePropertyBuilderFactory nodeTypePropertyBuilderFactory, ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _propertyBuilderFactory = nodeTypePropertyBuilderFactory;
        }

        /// <summary>
        /// The factory result is used without a null check.
        /// </summary>
        protected override async Task BuildAdditionProperties(GALREVAN.SearchService.Entities.SearchDocumentResponseModel document, NodeEntity entity)
        {
            await _propertyBuilderFactory.GetBuilder(entity.Type).BuildAdditionProperties(document, entity);
        }

        /// <summary>
        /// Uses the same type-based lookup as BuildAdditionProperties.
        /// </summary>
        protected override async Task BuildMetadataContent(GALREVAN.SearchService.Entities.SearchDocumentResponseModel document, NodeEntity entity)
        {
            await _propertyBuilderFactory.GetBuilder(entity.Type).BuildMetadataContent(document, entity);
        }
    }
}
