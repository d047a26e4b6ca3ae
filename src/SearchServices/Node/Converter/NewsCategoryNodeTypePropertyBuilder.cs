/*
 * Builds search document fields for news-category nodes. BuildAdditionProperties runs the shared
 * news content builder first and then adds category fields such as tree bounds, code, name,
 * display name, detail and active flag. BuildMetadataContent merges the node's metadata lists into
 * one dictionary on the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices.Node.Converter
{
    public class NewsCategoryNodeTypePropertyBuilder : NewsContentBasePropertyBuilder, INodeTypePropertyBuilder
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="searchDocumentBuilder"></param>
        /// <param name="searchObjectGetterService"></param>
        public NewsCategoryNodeTypePropertyBuilder(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder,
            ISearchObjectGetterService<NodeEntity> searchObjectGetterService)
            : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }

        public string SupportedType => "news-category";

        /// <summary>
        /// This public method hides the protected base override rather than overriding it, so a
        /// call through a NodeBaseDocumentConverter reference runs only the base version.
        /// </summary>
        public async Task BuildAdditionProperties(SearchDocumentResponseModel doc, NodeEntity item)
        {
            var itemProperties = item.MetadataObj;

            // Runs NewsContentBasePropertyBuilder's override first, which already adds
            // IsSearchable, Order and ParentId; the same keys are passed again below, and
            // TryAddProps decides which value remains.
            await base.BuildAdditionProperties(doc, item);

            itemProperties.TryGetMetaFieldValue("SortOrder", out var sortOrder);
            TryAddProps(doc.AdditionProperties, "SortOrder", item.SortOrder);

            // Status is stored as its numeric value in string form, so an enum member with value 1
            // becomes "1".
            TryAddProps(doc.AdditionProperties, "StatusObj", ((int)item.StatusObj).ToString());
            TryAddProps(doc.AdditionProperties, "c_left", item.c_left);
            TryAddProps(doc.AdditionProperties, "c_right", item.c_right);
            TryAddProps(doc.AdditionProperties, "c_level", item.c_level);
            TryAddProps(doc.AdditionProperties, "Code", item.Code);
            TryAddProps(doc.AdditionProperties, "Name", item.Name);

            itemProperties.TryGetMetaFieldValue("DisplayName", out var displayName);
            TryAddProps(doc.AdditionProperties, "DisplayName", displayName);

            itemProperties.TryGetMetaFieldValue("Detail", out var value);
            TryAddProps(doc.AdditionProperties, "Detail", value);


            TryAddProps(doc.AdditionProperties, "Description", item.Description);
            itemProperties.TryGetMetaFieldValue("IsActive", out var isActive);
            TryAddProps(doc.AdditionProperties, "IsActive", isActive);

            itemProperties.TryGetMetaFieldValue("Order", out var @order);
            TryAddProps(doc.AdditionProperties, "Order", item.SortOrder);
            TryAddProps(doc.AdditionProperties, "IsSearchable", item.IsSearchable);

            // A root node gets Guid.Empty, added directly under the key that ElasticUtils.BuildKey
            // builds, so the document holds a ParentId value rather than none.
            if (item.ParentId != null)
            {
                TryAddProps(doc.AdditionProperties, "ParentId", item.ParentId);
            }
            else
            {
                var key = ElasticUtils.BuildKey("ParentId");
                doc.AdditionProperties.Add(key, Guid.Empty);
            }
        }

        public async Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity entity)
        {
            // Content metadata is added before general metadata, both keyed by field name;
            // Dictionary.Add throws on a field name that appears twice, including a second
            // TypeSysParam.
            var metadata = new Dictionary<string, object>();

            // Matches only when the entity implements the interface and its list is non-null and
            // non-empty.
            if (entity is IMetadataContentObjs { MetadataContentObjs: { } } metadataContentEntity &&
                metadataContentEntity.MetadataContentObjs.Any())
            {
                foreach (var contentValue in metadataContentEntity.MetadataContentObjs)
                {
                    metadata.Add(contentValue.FieldName, contentValue.FieldValues);
                }
            }

            if (entity is IMetadataObjs { MetadataObjs: { } } metadataEntity && metadataEntity.MetadataObjs.Any())
            {
                foreach (var metadataValue in metadataEntity.MetadataObjs)
                {
                    metadata.Add(metadataValue.FieldName, metadataValue.FieldValues);
                }
            }

            // TypeSysParam comes from the first matching entry, and a null value is stored as an
            // empty string.
            if (entity.MetadataContentObj != null && entity.MetadataContentObj.Count > 0)
            {
                var typeSysParam = entity.MetadataContentObj.FirstOrDefault(x => x.FieldName == "TypeSysParam");
                if (typeSysParam != null)
                {
                    metadata.Add("TypeSysParam", typeSysParam.FieldValues ?? string.Empty);
                }
            }

            document.Metadata = metadata;

            // Task.Delay(0) returns a completed task, so the method finishes synchronously while
            // keeping its async signature.
            await Task.Delay(0);
        }
    }
}
