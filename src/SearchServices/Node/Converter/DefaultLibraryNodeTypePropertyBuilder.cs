/*
 * Turns a library node's metadata into flat search properties and a metadata map on a search
 * document. BuildAdditionProperties lets the base converter fill the document first. It then reads
 * the entity's MetadataContentObj and MetadataObj lists, builds one string or list per fixed key,
 * and adds only non-empty results. A single fieldValues variable carries each step's result and is
 * cleared after each add, so steps that assign nothing see it empty. BuildMetadataContent copies
 * every field into document.Metadata by name, normalizing two date fields first.
 */
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using GALREVAN.SLibrary.Business.Helpers;

namespace GALREVAN.SLibrary.Business.SearchServices.Node.Converter
{
    /// <summary>
    /// Property builder for the "base-node" type; it reuses the base document converter's logic and
    /// adds library-specific fields on top.
    /// </summary>
    public class DefaultLibraryNodeTypePropertyBuilder : NodeBaseDocumentConverter<NodeEntity>, INodeTypePropertyBuilder
    {
        public DefaultLibraryNodeTypePropertyBuilder(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }
        /// <summary>
        /// Fixed type key reported through INodeTypePropertyBuilder.
        /// </summary>
        public string SupportedType
        {
            get
            {
                return "base-node";
            }
        }
        public async Task BuildAdditionProperties(SearchDocumentResponseModel document, NodeEntity entity)
        {
            // The base properties go in first, so the keys added below sit alongside whatever the
            // base converter produced.
            await base.BuildAdditionProperties(document, entity);
            var additionProperties = document.AdditionProperties;
            // Only entities that also implement ICodeEntity get a Code property; a null code is
            // stored as an empty string, and codes are lowercased.
            if (entity is GALREVAN.Framework.Entities.Interfaces.ICodeEntity codeEntity)
            {
                this.TryAddProps(additionProperties, "Code", codeEntity.Code?.ToLower() ?? "");
            }
            this.TryAddProps(additionProperties, "Type", entity.Type?.ToLower() ?? "");
            string fieldValues = string.Empty;
            string key = "NhanDe";
            // Matches these five field names exactly, drops empty values, and orders them in the
            // listed sequence; OrderBy is stable, so repeated names keep their list order.
            var metaFields = entity.MetadataContentObj?.Where(x => (x.FieldName == "245a" || x.FieldName == "245b" || x.FieldName == "246a" || x.FieldName == "245n" || x.FieldName == "245p") && !string.IsNullOrEmpty(x.FieldValues))
                                        .OrderBy(x => x.FieldName == "245a" ? 0 : (x.FieldName == "245b" ? 1 : (x.FieldName == "246a" ? 2: (x.FieldName == "245n" ? 3 : (x.FieldName == "245p" ? 4 : 5)))))
                                        .ToList();
            if (metaFields != null && metaFields.Any())
            {
                // The first field contributes its value and suffix; later fields add prefix, value
                // and suffix. For example, "Foo" with suffix ":" followed by "bar" with no prefix
                // or suffix gives "Foo :  bar ", with a double space and a trailing space, because
                // null parts still get their separators.
                string summaryField = metaFields[0].FieldValues.Trim() + " " + metaFields[0]?.SuffixValue?.Trim();
                for (int i = 1; i < metaFields.Count; i++)
                {
                    summaryField = summaryField + " " + metaFields[i]?.PrefixValue + " " + metaFields[i].FieldValues.Trim() + " " + metaFields[i]?.SuffixValue;
                }
                fieldValues = summaryField;
            }
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "TacGia";
            // Unlike the title step, this uses substring matching, so any field name containing
            // "100", such as "100a", qualifies; values are joined untrimmed in list order.
            var values = entity.MetadataContentObj?.Where(x => (x.FieldName.Contains("100") || x.FieldName.Contains("110") || x.FieldName.Contains("700a") || x.FieldName.Contains("245c")) && !string.IsNullOrEmpty(x.FieldValues))
                                            .Select(x => x.FieldValues);
            if (values != null && values.Any())
            {
                fieldValues = String.Join(',', values);
            }
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "DangKyCaBiet";
            fieldValues = JoinFieldValues(entity, "852j");
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "TuKhoa";
            // Values from the three fields are joined untrimmed; 653 values come from
            // JoinFieldValues and are trimmed.
            values = entity.MetadataContentObj?.Where(x => (x.FieldName.Contains("650a") || x.FieldName.Contains("651a") || x.FieldName.Contains("655a")) && !string.IsNullOrEmpty(x.FieldValues))
                                            .Select(x => x.FieldValues);
            if (values != null && values.Any())
            {
                fieldValues = String.Join(',', values);
            }
            // Empty parts are filtered out before joining, so there is no stray comma. Keywords
            // "a,b" with no 653 values give "a,b", and only a 653 value "c" gives "c".
            fieldValues = String.Join(',', new[] { fieldValues, JoinFieldValues(entity, "653") }.Where(x => !string.IsNullOrEmpty(x)));
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "PhanLoai";
            fieldValues = entity.MetadataContentObj?.GetMetaFieldValue("082a");
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "NamXuatBan";
            // Reads 260c by itself; the NhaXuatBan step below also picks up 260c, because "260" is
            // substring-matched there.
            fieldValues = entity?.MetadataContentObj?.GetMetaFieldValue("260c");
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "KhoTaiLieu";
            fieldValues = JoinFieldValues(entity, "852b");
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "NhaXuatBan";
            fieldValues = JoinFieldValues(entity, "260");
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "ArchiveTypeId";
            // The type comparison is exact and case-sensitive. Both branches read MetadataObj, not
            // MetadataContentObj.
            if (entity.Type == "filenet-record")
            {
                fieldValues = entity?.MetadataObj?.GetMetaFieldValue("ArchiveTypeId");
            }
            else
            {
                fieldValues = entity?.MetadataObj?.GetMetaFieldValue("952y");
            }

            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "ArchiveTypeName";
            // For other types, fieldValues is still empty or null from the previous step, so no
            // ArchiveTypeName is added. A null text becomes "", which the empty check then skips.
            if (entity.Type == "filenet-record")
            {
                fieldValues = entity?.MetadataObj?.FirstOrDefault(x => x.FieldName == "ArchiveTypeId")?.FieldValueTexts;
                if (fieldValues == null)
                {
                    fieldValues = string.Empty;
                }
            }

            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "Is_Digitized";
            // For filenet-record, "false" is offered first, and then the stored Is_Digitized value
            // if it is non-empty. For other types, fieldValues is empty here, so neither call
            // runs.
            if (entity.Type == "filenet-record")
            {
                fieldValues = entity?.MetadataObj?.FirstOrDefault(x => x.FieldName == "Is_Digitized")?.FieldValues;
                if (fieldValues == null)
                {
                    fieldValues = string.Empty;
                }
                this.TryAddProps(additionProperties, key, "false");
            }
      
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "MainCategory";
            // Takes the first lowercased selection code of RecordCollectionId; nothing is added if
            // that field is missing or has no codes.
            fieldValues = GetFieldSelectionCodes(entity?.MetadataObj, "RecordCollectionId").FirstOrDefault();
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "MainCategoryName";
            // Uses selection Keys rather than Codes, and they are not lowercased.
            fieldValues = GetFieldSelectionProperties(entity?.MetadataObj, "RecordCollectionId", "Key").FirstOrDefault();
            if (!string.IsNullOrEmpty(fieldValues))
            {
                this.TryAddProps(additionProperties, key, fieldValues);
                fieldValues = string.Empty;
            }

            key = "AllCategories";
            // Gets a fresh list, so this step is skipped when neither collection field has codes.
            var allCategories = BuildAllCategories(entity?.MetadataObj);
            if (allCategories.Any())
            {
                this.TryAddProps(additionProperties, key, allCategories);
            }
            key = "AllCategoryNames";
            // Primary collection keys come first, then extra-collection keys; the helper returns a
            // new list each time, so AddRange does not touch shared state.
            var allCategoryNames = GetFieldSelectionProperties(entity?.MetadataObj, "RecordCollectionId", "Key");
            allCategoryNames.AddRange(GetFieldSelectionProperties(entity?.MetadataObj, "RecordCollectionExtraId", "Key"));
            if (allCategoryNames.Any())
            {
                this.TryAddProps(additionProperties, key, allCategoryNames);
            }
        }

