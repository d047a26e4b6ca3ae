// Stand-in for the maker's platform file management (GALREVAN.FileManagementService.*, GALREVAN.FileManagement.*,
// GALREVAN.Metadata.*), which is not to be had: nodes, their metadata and meta classes are kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Metadata.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Newtonsoft.Json;

namespace GALREVAN.FileManagementService.Entities
{
    public class LabelObj
    {
        public string ObjectCode { get; set; }
    }

    public class NodeEntity : IIdEntity, IApplicationEntity, ICodeEntity, IBaseEntity
    {
        public List<MetaField> MetadataObj { get; set; }
        public List<MetaField> MetadataContentObj { get; set; }
        /// <summary>The metadata content a node is given to carry, apart from its own <see cref="MetadataContentObj"/>.</summary>
        public List<MetaField> MetadataContent { get; set; }
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? ParentId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Type { get; set; }
        public string Description { get; set; }
        public string Content { get; set; }
        public string ImageUrl { get; set; }
        public string Status { get; set; }
        public StatusEnum StatusObj { get; set; }
        public int SortOrder { get; set; }
        public int c_left { get; set; }
        public int c_right { get; set; }
        public int c_level { get; set; }
        public bool IsSearchable { get; set; }
        public bool IsPublish { get; set; }
        public bool IsDeleted { get; set; }
        public string CompletePath { get; set; }
        public string CompleteCode { get; set; }
        public string CompleteName { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        public string WorkflowState { get; set; }
        public string WorkflowStatus { get; set; }
        public string RelatedRoleCode { get; set; }
        public List<LabelObj> LabelsObjs { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    public static class MetaFieldExtensions
    {
        public static string GetMetaFieldValue(this List<MetaField> fields, string fieldName)
            => fields?.FirstOrDefault(x => x.FieldName == fieldName)?.FieldValues;

        public static string GetMetaFieldValueTexts(this List<MetaField> fields, string fieldName)
            => fields?.FirstOrDefault(x => x.FieldName == fieldName)?.FieldValueTexts;

        public static bool TryGetMetaFieldValue(this List<MetaField> fields, string fieldName, out string value)
        {
            value = fields.GetMetaFieldValue(fieldName);
            return value != null;
        }

        public static void SetMetaFieldValue(this List<MetaField> fields, string fieldName, string fieldValues, string fieldValueTexts, MetafieldTypeEnum fieldType)
        {
            var field = fields.FirstOrDefault(x => x.FieldName == fieldName);
            if (field == null)
            {
                fields.Add(field = new MetaField { Id = Guid.NewGuid(), FieldName = fieldName, FieldType = fieldType });
            }
            field.FieldValues = fieldValues;
            field.FieldValueTexts = fieldValueTexts;
        }

        public static List<MetaField> Clone(this List<MetaField> fields)
            => JsonConvert.DeserializeObject<List<MetaField>>(JsonConvert.SerializeObject(fields)) ?? new List<MetaField>();
    }
}

namespace GALREVAN.FileManagementService.Models
{
    public class NodeFullResponseModel : NodeEntity { }

    public class NodeQueryModel : PaginationRequest
    {
        public Guid? ParentId { get; set; }
    }

    public class FileSearchQueryModel : SearchDocumentQueryModel { }
}

namespace GALREVAN.Metadata.Business
{
    public interface IMetaClassRepository
    {
        Task<MetaClass> FindByCodeAsync(Guid applicationId, string code);
    }

    public class InMemoryMetaClassRepository : IMetaClassRepository
    {
        private readonly ConcurrentDictionary<(Guid, string), MetaClass> _metaClasses = new();

        public void Save(Guid applicationId, MetaClass metaClass) => _metaClasses[(applicationId, metaClass.Code)] = metaClass;

        public Task<MetaClass> FindByCodeAsync(Guid applicationId, string code)
            => Task.FromResult(code != null && _metaClasses.TryGetValue((applicationId, code), out var metaClass) ? metaClass : null);
    }
}

namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaClass
    {
        public string Code { get; set; }
        public List<MetaField> MetaFields { get; set; }
    }
}

namespace GALREVAN.Metadata.Models.Query
{
    public class MetadataCompare
    {
        public string FieldOperator { get; set; }
        public string FieldValues { get; set; }
    }

