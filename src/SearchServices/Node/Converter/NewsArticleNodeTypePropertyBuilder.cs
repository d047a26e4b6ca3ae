/*
 * Fills the extra search fields of a SearchDocumentResponseModel from a news-article NodeEntity.
 * BuildAdditionProperties first runs the base builder, then reads doc.AdditionProperties and
 * passes each value to TryAddProps. Most values come from the entity's metadata, one named field
 * at a time, stored under a key with the same name. A few are converted on the way: HTML is
 * stripped from the title, subtitle and lead, two fields are parsed into enums, two into booleans,
 * and the author list is read from JSON. The parent id, content, workflow state, status and labels
 * come from the entity itself rather than from metadata.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.NewsMng.Business;
using GALREVAN.Portal.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Newtonsoft.Json;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Portal.Common.Enums.Articles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.NewsMng.Business.Helpers;
using GALREVAN.ProjectManagement.Entities.Enums;

namespace GALREVAN.SLibrary.Business.SearchServices.Node.Converter
{
    /// <summary>
    /// Adds the news-article fields on top of whatever NewsContentBasePropertyBuilder writes.
    /// </summary>
    public class NewsArticleNodeTypePropertyBuilder : NewsContentBasePropertyBuilder, INodeTypePropertyBuilder
    {
        /// <summary>
        /// Repository used near the end of BuildAdditionProperties to look up the article's
        /// category relations.
        /// </summary>
        private readonly IArticleCategoryRelationRepository _articleCategoryRelationRepository;
        /// <summary>
        /// The document builder and object getter are only passed on to the base class; this class
        /// keeps just the category-relation repository.
        /// </summary>
        public NewsArticleNodeTypePropertyBuilder(
            IArticleCategoryRelationRepository articleCategoryRelationRepository,
            ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder,
            ISearchObjectGetterService<NodeEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _articleCategoryRelationRepository = articleCategoryRelationRepository;
        }
        /// <summary>
        /// The fixed type string this builder reports through INodeTypePropertyBuilder.
        /// </summary>
        public string SupportedType => "news-article";

        /// <summary>
        /// The base call must run before props is read, so props refers to the AdditionProperties
        /// the base step leaves on the document. Every later step adds to that same collection.
        /// </summary>
        public async Task BuildAdditionProperties(SearchDocumentResponseModel doc, NodeEntity item)
        {
            var itemProperties = item.MetadataObj;
            await base.BuildAdditionProperties(doc, item);
            var props = doc.AdditionProperties;

            // ParentIds is only replaced when the entity has a parent, and it then holds exactly
            // one id. For example, ParentId 42 gives ParentIds ["42"]. Without a parent, this
            // method leaves ParentIds as the base step set it.
            if (item.ParentId.HasValue)
            {
                doc.ParentIds = new List<string> { item.ParentId.ToString() };
            }

            // Title is built from the entity's Name rather than from metadata. A null or empty
            // Name gives an empty string and is never passed to StripHtml.
            TryAddProps(props, "Title", !string.IsNullOrEmpty(item.Name) ? NewsHelper.StripHtml(item.Name) : string.Empty);

            itemProperties.TryGetMetaFieldValue("StorylineType", out string? storylineType);
            TryAddProps(props, "StorylineType", storylineType);

            itemProperties.TryGetMetaFieldValue("StorylineTypeName", out string? storylineTypeName);
            TryAddProps(props, "StorylineTypeName", storylineTypeName);

            itemProperties.TryGetMetaFieldValue("TitleWithoutVietnameseCharacter", out string? titleWithoutVietnameseCharacter);
            TryAddProps(props, "TitleWithoutVietnameseCharacter", titleWithoutVietnameseCharacter);

            itemProperties.TryGetMetaFieldValue("SubTitle", out string? subTitle);
            // Unlike Title, SubTitle and Lead are passed to StripHtml without an emptiness check.
            TryAddProps(props, "SubTitle", NewsHelper.StripHtml(subTitle));

            itemProperties.TryGetMetaFieldValue("Lead", out string? lead);
            TryAddProps(props, "Lead", NewsHelper.StripHtml(lead));

            itemProperties.TryGetMetaFieldValue("ImageTitle", out string? imageTitle);
            TryAddProps(props, "ImageTitle", imageTitle);

            itemProperties.TryGetMetaFieldValue("ImageTitleWithoutVietnameseCharacter", out string? imageTitleWithoutVietnameseCharacter);
            TryAddProps(props, "ImageTitleWithoutVietnameseCharacter", imageTitleWithoutVietnameseCharacter);

            itemProperties.TryGetMetaFieldValue("ImageTitleDescription", out string? imageTitleDescription);
            TryAddProps(props, "ImageTitleDescription", imageTitleDescription);

            // The full body goes into the document's own Content field, not into the additional
            // properties.
            doc.Content = item.Content;

            itemProperties.TryGetMetaFieldValue("ContentTypeObj", out string? contentTypeObj);
            // Enum.Parse needs the stored text to be an ArticleContentType member name or a
            // numeric value, with case sensitivity, otherwise it throws. A stored "2" parses to
            // whichever member has value 2, even if none is defined.
            TryAddProps(props, "ContentTypeObj", (ArticleContentType)Enum.Parse(typeof(ArticleContentType), contentTypeObj));

            itemProperties.TryGetMetaFieldValue("IsLiveShow", out string? isLiveShow);
            TryAddProps(props, "IsLiveShow", isLiveShow);

            itemProperties.TryGetMetaFieldValue("HasImage", out string? hasImage);
            TryAddProps(props, "HasImage", hasImage);

            itemProperties.TryGetMetaFieldValue("HasVideo", out string? hasVideo);
            TryAddProps(props, "HasVideo", hasVideo);

            itemProperties.TryGetMetaFieldValue("HasTimer", out string? hasTimer);
            TryAddProps(props, "HasTimer", hasTimer);

            itemProperties.TryGetMetaFieldValue("HasAttachment", out string? hasAttachment);
            TryAddProps(props, "HasAttachment", hasAttachment);

            itemProperties.TryGetMetaFieldValue("HasAudio", out string? hasAudio);
            TryAddProps(props, "HasAudio", hasAudio);

            itemProperties.TryGetMetaFieldValue("Audio", out string? audio);
            TryAddProps(props, "Audio", audio);

            itemProperties.TryGetMetaFieldValue("NumberOfLike", out string? numberOfLike);
            TryAddProps(props, "NumberOfLike", numberOfLike);

            itemProperties.TryGetMetaFieldValue("NumberOfComment", out string? numberOfComment);
            TryAddProps(props, "NumberOfComment", numberOfComment);

            itemProperties.TryGetMetaFieldValue("NumberOfVisited", out string? numberOfVisited);
            TryAddProps(props, "NumberOfVisited", numberOfVisited);

            itemProperties.TryGetMetaFieldValue("NumberOfDownload", out string? numberOfDownload);
            TryAddProps(props, "NumberOfDownload", numberOfDownload);

            itemProperties.TryGetMetaFieldValue("CommentAllowed", out string? commentAllowed);
            TryAddProps(props, "CommentAllowed", commentAllowed);

            itemProperties.TryGetMetaFieldValue("ReviewAllowed", out string? reviewAllowed);
            TryAddProps(props, "ReviewAllowed", reviewAllowed);

            itemProperties.TryGetMetaFieldValue("Authors", out string? authorsJson);
            // Authors are only added when the stored JSON has non-whitespace text, so an article
            // without authors gets neither Authors nor AuthorIds from this step.
            if (!string.IsNullOrWhiteSpace(authorsJson))
            {
                // The JSON must be an array of Author objects. For example, two authors with
                // UserId 5 and 9 give an Authors list of two entries and AuthorIds [5, 9], in the
                // same order.
                var authorList = JsonConvert.DeserializeObject<List<Author>>(authorsJson);
                TryAddProps(props, "Authors", authorList);
                TryAddProps(props, "AuthorIds", authorList.Select(x => x.UserId).ToList());
            }

            itemProperties.TryGetMetaFieldValue("Source", out string? source);
            TryAddProps(props, "Source", source);

            itemProperties.TryGetMetaFieldValue("SourceUrl", out string? sourceUrl);
            TryAddProps(props, "SourceUrl", sourceUrl);

            itemProperties.TryGetMetaFieldValue("Language", out string? language);
            TryAddProps(props, "Language", language);

            itemProperties.TryGetMetaFieldValue("IsLocking", out string? isLocking);
            // Convert.ToBoolean turns null into false and parses "True" or "false" regardless of
            // case. Any other text, such as "1" or "yes", throws FormatException.
            TryAddProps(props, "IsLocking", Convert.ToBoolean(isLocking));

            itemProperties.TryGetMetaFieldValue("LockStatus", out string? lockStatus);
            TryAddProps(props, "LockStatus", lockStatus);

            itemProperties.TryGetMetaFieldValue("LastLockedByUserID", out string? lastLockedByUserId);
            TryAddProps(props, "LastLockedByUserID", lastLockedByUserId);

            itemProperties.TryGetMetaFieldValue("LastLockedOnDate", out string? lastLockedOnDate);
            TryAddProps(props, "LastLockedOnDate", lastLockedOnDate);

            itemProperties.TryGetMetaFieldValue("PageViews", out string? pageViews);
            TryAddProps(props, "PageViews", pageViews);

            itemProperties.TryGetMetaFieldValue("WordCount", out string? wordCount);
            TryAddProps(props, "WordCount", wordCount);

            itemProperties.TryGetMetaFieldValue("ImageCount", out string? imageCount);
            TryAddProps(props, "ImageCount", imageCount);

            itemProperties.TryGetMetaFieldValue("VideoCount", out string? videoCount);
            TryAddProps(props, "VideoCount", videoCount);

            itemProperties.TryGetMetaFieldValue("AlbumCount", out string? albumCount);
            TryAddProps(props, "AlbumCount", albumCount);

            itemProperties.TryGetMetaFieldValue("PlaylistCount", out string? playlistCount);
            TryAddProps(props, "PlaylistCount", playlistCount);

            itemProperties.TryGetMetaFieldValue("NumberOfMobileVisited", out string? numberOfMobileVisited);
            TryAddProps(props, "NumberOfMobileVisited", numberOfMobileVisited);

            // MainCategoryId is the same ParentId used for ParentIds above, but here it is kept as
            // the nullable value rather than a string list.
            TryAddProps(props, "MainCategoryId", item.ParentId);

            itemProperties.TryGetMetaFieldValue("MainCategoryAlias", out string? mainCategoryAlias);
            TryAddProps(props, "MainCategoryAlias", mainCategoryAlias);

            itemProperties.TryGetMetaFieldValue("MainCategoryName", out string? mainCategoryName);
            TryAddProps(props, "MainCategoryName", mainCategoryName);

            // A null WorkflowState is stored as an empty string, so the key always has a string
            // value.
            TryAddProps(props, "WorkflowState", item.WorkflowState ?? String.Empty);

            // WorkflowStateCode and WorkflowStateColor come from metadata, while WorkflowState
            // itself comes from the entity.
            itemProperties.TryGetMetaFieldValue("WorkflowStateCode", out string? workflowStateCode);
            TryAddProps(props, "WorkflowStateCode", workflowStateCode);
            itemProperties.TryGetMetaFieldValue("WorkflowStateColor", out string? workflowStateColor);
            TryAddProps(props, "WorkflowStateColor", workflowStateColor);

            itemProperties.TryGetMetaFieldValue("WorkflowStatus", out string? workflowStatus);
            TryAddProps(props, "WorkflowStatus", item.WorkflowStatus ?? String.Empty);

            itemProperties.TryGetMetaFieldValue("WorkflowCode", out string? workflowCode);
            TryAddProps(props, "WorkflowCode", workflowCode);

            itemProperties.TryGetMetaFieldValue("LastModifiedName", out string? lastModifiedName);
            TryAddProps(props, "LastModifiedName", lastModifiedName);

            itemProperties.TryGetMetaFieldValue("PublisherId", out string? publisherIdString);
            TryAddProps(props, "PublisherId", publisherIdString);

            itemProperties.TryGetMetaFieldValue("PublisherName", out string? publisherName);
            TryAddProps(props, "PublisherName", publisherName);


            itemProperties.TryGetMetaFieldValue("CreatedByUserName", out string? createdByUserName);
            TryAddProps(props, "CreatedByUserName", createdByUserName);

            itemProperties.TryGetMetaFieldValue("MigrationId", out string? migrationId);
            TryAddProps(props, "MigrationId", migrationId);

            itemProperties.TryGetMetaFieldValue("LayoutRenderType", out string? layoutRenderType);
            TryAddProps(props, "LayoutRenderType", layoutRenderType);

            itemProperties.TryGetMetaFieldValue("ConstraintCount", out string? constraintCount);
            TryAddProps(props, "ConstraintCount", constraintCount);

            itemProperties.TryGetMetaFieldValue("IsShowImageTopInPortalView", out string? isShowImageTopInPortalView);
            // Uses the same Convert.ToBoolean rules as IsLocking: a missing value becomes false
            // and text other than true or false throws.
            TryAddProps(props, "IsShowImageTopInPortalView", Convert.ToBoolean(isShowImageTopInPortalView));

            itemProperties.TryGetMetaFieldValue("Status", out string? status);
            TryAddProps(props, "Status", item.Status);

            itemProperties.TryGetMetaFieldValue("PriorityObj", out string? priorityObj);
            // Follows the same parsing rule as ContentTypeObj: the stored text must name a
            // PriorityEnums member or be a number, and the comparison is case-sensitive.
            TryAddProps(props, "PriorityObj", (PriorityEnums)Enum.Parse(typeof(PriorityEnums), priorityObj));

            itemProperties.TryGetMetaFieldValue("Ref", out string? refObj);
            TryAddProps(props, "Ref", refObj);

            itemProperties.TryGetMetaFieldValue("OwnerId", out string? ownerId);
            TryAddProps(props, "OwnerId", ownerId);

            itemProperties.TryGetMetaFieldValue("IsSearchable", out string? isSearchable);
            TryAddProps(props, "IsSearchable", isSearchable);

            itemProperties.TryGetMetaFieldValue("StatusObj", out string? statusObj);
            TryAddProps(props, "StatusObj", statusObj);

            // Labels are only added when the entity has at least one label object. Each label
            // contributes only its ObjectCode, so two labels with codes "A" and "B" become ["A",
            // "B"].
            if (item.LabelsObjs != null && item.LabelsObjs.Any())
            {
                TryAddProps(props, "Labels", item.LabelsObjs.Select(x => x.ObjectCode).ToList());
            }

            await _articleCategoryRelationRepository.GetByArticleAsync(item.ApplicationId, item.Id);
            TryAddProps(props, "RelatedRoleCode", item?.RelatedRoleCode ?? string.Empty);
        }

        /// <summary>
        /// Part of the INodeTypePropertyBuilder contract; for news articles this step adds nothing
        /// to the document.
        /// </summary>
        public async Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity entity)
        {
        }
    }
}