        /// <summary>
        /// Builds the combined category list: RecordCollectionId codes first, then
        /// RecordCollectionExtraId codes, all lowercased.
        /// </summary>
        private List<string> BuildAllCategories(List<MetaField> metadata)
        {
            var collectionDocTypes = GetFieldSelectionCodes(metadata, "RecordCollectionId");
            collectionDocTypes.AddRange(GetFieldSelectionCodes(metadata, "RecordCollectionExtraId"));
            return collectionDocTypes;
        }
        /// <summary>
        /// Collects one property from the selection values of the first field whose name matches
        /// exactly. "Code" values are lowercased, "Value" and "Key" are kept as-is, and empty
        /// entries are skipped. Any other property name returns an empty list.
        /// </summary>
        private List<string> GetFieldSelectionProperties(List<MetaField> metadataValues, string fieldName, string property)
        {
            var codes = new List<string>();
            var metaField = metadataValues?.FirstOrDefault(x => x.FieldName == fieldName);
            // A null metadata list, a missing field, or no selection values all return the empty
            // list, never null.
            if (metaField?.FieldSelectionValues == null || metaField.FieldSelectionValues?.Any() != true) return codes;
            foreach (var metaKeyValue in metaField.FieldSelectionValues!)
            {
                if (property == "Code")
                {
                    if (!string.IsNullOrEmpty(metaKeyValue.Code))
                    {
                        codes.Add(metaKeyValue.Code.ToLower());
                    }
                }
                else if (property == "Value")
                {
                    if (!string.IsNullOrEmpty(metaKeyValue.Value))
                    {
                        codes.Add(metaKeyValue.Value);
                    }

                }
                else if(property == "Key")
                {
                    if (!string.IsNullOrEmpty(metaKeyValue.Key))
                    {
                        codes.Add(metaKeyValue.Key);
                    }
                }
            }
            return codes;
        }

