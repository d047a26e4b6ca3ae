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
    public class NewsArticleNodeTypePropertyBuilder : NewsContentBasePropertyBuilder, INodeTypePropertyBuilder
    {
        private readonly IArticleCategoryRelationRepository _articleCategoryRelationRepository;
        public NewsArticleNodeTypePropertyBuilder(
            IArticleCategoryRelationRepository articleCategoryRelationRepository,
            ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder,
            ISearchObjectGetterService<NodeEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _articleCategoryRelationRepository = articleCategoryRelationRepository;
        }
        public string SupportedType => "news-article";

        public async Task BuildAdditionProperties(SearchDocumentResponseModel doc, NodeEntity item)
        {
            var itemPropeties = ((NodeEntity)item).MetadataObj;
            await base.BuildAdditionProperties(doc, item);
            var props = ((SearchDocumentRoot)doc).AdditionProperties;

            if (((NodeBase)item).ParentId.HasValue)
            {
                ((SearchDocumentRoot)doc).ParentIds = new List<string> { ((NodeBase)item).ParentId.ToString() };
            }

            TryAddProps(props, "Title", !string.IsNullOrEmpty(((NodeBase)item).Name) ? NewsHelper.StripHtml(((NodeBase)item).Name) : string.Empty);

            itemPropeties.TryGetMetaFieldValue("StorylineType", out string? storylineType);
            TryAddProps(props, "StorylineType", storylineType);

            itemPropeties.TryGetMetaFieldValue("StorylineTypeName", out string? storylineTypeName);
            TryAddProps(props, "StorylineTypeName", storylineTypeName);

            itemPropeties.TryGetMetaFieldValue("TitleWithoutVietnameseCharacter", out string? titleWithoutVietnameseCharacter);
            TryAddProps(props, "TitleWithoutVietnameseCharacter", titleWithoutVietnameseCharacter);

            itemPropeties.TryGetMetaFieldValue("SubTitle", out string? subTitle);
            TryAddProps(props, "SubTitle", NewsHelper.StripHtml(subTitle));

            itemPropeties.TryGetMetaFieldValue("Lead", out string? lead);
            TryAddProps(props, "Lead", NewsHelper.StripHtml(lead));

            itemPropeties.TryGetMetaFieldValue("ImageTitle", out string? imageTitle);
            TryAddProps(props, "ImageTitle", imageTitle);

            itemPropeties.TryGetMetaFieldValue("ImageTitleWithoutVietnameseCharacter", out string? imageTitleWithoutVietnameseCharacter);
            TryAddProps(props, "ImageTitleWithoutVietnameseCharacter", imageTitleWithoutVietnameseCharacter);

            itemPropeties.TryGetMetaFieldValue("ImageTitleDescription", out string? imageTitleDescription);
            TryAddProps(props, "ImageTitleDescription", imageTitleDescription);

            ((SearchDocumentRoot)doc).Content = ((NodeBase)item).Content;

            itemPropeties.TryGetMetaFieldValue("ContentTypeObj", out string? contentTypeObj);
            TryAddProps(props, "ContentTypeObj", (ArticleContentType)Enum.Parse(typeof(ArticleContentType), contentTypeObj));

            itemPropeties.TryGetMetaFieldValue("IsLiveShow", out string? isLiveShow);
            TryAddProps(props, "IsLiveShow", isLiveShow);

            itemPropeties.TryGetMetaFieldValue("HasImage", out string? hasImage);
            TryAddProps(props, "HasImage", hasImage);

            itemPropeties.TryGetMetaFieldValue("HasVideo", out string? hasVideo);
            TryAddProps(props, "HasVideo", hasVideo);

            itemPropeties.TryGetMetaFieldValue("HasTimer", out string? hasTimer);
            TryAddProps(props, "HasTimer", hasTimer);

            itemPropeties.TryGetMetaFieldValue("HasAttachment", out string? hasAttachment);
            TryAddProps(props, "HasAttachment", hasAttachment);

            itemPropeties.TryGetMetaFieldValue("HasAudio", out string? hasAudio);
            TryAddProps(props, "HasAudio", hasAudio);

            itemPropeties.TryGetMetaFieldValue("Audio", out string? audio);
            TryAddProps(props, "Audio", audio);

            itemPropeties.TryGetMetaFieldValue("NumberOfLike", out string? numberOfLike);
            TryAddProps(props, "NumberOfLike", numberOfLike);

            itemPropeties.TryGetMetaFieldValue("NumberOfComment", out string? numberOfComment);
            TryAddProps(props, "NumberOfComment", numberOfComment);

            itemPropeties.TryGetMetaFieldValue("NumberOfVisited", out string? numberOfVisited);
            TryAddProps(props, "NumberOfVisited", numberOfVisited);

            itemPropeties.TryGetMetaFieldValue("NumberOfDownload", out string? numberOfDownload);
            TryAddProps(props, "NumberOfDownload", numberOfDownload);

            itemPropeties.TryGetMetaFieldValue("CommentAllowed", out string? commentAllowed);
            TryAddProps(props, "CommentAllowed", commentAllowed);

            itemPropeties.TryGetMetaFieldValue("ReviewAllowed", out string? reviewAllowed);
            TryAddProps(props, "ReviewAllowed", reviewAllowed);

            itemPropeties.TryGetMetaFieldValue("Authors", out string? authorsJson);
            if (!string.IsNullOrWhiteSpace(authorsJson))
            {
                var authorList = JsonConvert.DeserializeObject<List<Author>>(authorsJson);
                TryAddProps(props, "Authors", authorList);
                TryAddProps(props, "AuthorIds", authorList.Select(x => x.UserId).ToList());
            }

            itemPropeties.TryGetMetaFieldValue("Source", out string? source);
            TryAddProps(props, "Source", source);

            itemPropeties.TryGetMetaFieldValue("SourceUrl", out string? sourceUrl);
            TryAddProps(props, "SourceUrl", sourceUrl);

            itemPropeties.TryGetMetaFieldValue("Language", out string? language);
            TryAddProps(props, "Language", language);

            itemPropeties.TryGetMetaFieldValue("IsLocking", out string? isLocking);
            TryAddProps(props, "IsLocking", Convert.ToBoolean(isLocking));

            itemPropeties.TryGetMetaFieldValue("LockStatus", out string? lockStatus);
            TryAddProps(props, "LockStatus", lockStatus);

            itemPropeties.TryGetMetaFieldValue("LastLockedByUserID", out string? lastLockedByUserId);
            TryAddProps(props, "LastLockedByUserID", lastLockedByUserId);

            itemPropeties.TryGetMetaFieldValue("LastLockedOnDate", out string? lastLockedOnDate);
            TryAddProps(props, "LastLockedOnDate", lastLockedOnDate);

            itemPropeties.TryGetMetaFieldValue("PageViews", out string? pageViews);
            TryAddProps(props, "PageViews", pageViews);

            itemPropeties.TryGetMetaFieldValue("WordCount", out string? wordCount);
            TryAddProps(props, "WordCount", wordCount);

            itemPropeties.TryGetMetaFieldValue("ImageCount", out string? imageCount);
            TryAddProps(props, "ImageCount", imageCount);

            itemPropeties.TryGetMetaFieldValue("VideoCount", out string? videoCount);
            TryAddProps(props, "VideoCount", videoCount);

            itemPropeties.TryGetMetaFieldValue("AlbumCount", out string? albumCount);
            TryAddProps(props, "AlbumCount", albumCount);

            itemPropeties.TryGetMetaFieldValue("PlaylistCount", out string? playlistCount);
            TryAddProps(props, "PlaylistCount", playlistCount);

            itemPropeties.TryGetMetaFieldValue("NumberOfMobileVisited", out string? numberOfMobileVisited);
            TryAddProps(props, "NumberOfMobileVisited", numberOfMobileVisited);

            TryAddProps(props, "MainCategoryId", ((NodeBase)item).ParentId);

            itemPropeties.TryGetMetaFieldValue("MainCategoryAlias", out string? mainCategoryAlias);
            TryAddProps(props, "MainCategoryAlias", mainCategoryAlias);

            itemPropeties.TryGetMetaFieldValue("MainCategoryName", out string? mainCategoryName);
            TryAddProps(props, "MainCategoryName", mainCategoryName);

            TryAddProps(props, "WorkflowState", item.WorkflowState ?? String.Empty);

            itemPropeties.TryGetMetaFieldValue("WorkflowStateCode", out string? workflowStateCode);
            TryAddProps(props, "WorkflowStateCode", workflowStateCode);
            itemPropeties.TryGetMetaFieldValue("WorkflowStateColor", out string? workflowStateColor);
            TryAddProps(props, "WorkflowStateColor", workflowStateColor);

            itemPropeties.TryGetMetaFieldValue("WorkflowStatus", out string? workflowStatus);
            TryAddProps(props, "WorkflowStatus", item.WorkflowStatus ?? String.Empty);

            itemPropeties.TryGetMetaFieldValue("WorkflowCode", out string? workflowCode);
            TryAddProps(props, "WorkflowCode", workflowCode);

            itemPropeties.TryGetMetaFieldValue("LastModifiedName", out string? lastModifiedName);
            TryAddProps(props, "LastModifiedName", lastModifiedName);

            itemPropeties.TryGetMetaFieldValue("PublisherId", out string? publisherIdString);
            TryAddProps(props, "PublisherId", publisherIdString);

            itemPropeties.TryGetMetaFieldValue("PublisherName", out string? publisherName);
            TryAddProps(props, "PublisherName", publisherName);


            itemPropeties.TryGetMetaFieldValue("CreatedByUserName", out string? createdByUserName);
            TryAddProps(props, "CreatedByUserName", createdByUserName);

            itemPropeties.TryGetMetaFieldValue("MigrationId", out string? migrationId);
            TryAddProps(props, "MigrationId", migrationId);

            itemPropeties.TryGetMetaFieldValue("LayoutRenderType", out string? layoutRenderType);
            TryAddProps(props, "LayoutRenderType", layoutRenderType);

            itemPropeties.TryGetMetaFieldValue("ConstraintCount", out string? constraintCount);
            TryAddProps(props, "ConstraintCount", constraintCount);

            itemPropeties.TryGetMetaFieldValue("IsShowImageTopInPortalView", out string? isShowImageTopInPortalView);
            TryAddProps(props, "IsShowImageTopInPortalView", Convert.ToBoolean(isShowImageTopInPortalView));

            itemPropeties.TryGetMetaFieldValue("Status", out string? status);
            TryAddProps(props, "Status", ((NodeBase)item).Status);

            itemPropeties.TryGetMetaFieldValue("PriorityObj", out string? priorityObj);
            TryAddProps(props, "PriorityObj", (PriorityEnums)Enum.Parse(typeof(PriorityEnums), priorityObj));

            itemPropeties.TryGetMetaFieldValue("Ref", out string? refObj);
            TryAddProps(props, "Ref", refObj);

            itemPropeties.TryGetMetaFieldValue("OwnerId", out string? OwnerId);
            TryAddProps(props, "OwnerId", OwnerId);

            itemPropeties.TryGetMetaFieldValue("IsSearchable", out string? isSearchable);
            TryAddProps(props, "IsSearchable", isSearchable);

            itemPropeties.TryGetMetaFieldValue("StatusObj", out string? statusObj);
            TryAddProps(props, "StatusObj", statusObj);

            if (((NodeBase)item).LabelsObjs != null && ((NodeBase)item).LabelsObjs.Any())
            {
                TryAddProps(props, "Labels", ((NodeBase)item).LabelsObjs.Select(X => X.ObjectCode).ToList());
            }

            await _articleCategoryRelationRepository.GetByArticleAsync(item.ApplicationId, ((NodeBase)item).Id);
            TryAddProps(props, "RelatedRoleCode", ((NodeBase)item)?.RelatedRoleCode ?? string.Empty);
        }

        public async Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity entity)
        {
        }
    }
}
