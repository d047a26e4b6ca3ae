/*
 * Keeps the search index in step with node changes by wrapping each save, patch and delete of the
 * base node service. Each override awaits the base operation first, then maps the returned
 * response models back to node entities and hands them to the indexer, or asks the indexer to drop
 * the deleted node. Because indexing runs only after the base call returns, an exception from the
 * base skips indexing, while an indexing failure is raised after the stored change has already
 * been made. Callers get the base results unchanged.
 */
using Elasticsearch.Net;
using Nest;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.IndexedFileServices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business
{
    /// <summary>
    /// Inherits the persistence, permission and interceptor behaviour of NodeService and adds only
    /// the index updates that follow each write.
    /// </summary>
    public class DbIndexNodeExtendService : NodeService, INodeService
    {
        /// <summary>
        /// The only collaborator the overrides below call; every write path ends with a call to it.
        /// </summary>
        private readonly INodeMngIndexer _nodeMngIndexer;
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly IEsQueryHelper _esQueryHelper;
        private readonly INodeEsQueryHepper _nodeEsQueryHepper;

        public DbIndexNodeExtendService(FileSettings fileSettings,
            INodeRepository nodeRepository,
            IWorkContentService workContentService,
            IFileRepository fileRepository,
            IPermissionValidatorResolver permissionValidatorResolver,
            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
            IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors,
            INodeMngIndexer nodeMngIndexer,
            IElasticSearchSettingResolver searchSettingResolver,
            IEsQueryHelper esQueryHelper,
            INodeEsQueryHepper nodeEsQueryHepper) : base(fileSettings, nodeRepository, workContentService, fileRepository, permissionValidatorResolver, nodeBeforeSavedInterceptors, nodeAfterSavedInterceptors, nodeAfterDeletedInterceptors, nodeBeforeDeletedInterceptors)
        {
            _nodeMngIndexer = nodeMngIndexer;
            _searchSettingResolver = searchSettingResolver;
            _esQueryHelper = esQueryHelper;
            _nodeEsQueryHepper = nodeEsQueryHepper;
        }

        /// <summary>
        /// Indexes what the base save returned rather than the caller's nodeEntity, so the index
        /// receives the stored state as the save reports it.
        /// </summary>
        public override async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor)
        {
            var result = await base.SaveAsync(applicationId, nodeEntity, getAncestors, createNewWorkContentVersion, actor);

            // The indexer takes NodeEntity, so the response model is mapped back to that type
            // before indexing.
            var savedNode = AutoMapperUtils.AutoMap<NodeFullResponseModel, NodeEntity>(result);

            // A single node is wrapped in a one-element array so it goes through the same batch
            // indexing call as the list overloads.
            await _nodeMngIndexer.IndexNodes(applicationId, new[] { savedNode });

            return result;
        }

        public override async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor)
        {
            var result = await base.SaveAsync(applicationId, nodes, createNewWorkContentVersion, actor);

            // Materialising once means the same list is both mapped for indexing and returned; a
            // lazily evaluated sequence could otherwise be enumerated twice and run its work
            // twice.
            var nodeResults = result.ToList();

            var nodeEntities = AutoMapperUtils.AutoMap<NodeFullResponseModel, NodeEntity>(nodeResults);

            await _nodeMngIndexer.IndexNodes(applicationId, nodeEntities);

            return nodeResults;
        }

        /// <summary>
        /// Follows the same save-then-index order as the batch SaveAsync, but with the base
        /// partial-update behaviour.
        /// </summary>
        public override async Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor)
        {
            var result = await base.PatchUpdateInfoAsync(applicationId, nodes, createNewWorkContentVersion, actor);

            var nodeResults = result.ToList();

            var nodeEntities = AutoMapperUtils.AutoMap<NodeFullResponseModel, NodeEntity>(nodeResults);

            await _nodeMngIndexer.IndexNodes(applicationId, nodeEntities);

            return nodeResults;
        }

        /// <summary>
        /// The entity returned by the base delete is what the indexer uses to find the document to
        /// remove.
        /// </summary>
        public override async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            var node = await base.DeleteAsync(applicationId, id, actor);

            await _nodeMngIndexer.DeleteIndexedNode(applicationId, node);

            return node;
        }

        /// <summary>
        /// Type-qualified overload with the same order: base delete first, index removal second.
        /// </summary>
        public override async Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid id, RequestUser actor)
        {
            var node = await base.DeleteAsync(applicationId, type, id, actor);

            await _nodeMngIndexer.DeleteIndexedNode(applicationId, node);

            return node;
        }
    }
}