    public class MetadataFilter
    {
        public string FieldName { get; set; }
        public List<MetadataCompare> Compare { get; set; } = new();
    }

    public class MetadataQuery
    {
        public List<MetadataFilter> Filters { get; set; } = new();
    }
}

namespace GALREVAN.FileManagementService.Business.ModelFactories.Metadata
{
    public interface IMetadataFactory
    {
        List<MetadataEntity> Create(Guid applicationId, Guid nodeId, MetaClass metaClass, IEnumerable<MetaField> metaFields);
        Task<List<MetaField>> Create(Guid applicationId, string metaContentType, IEnumerable<MetadataEntity> metadataEntities);
    }

    /// <summary>Turns meta fields into typed metadata rows and back.</summary>
    public class MetadataFactory : IMetadataFactory
    {
        private static readonly string[] DateFormats = { "dd/MM/yyyy", "d/M/yyyy", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "o" };
        private readonly IMetaClassRepository _metaClassRepository;

        public MetadataFactory(IMetaClassRepository metaClassRepository) => _metaClassRepository = metaClassRepository;

        public virtual List<MetadataEntity> Create(Guid applicationId, Guid nodeId, MetaClass metaClass, IEnumerable<MetaField> metaFields)
            => metaFields?.Select(x => Create(applicationId, nodeId, x, true)).Where(x => x != null).ToList() ?? new List<MetadataEntity>();

        public virtual Task<List<MetaField>> Create(Guid applicationId, string metaContentType, IEnumerable<MetadataEntity> metadataEntities)
            => Task.FromResult(ConvertToMetaFields(metadataEntities));

        public virtual MetadataEntity Create(Guid applicationId, Guid nodeId, MetaField metaField, bool isNew)
            => metaField == null ? null : ConvertToMetadataEntity(applicationId, nodeId, metaField, isNew);

        protected virtual MetadataEntity ConvertToMetadataEntity(Guid applicationId, Guid nodeId, MetaField metaField, bool isNew) => new()
        {
            Id = isNew || metaField.Id == Guid.Empty ? Guid.NewGuid() : metaField.Id,
            ApplicationId = applicationId,
            NodeId = nodeId,
            MetaFieldName = metaField.FieldName,
            StringValue = metaField.FieldValues,
            FieldValueTexts = metaField.FieldValueTexts,
            FieldSelectionValues = metaField.FieldSelectionValues,
            FieldType = metaField.FieldType,
            SortOrder = metaField.SortOrder
        };

        protected virtual DateTime? FormatDateTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            return DateTime.TryParseExact(value.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        }

        protected virtual string GetFieldValues(MetadataEntity entity)
            => entity.StringValue
               ?? entity.DoubleValue?.ToString(CultureInfo.InvariantCulture)
               ?? entity.DateTimeValue?.ToString("o", CultureInfo.InvariantCulture)
               ?? entity.GuidValue?.ToString()
               ?? entity.BooleanValue?.ToString().ToLowerInvariant();

        protected virtual MetaField ConvertToMetaField(MetadataEntity entity) => new()
        {
            Id = entity.MetadataObj?.Id ?? entity.Id,
            FieldName = entity.MetaFieldName,
            DisplayName = entity.MetadataObj?.DisplayName,
            FieldValues = GetFieldValues(entity),
            FieldValueTexts = entity.FieldValueTexts,
            FieldSelectionValues = entity.FieldSelectionValues,
            FieldType = entity.FieldType,
            SortOrder = entity.SortOrder
        };

        protected virtual List<MetaField> ConvertToMetaFields(IEnumerable<MetadataEntity> entities)
            => (entities ?? Enumerable.Empty<MetadataEntity>()).Select(ConvertToMetaField).OrderBy(x => x.SortOrder).ThenBy(x => x.FieldName).ToList();
    }
}

namespace GALREVAN.FileManagementService.Business.Permissions
{
    /// <summary>Plain stand-in: the stand-in checks no permissions.</summary>
    public interface IPermissionValidatorResolver { }

    public class PermissionValidatorResolver : IPermissionValidatorResolver { }
}

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>Plain stand-ins for the file side of the platform, which the library does not use.</summary>
    public class FileSettings { }
    public interface IWorkContentService { }
    public class WorkContentService : IWorkContentService { }
    public interface IFileRepository { }
    public class FileRepository : IFileRepository { }
    public interface INodeEsQueryHepper { }
    public class NodeEsQueryHepper : INodeEsQueryHepper { }

