/*
 * After a node is saved, queues a background job that pushes the saved node's name and selected
 * metadata down to its child nodes. Intercept only enqueues the job with Hangfire, so the save
 * does not wait for it. UpdateNodeMetadata runs later with the node entities and actor captured at
 * save time. For each child it first updates the child's own properties, then writes two metadata
 * sets through the metadata service, and only then saves the child through the node repository.
 */
using Hangfire;
using Newtonsoft.Json;
using Serilog;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.SLibrary.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Interceptors
{
    public class UpdateVariantAfterChangeFilenetRecordInterceptor : INodeAfterSavedInterceptor
    {
        private readonly IMetadataService _metadataService;
        private readonly INodeRepository _nodeRepository;
        public int Order { get; set; } = 1;

        public UpdateVariantAfterChangeFilenetRecordInterceptor(IMetadataService metadataService, INodeRepository nodeRepository)
        {
            _metadataService = metadataService;
            _nodeRepository = nodeRepository;
        }

        public async Task UpdateNodeMetadata(Guid applicationId, NodeEntity oldNodeEntity,
            NodeEntity updatedNodeEntity, RequestUser actor)
        {
            // Children are found by a ParentId equal to the saved node's id, requesting page 1
            // with a page size of 999.
            var nodes = await _nodeRepository.ListAllAsync(applicationId, new NodeQueryModel
            {
                ParentId = updatedNodeEntity.Id,
                CurrentPage = 1,
                PageSize = 999
            });
            foreach (var node in nodes)
            {
                // The child takes the parent's name and its RecordCollectionExtraId select value
                // and texts. After that, MetadataContent is replaced with the parent's content
                // object.
                node.Name = updatedNodeEntity.Name;
                node.MetadataObj
                    .SetMetaFieldValue("RecordCollectionExtraId",
                        updatedNodeEntity.MetadataObj?.GetMetaFieldValue("RecordCollectionExtraId"),
                        updatedNodeEntity.MetadataObj?.GetMetaFieldValueTexts("RecordCollectionExtraId"),
                        MetafieldTypeEnum.Select_option);
                node.MetadataContent = updatedNodeEntity.MetadataContentObj;

                // Copies the parent's selection values for RecordCollectionExtraId onto the
                // child's entry of the same name, but only when the parent has that entry.
                var oldItemRef = node?.MetadataObj
                    ?.FirstOrDefault(x => x.FieldName == "RecordCollectionExtraId");
                var newItemRef = updatedNodeEntity.MetadataObj
                    ?.FirstOrDefault(x => x.FieldName == "RecordCollectionExtraId");
                if (newItemRef != null)
                {
                    oldItemRef.FieldSelectionValues = newItemRef.FieldSelectionValues;
                }

                // Every field in the child's MetadataObj is sent as a new metadata record with a
                // fresh id and the select-option type, whatever the field's own type.
                var metafieldIdentities = node.MetadataObj?.Select(metaField => new MetadataEntity
                {
                    Id = Guid.NewGuid(),
                    MetaFieldName = metaField.FieldName,
                    StringValue = metaField.FieldValues,
                    FieldValueTexts = metaField.FieldValueTexts,
                    FieldType = MetafieldTypeEnum.Select_option,
                    FieldSelectionValues = metaField.FieldSelectionValues
                }).ToList();
                await _metadataService.AddAsync(applicationId, node.Id, metafieldIdentities, actor);

                // For these field names the parent's value wins. The child's value is kept only
                // where the parent has no such field, and a name that neither has is skipped. Each
                // entry keeps the id of whichever field it came from.
                var propertiesNeedMerged = new List<string>
                {
                    "082b",
                    "100a",
                    "082a",
                    "260c",
                    "260b",
                    "245a",
                    "245b",
                    "246a",
                    "245n",
                    "245p"
                };

                var metafieldIdentitiesPatch = new List<MetadataEntity>();
                foreach (var fieldName in propertiesNeedMerged)
                {
                    var oldMetaField =
                        node?.MetadataContentObj?.FirstOrDefault(x => x.FieldName == fieldName);
                    var metaField =
                        updatedNodeEntity.MetadataContentObj?.FirstOrDefault(x => x.FieldName == fieldName);

                    if (metaField != null)
                    {
                        metafieldIdentitiesPatch.Add(new MetadataEntity
                        {
                            Id = metaField.Id,
                            MetaFieldName = metaField.FieldName,
                            StringValue = metaField.FieldValues,
                            FieldValueTexts = metaField.FieldValueTexts,
                            FieldType = metaField.FieldType,
                            FieldSelectionValues = metaField.FieldSelectionValues,
                        });
                    }

                    else if (oldMetaField != null)
                    {
                        metafieldIdentitiesPatch.Add(new MetadataEntity
                        {
                            Id = oldMetaField.Id,
                            MetaFieldName = oldMetaField.FieldName,
                            StringValue = oldMetaField.FieldValues,
                            FieldValueTexts = oldMetaField.FieldValueTexts,
                            FieldType = oldMetaField.FieldType,
                            FieldSelectionValues = oldMetaField.FieldSelectionValues,
                        });
                    }
                }

                #region Merge available metafields

                // Fields of the child outside the merge list are carried into the patch unchanged,
                // so the patch covers the merged names plus every other child content field.
                if (node?.MetadataContentObj != null)
                {
                    foreach (var meta in node.MetadataContentObj)
                    {
                        if (!propertiesNeedMerged.Contains(meta.FieldName))
                        {
                            metafieldIdentitiesPatch.Add(new()
                            {
                                Id = meta.Id,
                                MetaFieldName = meta.FieldName,
                                StringValue = meta.FieldValues,
                                FieldValueTexts = meta.FieldValueTexts,
                                FieldType = meta.FieldType,
                                FieldSelectionValues = meta.FieldSelectionValues,
                            });
                        }
                    }
                }

                #endregion

                // The metadata patch is saved before the node itself; the node save passes the
                // actor's application id as its last argument.
                await _metadataService.SaveAsync(applicationId, node.Id, true,
                    metafieldIdentitiesPatch, actor);
                await _nodeRepository.SaveAsync(applicationId, node, actor.ApplicationId);
            }
        }

        public async Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity,
            RequestUser actor)
        {
            // Hangfire records the call and its arguments and runs it later, so the interceptor
            // returns before any child is touched.
            BackgroundJob.Enqueue(() => UpdateNodeMetadata(applicationId, oldNodeEntity, updatedNodeEntity, actor));
        }
    }
}