        private List<string> GetFieldSelectionCodes(List<MetaField> metadataValues, string fieldName)
        {
            return GetFieldSelectionProperties(metadataValues, fieldName, "Code");
        }

        private string JoinFieldValues(NodeEntity entity, string fieldName)
        {
            string fieldValues = string.Empty;
            // Substring match on the field name, so "852b" matches any name containing it and
            // "260" matches 260a, 260b and 260c. Values are trimmed and comma-joined in list
            // order; with no match the result is "".
            var values = entity?.MetadataContentObj?.Where(x => x.FieldName.Contains(fieldName) && !string.IsNullOrEmpty(x.FieldValues)).Select(x => x.FieldValues.Trim()).ToArray();
            if (values != null && values.Any())
            {
                fieldValues = string.Join(',', values);
            }
            return fieldValues;
        }

        /// <summary>
        /// Each field of both lists is added to document.Metadata under its own name. Then the
        /// whole list is added under "MetadataObj" or "MetadataContentObj". Empty or null lists add
        /// nothing.
        /// </summary>
        public async Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity entity)
        {
            var metadataObj = entity.MetadataObj;
            if (metadataObj != null && metadataObj.Any())
            {
                foreach (var metaField in metadataObj)
                {
                    // The 952d value is rewritten in the round-trip "o" format when GetDateTime
                    // yields a date; otherwise the original text stays.
                    if (metaField.FieldName == "952d")
                    {
                        var date = metaField.FieldValues.GetDateTime();
                        // The assignment changes the entity's own MetaField object, so the list
                        // stored under "MetadataObj" also carries the converted value.
                        metaField.FieldValues = date?.ToString("o", CultureInfo.InvariantCulture) ?? metaField.FieldValues;
                    }
                    this.TryAddProps(document.Metadata, metaField.FieldName, metaField.FieldValues);
                }
                // Added after the loop so the stored list reflects the date conversion.
                this.TryAddProps(document.Metadata, "MetadataObj", metadataObj);
            }
            var metadataContentObj = entity.MetadataContentObj;
            if (metadataContentObj != null && metadataContentObj.Any())
            {
                foreach (var metaField in metadataContentObj)
                {
                    // Same conversion for 910d in the content list, also written back onto the
                    // entity.
                    if (metaField.FieldName == "910d")
                    {
                        var date = metaField.FieldValues.GetDateTime();
                        metaField.FieldValues = date?.ToString("o", CultureInfo.InvariantCulture) ?? metaField.FieldValues;
                    }
                    this.TryAddProps(document.Metadata, metaField.FieldName, metaField.FieldValues);
                }
                this.TryAddProps(document.Metadata, "MetadataContentObj", metadataContentObj);
            }

        }
    }
}