    public interface INodeBeforeSavedInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity newNodeEntity, RequestUser actor);
    }

    public interface INodeAfterSavedInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }

    public interface INodeBeforeDeletedInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor);
    }

    public interface INodeAfterDeletedInterceptor
    {
        int Order { get; set; }
        Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor);
    }

    public interface INodeRepository
    {
        Task<NodeEntity> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query);
        Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid actorApplicationId);
        Task<NodeEntity> DeleteAsync(Guid applicationId, Guid id);
    }

    /// <summary>Nodes in memory; saving converts the metadata of a node whose type has a meta class.</summary>
    public class InMemoryNodeRepository : INodeRepository
    {
        private readonly ConcurrentDictionary<(Guid, Guid), string> _nodes = new();
        private readonly IMetaClassRepository _metaClassRepository;
        private readonly IMetadataFactory _metadataFactory;

        public InMemoryNodeRepository(IMetaClassRepository metaClassRepository, IMetadataFactory metadataFactory)
        {
            _metaClassRepository = metaClassRepository;
            _metadataFactory = metadataFactory;
        }

        public Task<NodeEntity> FindAsync(Guid applicationId, Guid id)
            => Task.FromResult(_nodes.TryGetValue((applicationId, id), out var json) ? JsonConvert.DeserializeObject<NodeEntity>(json) : null);

        public Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query)
        {
            var pageSize = query.PageSize.GetValueOrDefault(20);
            var nodes = _nodes.Where(x => x.Key.Item1 == applicationId)
                .Select(x => JsonConvert.DeserializeObject<NodeEntity>(x.Value))
                .Where(x => query.ParentId == null || x.ParentId == query.ParentId)
                .OrderBy(x => x.CreatedOnDate)
                .Skip((query.CurrentPage.GetValueOrDefault(1) - 1) * pageSize).Take(pageSize);
            return Task.FromResult(nodes.ToList().AsEnumerable());
        }

        public async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid actorApplicationId)
        {
            var metaClass = await _metaClassRepository.FindByCodeAsync(applicationId, node.Type);
            if (metaClass != null)
            {
                _metadataFactory.Create(applicationId, node.Id, metaClass, node.MetadataObj);
            }
            node.ApplicationId = applicationId;
            _nodes[(applicationId, node.Id)] = JsonConvert.SerializeObject(node);
            return await FindAsync(applicationId, node.Id);
        }

        public async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid id)
        {
            var node = await FindAsync(applicationId, id);
            _nodes.TryRemove((applicationId, id), out _);
            return node;
        }
    }

    public interface IMetadataService
    {
        Task AddAsync(Guid applicationId, Guid nodeId, List<MetadataEntity> metadataEntities, RequestUser actor);
        Task SaveAsync(Guid applicationId, Guid nodeId, bool replaceAll, List<MetadataEntity> metadataEntities, RequestUser actor);
    }

    /// <summary>A node's metadata rows in memory.</summary>
    public class MetadataService : IMetadataService
    {
        private readonly ConcurrentDictionary<Guid, List<MetadataEntity>> _rows = new();

        public List<MetadataEntity> GetRows(Guid nodeId) => _rows.TryGetValue(nodeId, out var rows) ? rows.ToList() : new List<MetadataEntity>();

        public Task AddAsync(Guid applicationId, Guid nodeId, List<MetadataEntity> metadataEntities, RequestUser actor)
        {
            var rows = GetRows(nodeId);
            rows.RemoveAll(x => metadataEntities.Any(y => y.MetaFieldName == x.MetaFieldName));
            rows.AddRange(metadataEntities);
            _rows[nodeId] = rows;
            return Task.CompletedTask;
        }

        public Task SaveAsync(Guid applicationId, Guid nodeId, bool replaceAll, List<MetadataEntity> metadataEntities, RequestUser actor)
            => replaceAll ? Task.FromResult(_rows[nodeId] = metadataEntities.ToList()) : AddAsync(applicationId, nodeId, metadataEntities, actor);
    }

    public interface INodeService
    {
        Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor);
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor);
        Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor);
        Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor);
        Task<NodeEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor);
        Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid id, RequestUser actor);
    }

    /// <summary>Saves nodes in the repository between their interceptors, in their Order.</summary>
    public class NodeService : INodeService
    {
        private readonly INodeRepository _nodeRepository;
        private readonly IEnumerable<INodeBeforeSavedInterceptor> _beforeSaved;
        private readonly IEnumerable<INodeAfterSavedInterceptor> _afterSaved;
        private readonly IEnumerable<INodeAfterDeletedInterceptor> _afterDeleted;
        private readonly IEnumerable<INodeBeforeDeletedInterceptor> _beforeDeleted;

        public NodeService(FileSettings fileSettings, INodeRepository nodeRepository, IWorkContentService workContentService, IFileRepository fileRepository,
            IPermissionValidatorResolver permissionValidatorResolver,
            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors, IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors, IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors)
        {
            _nodeRepository = nodeRepository;
            _beforeSaved = nodeBeforeSavedInterceptors.OrderBy(x => x.Order).ToList();
            _afterSaved = nodeAfterSavedInterceptors.OrderBy(x => x.Order).ToList();
            _afterDeleted = nodeAfterDeletedInterceptors.OrderBy(x => x.Order).ToList();
            _beforeDeleted = nodeBeforeDeletedInterceptors.OrderBy(x => x.Order).ToList();
        }

        public virtual async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor)
        {
            if (nodeEntity.Id == Guid.Empty) nodeEntity.Id = Guid.NewGuid();
            var oldNode = await _nodeRepository.FindAsync(applicationId, nodeEntity.Id);
            nodeEntity.CreatedOnDate = oldNode?.CreatedOnDate ?? DateTime.UtcNow;
            nodeEntity.CreatedByUserId = oldNode?.CreatedByUserId ?? actor?.UserId;
            nodeEntity.LastModifiedOnDate = DateTime.UtcNow;
            nodeEntity.LastModifiedByUserId = actor?.UserId;
            foreach (var interceptor in _beforeSaved)
                await interceptor.Intercept(applicationId, oldNode, nodeEntity, actor);
            var saved = await _nodeRepository.SaveAsync(applicationId, nodeEntity, actor?.ApplicationId ?? applicationId);
            foreach (var interceptor in _afterSaved)
                await interceptor.Intercept(applicationId, oldNode, saved, actor);
            return AutoMapperUtils.AutoMap<NodeEntity, NodeFullResponseModel>(saved);
        }

        public virtual async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor)
        {
            var results = new List<NodeFullResponseModel>();
            foreach (var node in nodes)
                results.Add(await SaveAsync(applicationId, node, false, createNewWorkContentVersion, actor));
            return results;
        }

        public virtual Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, RequestUser actor)
            => PatchUpdateInfoAsync(applicationId, nodes, false, actor);

        /// <summary>Overlays the given name and metadata on the stored nodes.</summary>
        public virtual async Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool createNewWorkContentVersion, RequestUser actor)
        {
            var results = new List<NodeFullResponseModel>();
            foreach (var node in nodes)
            {
                var stored = await _nodeRepository.FindAsync(applicationId, node.Id);
                if (stored == null) continue;
                stored.Name = node.Name ?? stored.Name;
                stored.MetadataObj = node.MetadataObj ?? stored.MetadataObj;
                stored.MetadataContentObj = node.MetadataContentObj ?? stored.MetadataContentObj;
                stored.LastModifiedOnDate = DateTime.UtcNow;
                stored.LastModifiedByUserId = actor?.UserId;
                results.Add(AutoMapperUtils.AutoMap<NodeEntity, NodeFullResponseModel>(
                    await _nodeRepository.SaveAsync(applicationId, stored, actor?.ApplicationId ?? applicationId)));
            }
            return results;
        }

        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            var node = await _nodeRepository.FindAsync(applicationId, id)
                       ?? throw new KeyNotFoundException($"Node {id} not found");
            foreach (var interceptor in _beforeDeleted)
                await interceptor.Intercept(applicationId, node, actor);
            await _nodeRepository.DeleteAsync(applicationId, id);
            foreach (var interceptor in _afterDeleted)
                await interceptor.Intercept(applicationId, node, actor);
            return node;
        }

        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid id, RequestUser actor)
        {
            var node = await _nodeRepository.FindAsync(applicationId, id);
            if (node == null || node.Type != type)
                throw new KeyNotFoundException($"Node {id} of type {type} not found");
            return await DeleteAsync(applicationId, id, actor);
        }
    }
}

