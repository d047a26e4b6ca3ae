/*
 * Fills the search fields shared by news content nodes. After the generic node converter runs, it
 * adds parent, deletion, image, path, SEO, publish-window, page-content, order and type
 * properties. Most values come from the entity and some from its metadata object. It also sets the
 * owner from the creator's id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices.Node.Converter
{
    public class NewsContentBasePropertyBuilder : NodeBaseDocumentConverter<NodeEntity>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="searchDocumentBuilder"></param>
        /// <param name="searchObjectGetterService"></param>
        public NewsContentBasePropertyBuilder(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeEntity> searchObjectGetterService)
            : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }

        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel doc, NodeEntity item)
        {
            var itemProperties = item.MetadataObj;

            await base.BuildAdditionProperties(doc, item); 
            
            // ParentIds holds just the one direct parent as a string; for a root node, ParentIds
            // stays as the base converter left it.
            if (item.ParentId != null)
            {
                doc.ParentIds = new List<string>() { item.ParentId.ToString() };
            }
            
            // IsSearchable mirrors IsPublish, so unpublished content is stored as not searchable.
            TryAddProps(doc.AdditionProperties, "IsSearchable", item.IsPublish);

            TryAddProps(doc.AdditionProperties, "IsDeleted", item.IsDeleted);

            TryAddProps(doc.AdditionProperties, "ImageUrl", item.ImageUrl);
            // ParentId is also stored as its own property alongside ParentIds.
            TryAddProps(doc.AdditionProperties, "ParentId", item.ParentId);

            TryAddProps(doc.AdditionProperties, "CompletePath", item.CompletePath);
            TryAddProps(doc.AdditionProperties, "CompleteCode", item.CompleteCode);
            TryAddProps(doc.AdditionProperties, "CompleteName", item.CompleteName);

            itemProperties.TryGetMetaFieldValue("SeoTitle", out var seoTitle);
            TryAddProps(doc.AdditionProperties, "SeoTitle", seoTitle);

            // SeoUri reuses the node Code rather than a metadata value.
            TryAddProps(doc.AdditionProperties, "SeoUri", item.Code);

            itemProperties.TryGetMetaFieldValue("SeoDescription", out var seoDescription);
            TryAddProps(doc.AdditionProperties, "SeoDescription", seoDescription);

            itemProperties.TryGetMetaFieldValue("SeoKeywords", out var seoKeywords);
            TryAddProps(doc.AdditionProperties, "SeoKeywords", seoKeywords);

            TryAddProps(doc.AdditionProperties, "IsPublish", item.IsPublish);

            // The three publish dates are passed as entity values, and a null date goes to
            // TryAddProps unchanged.
            TryAddProps(doc.AdditionProperties, "PublishStartDate", item.PublishStartDate);
            TryAddProps(doc.AdditionProperties, "PublishOnDate", item.PublishOnDate);
            TryAddProps(doc.AdditionProperties, "PublishEndDate", item.PublishEndDate);

            // Page-content fields are read from metadata by name, so they depend on the node's
            // metadata holding those exact field names.
            itemProperties.TryGetMetaFieldValue("PageContentId", out var pageContentId);
            TryAddProps(doc.AdditionProperties, "PageContentId", pageContentId);

            itemProperties.TryGetMetaFieldValue("PageContentCode", out var pageContentCode);
            TryAddProps(doc.AdditionProperties, "PageContentCode", pageContentCode);

            itemProperties.TryGetMetaFieldValue("PageContentName", out var pageContentName);
            TryAddProps(doc.AdditionProperties, "PageContentName", pageContentName);

            itemProperties.TryGetMetaFieldValue("PageContentUri", out var pageContentUrl);
            TryAddProps(doc.AdditionProperties, "PageContentUri", pageContentUrl);

            itemProperties.TryGetMetaFieldValue("Order", out var order);
            // Order takes the entity SortOrder, the same source the category builder uses.
            TryAddProps(doc.AdditionProperties, "Order", item.SortOrder);
            TryAddProps(doc.AdditionProperties, "Type", item.Type);
            // OwnerId is null when no creator id is set, through the null-conditional call.
            doc.OwnerId = item.CreatedByUserId?.ToString();
        }
    }
}
