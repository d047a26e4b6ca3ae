/*
 * Base search document for library tree nodes, holding identity, parent link, soft-delete flag,
 * naming, path, ordering, metadata fields, status and image, each exposed through the framework
 * entity interfaces it implements.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business.Model
{
    public class LibraryNodeSearchDocument : BaseEntity, IIdEntity, ISoftDelete, ITitleEntity, IImageEntity, ICompletePathEntity, IOrderEntity, IStatusObjectEntity
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public bool IsDeleted { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public string CompletePath { get; set; }
        /// <summary>
        /// Order is nullable, so a node with no position carries no value rather than zero.
        /// </summary>
        public int? Order { get; set; }
        public List<MetaField> MetaFields { get; set; }
        public StatusEnum StatusObj { get; set; }
        public string ImageUrl { get; set; }
    }
}