namespace GALREVAN.FileManagementService.Business.SearchServices
{
    /// <summary>Loads an indexed node back from the repository.</summary>
    public class NodeGetterService : ISearchObjectGetterService<NodeEntity>
    {
        private readonly INodeRepository _nodeRepository;

        public NodeGetterService(INodeRepository nodeRepository) => _nodeRepository = nodeRepository;

        public Task<NodeEntity> FindSearchObjectAsync(string applicationId, string id)
            => _nodeRepository.FindAsync(Guid.Parse(applicationId), Guid.Parse(id));
    }

    /// <summary>A node's document: its id, application, name, type and parent, then the hooks.</summary>
    public class NodeBaseDocumentConverter<T> : DefaultSearchDocumentConverter<T> where T : NodeEntity
    {
        public NodeBaseDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder, ISearchObjectGetterService<T> searchObjectGetterService)
            : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }

        public override async Task<SearchDocumentResponseModel> ConvertFromObject(T item)
        {
            var document = SearchDocumentBuilder.Build(item);
            document.Title = item.Name;
            document.Code = item.Code;
            document.ObjectType = item.Type;
            document.Description = item.Description;
            document.Content = item.Content;
            document.ImageUrl = item.ImageUrl;
            document.SearchKeyword = string.Join(' ', new[] { item.Name, item.Code }.Where(x => !string.IsNullOrEmpty(x))).ToLowerInvariant();
            if (item.ParentId.HasValue) document.ParentIds = new List<string> { item.ParentId.ToString() };
            await BuildAdditionProperties(document, item);
            await BuildMetadataContent(document, item);
            return document;
        }

        protected override Task BuildAdditionProperties(SearchDocumentResponseModel document, T item)
        {
            TryAddProps(document.AdditionProperties, "ParentId", item.ParentId);
            TryAddProps(document.AdditionProperties, "Name", item.Name);
            TryAddProps(document.AdditionProperties, "CreatedOnDate", item.CreatedOnDate);
            TryAddProps(document.AdditionProperties, "LastModifiedOnDate", item.LastModifiedOnDate);
            return Task.CompletedTask;
        }
    }

    public class NodeSearchDocumentConverter : NodeBaseDocumentConverter<NodeEntity>, ISearchDocumentConverter<NodeEntity>
    {
        public NodeSearchDocumentConverter(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeEntity> searchObjectGetterService)
            : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }
    }
}

