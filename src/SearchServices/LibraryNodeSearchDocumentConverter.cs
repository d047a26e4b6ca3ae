/*
 * Turns a NodeEntity into a SearchDocument for the search index, adding library fields taken from
 * the node's metadata. ConvertFromObject automaps the entity and then runs the inherited build
 * steps in a fixed order. This class overrides BuildAdditionProperties to add a lowercased code
 * plus values read from fields in both MetadataObj and MetadataContentObj. Lookup helpers find a
 * MetaField by exact FieldName and take either its first selection code or its value text. A node
 * whose search keyword ends up blank yields null instead of a document.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.IndexedFileService.Business.SearchServices;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public class LibraryNodeSearchDocumentConverter : NodeSearchDocumentConverter
    {
        public LibraryNodeSearchDocumentConverter(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder)
            : base(searchDocumentBuilder)
        {
        }

        public override async Task<SearchDocument> ConvertFromObject(NodeEntity item)
        {
            // prepare document
            SearchDocument doc = AutoMapperUtils.AutoMap<NodeEntity, SearchDocument>(item);
            doc.ObjectType = "NodeEntity";
            doc.OriginalType = "NodeEntity";
            await BuildOriginal(doc, item);
            await AddDocumentInfo(doc, item);
            await BuildAdditionProperties(doc, item);
            await BuildMetadataContent(doc, item);
            // The keyword is built after properties and metadata content are in place, and
            // AddMoreKeywordInfo runs only after it has been assigned.
            doc.SearchKeyword = await BuildSearchKeyword(doc, item);
            await AddMoreKeywordInfo(doc, item);

            // Returning null here means the caller gets no document for this node.
            if (string.IsNullOrWhiteSpace(doc.SearchKeyword))
            {
                return null;
            }
            return doc;
        }

        protected override async Task BuildAdditionProperties(SearchDocument document, NodeEntity entity)
        {
            // Base properties come first; the library keys below go into the same
            // AdditionProperties dictionary.
            await base.BuildAdditionProperties(document, entity);

            var props = document.AdditionProperties;
            // Only entities implementing ICodeEntity get a Code entry; a null code is stored as an
            // empty string.
            if (entity is ICodeEntity codeEntity)
            {
                TryAddProps(props, "Code", codeEntity.Code?.ToLower() ?? "");
            }

            // Add from metadata
            AddLibraryAdditionPropertiesFromMetadata(props, entity.MetadataObj);
            // Both metadata lists feed the same keys, MetadataObj first; what happens when both
            // supply a key is up to TryAddProps.
            AddLibraryAdditionPropertiesFromMetadata(props, entity.MetadataContentObj);

        }
        /// <summary>
        /// Each key reads one field by exact, case-sensitive FieldName. Some keys reuse the field
        /// name, while maincategory, loaitailieu and tenloaitailieu are read from
        /// RecordCollectionId and ArchiveTypeId. A key is added only when a non-empty value is
        /// found.
        /// </summary>
        private void AddLibraryAdditionPropertiesFromMetadata(Dictionary<string, object> props, List<MetaField> metadata)
        {
            // A null list adds nothing; the lookups below assume a non-null list.
            if (metadata == null)
            {
                return;
            }

            // FondId
            var key = "FondId";
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, key);

            // MainCategoryId
            key = "maincategory";
            // Example: a RecordCollectionId field whose first selection has Code "HIST" stores
            // maincategory = "hist".
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, "RecordCollectionId");

            // AllCategories
            key = "allcategories";
            var allcategories = BuildAllCategories(metadata);
            // An empty list is skipped, so allcategories is left out rather than stored empty.
            if (allcategories.Any())
            {
                TryAddProps(props, key, allcategories);
            }

            // BoSuuTapTaiLieu
            key = "tungthubosuutap";
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, key);

            key = "loaitailieu";
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, "ArchiveTypeId");

            key = "tenloaitailieu";
            // Reads the field's FieldValueTexts rather than a selection code.
            SetNameFromFirstFieldSelectionValues(props, key, metadata, "ArchiveTypeId");

            key = "hinhthuctailieu";
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, key);


            // MonHoc lop
            key = "monhoc";
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, key);


            key = "Lop";
            SetCodeFromFirstFieldSelectionValues(props, key, metadata, key);
        }

        /// <summary>
        /// Collects the first RecordCollectionId code plus every RecordCollectionExtraId code,
        /// lowercased, skipping null entries and empty codes but not duplicates. Example: first
        /// code "A" and extras "B", null, "a" give ["a", "b", "a"].
        /// </summary>
        private List<string> BuildAllCategories(List<MetaField> metadata)
        {
            var result = new List<string>();
            // Main Category
            var code = GetCodeFromFirstFieldSelectionValues(metadata, "RecordCollectionId");
            if (!string.IsNullOrEmpty(code))
            {
                result.Add(code.ToLower());
            }

            var fieldName = "RecordCollectionExtraId";
            var metaField = metadata.FirstOrDefault(x => x.FieldName == fieldName);
            if (metaField != null && metaField.FieldSelectionValues != null && metaField.FieldSelectionValues.Any())
            {
                foreach (var kv in metaField.FieldSelectionValues)
                {
                    if (kv != null && !string.IsNullOrEmpty(kv.Code))
                    {
                        result.Add(kv.Code.ToLower());
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Nothing is added when the field is missing or has no usable code.
        /// </summary>
        private void SetCodeFromFirstFieldSelectionValues(Dictionary<string, object> props, string key, List<MetaField> metadataValues, string fieldName)
        {
            var code = GetCodeFromFirstFieldSelectionValues(metadataValues, fieldName);
            if (!string.IsNullOrEmpty(code))
            {
                TryAddProps(props, key, code.ToLower());
            }
        }
        /// <summary>
        /// Only the first field with this name and its first selection value are checked; if that
        /// selection's code is empty, null is returned even when later selections have codes.
        /// </summary>
        private string GetCodeFromFirstFieldSelectionValues(List<MetaField> metadataValues, string fieldName)
        {
            var metaField = metadataValues.FirstOrDefault(x => x.FieldName == fieldName);
            if (metaField != null)
            {
                var fieldSelectionValue = metaField.FieldSelectionValues?.FirstOrDefault();
                if (fieldSelectionValue != null && !string.IsNullOrEmpty(fieldSelectionValue.Code))
                {
                    return fieldSelectionValue.Code;
                }
            }
            return null;
        }


        private void SetNameFromFirstFieldSelectionValues(Dictionary<string, object> props, string key, List<MetaField> metadataValues, string fieldName)
        {
            var code = GetNameFromFirstFieldSelectionValues(metadataValues, fieldName);
            if (!string.IsNullOrEmpty(code))
            {
                TryAddProps(props, key, code.ToLower());
            }
        }
        /// <summary>
        /// Returns FieldValueTexts of the first field with this name, or null when the field is
        /// missing or its text is empty.
        /// </summary>
        private string GetNameFromFirstFieldSelectionValues(List<MetaField> metadataValues, string fieldName)
        {
            var metaField = metadataValues.FirstOrDefault(x => x.FieldName == fieldName);
            if (metaField != null)
            {
                var fieldSelectionValue = metaField.FieldValueTexts;
                if (fieldSelectionValue != null && !string.IsNullOrEmpty(fieldSelectionValue))
                {
                    return fieldSelectionValue;
                }
            }
            return null;
        }
    }
}