namespace GALREVAN.FileManagement.LoggingPlugins
{
    /// <summary>Tracks the message <see cref="BuildLoggingMsg"/> gives for each saved node.</summary>
    public class LoggingAfterNodeSavedInterceptor : INodeAfterSavedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; } = 99;

        public LoggingAfterNodeSavedInterceptor(ILoggingService loggingService) => _loggingService = loggingService;

        public Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
            => _loggingService.TrackEventAsync(applicationId, actor, "FileManagement", oldNodeEntity == null ? ActionEvent.CreateNode : ActionEvent.ModifyNode,
                nameof(NodeEntity), updatedNodeEntity.Id.ToString(), BuildLoggingMsg(oldNodeEntity, updatedNodeEntity));

        protected virtual string BuildLoggingMsg(NodeEntity oldEntity, NodeEntity newEntity)
            => $"{(oldEntity == null ? "CreateNode" : "ModifyNode")}[{newEntity.Name}]";
    }

    /// <summary>Tracks the message <see cref="BuildLoggingMsg"/> gives for each deleted node.</summary>
    public class LoggingAfterNodeDeletedInterceptor : INodeAfterDeletedInterceptor
    {
        private readonly ILoggingService _loggingService;
        public int Order { get; set; } = 99;

        public LoggingAfterNodeDeletedInterceptor(ILoggingService loggingService) => _loggingService = loggingService;

        public Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor)
            => _loggingService.TrackEventAsync(applicationId, actor, "FileManagement", ActionEvent.DeleteNode,
                nameof(NodeEntity), deletedNode.Id.ToString(), BuildLoggingMsg(deletedNode));

        protected virtual string BuildLoggingMsg(NodeEntity deletedNode) => $"DeleteNode[{deletedNode.Name}]";
    }
}
