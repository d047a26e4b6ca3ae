using Nest;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.FileManagementService.Business.SearchServices;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Helpers;
using System.Globalization;

namespace GALREVAN.SLibrary.Business.SearchServices.Converter
{
    /// <summary>
    /// Flattens a node's metadata fields into named addition properties and searchable metadata
    /// entries.
    /// </summary>
    public class LibraryNodeSearchDocumentConverter : NodeSearchDocumentConverter, ISearchDocumentConverter<NodeEntity>
    {
        public LibraryNodeSearchDocumentConverter(ISearchDocumentBuilder<NodeEntity> searchDocumentBuilder, ISearchObjectGetterService<NodeEntity> searchObjectGetterService) : base(searchDocumentBuilder, searchObjectGetterService)
        {
        }

        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, NodeEntity entity)
        {
            // The base class fills its properties first, and this method adds more on top.
            await base.BuildAdditionProperties(document, entity);
            var additionProps = document.AdditionProperties;

            if (entity is ICodeEntity codeEntity)
            {
                // Code is lower-cased, and a null code becomes an empty string.
                TryAddProps(additionProps, "Code", codeEntity.Code?.ToLower() ?? "");
            }

            var metadataTypeValue = string.Empty;
            var atr = "NhanDe";

            // Title joins the non-empty 245a, 245b, 246a, 245n and 245p fields in this fixed
            // order, whatever their stored order. The first field adds value and suffix, and later
            // ones add prefix, value and suffix, always space-separated. For example, "A" and "B"
            // with no affixes give "A   B ".
            List<MetaField> fields = entity.MetadataContentObj?
            .Where(x => (x.FieldName == "245a" || x.FieldName == "245b"
            || x.FieldName == "246a" || x.FieldName == "245n"
             || x.FieldName == "245p") && !string.IsNullOrEmpty(x.FieldValues))
            .OrderBy(x => x.FieldName == "245a" ? 0
            : (x.FieldName == "245b" ? 1
            : (x.FieldName == "246a" ? 2
            : (x.FieldName == "245n" ? 3
            :(x.FieldName == "245p" ? 4
            :5)))))
            .ToList();

            if (fields != null && fields.Any())
            {
                var jointFieldValue = fields[0].FieldValues.Trim() + " " + fields[0]?.SuffixValue?.Trim();
                for (int i = 1; i < fields.Count; i++)
                {
                    jointFieldValue = jointFieldValue + " " + fields[i]?.PrefixValue + " " + fields[i].FieldValues.Trim() + " " + fields[i]?.SuffixValue;
                }
                metadataTypeValue = jointFieldValue;
            }

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "TacGia";
            // Fields are matched by substring, so any name containing 100, 110, 700a or 245c
            // counts. Values are joined with commas and no spaces.
            var authors = entity.MetadataContentObj?
            .Where(x => (x.FieldName.Contains("100")
            || x.FieldName.Contains("110") || x.FieldName.Contains("700a") || x.FieldName.Contains("245c"))
            && !string.IsNullOrEmpty(x.FieldValues))
            .Select(x => x.FieldValues);

            if (authors != null && authors.Any())
            {
                metadataTypeValue = string.Join(',', authors);
            }
        
            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            // The order interceptor searches variants by this property, matching it against the
            // line item id.
            atr = "DangKyCaBiet";
            // đăng ký cá biệt
            metadataTypeValue = JoinFieldValues(entity, "852j");

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "TuKhoa";
            // từ khóa
            var subjects = entity.MetadataContentObj?
            .Where(x => (x.FieldName.Contains("650a")
            || x.FieldName.Contains("651a") || x.FieldName.Contains("655a"))
             && !string.IsNullOrEmpty(x.FieldValues))
            .Select(x => x.FieldValues);

            if (subjects != null && subjects.Any())
            {
                metadataTypeValue = string.Join(',', subjects);
            }

            // Keywords from 650a, 651a and 655a are joined with the 653 values. Empty parts are
            // dropped, so "X" and "" give "X" with no stray comma.
            metadataTypeValue = string.Join(',', new[] { metadataTypeValue, JoinFieldValues(entity, "653") }.Where(x => !string.IsNullOrEmpty(x)));

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "PhanLoai";
            // phân loại
            metadataTypeValue = entity.MetadataContentObj?.GetMetaFieldValue("082a");

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "NamXuatBan";
            // năm xuất bản
            metadataTypeValue = entity?.MetadataContentObj?.GetMetaFieldValue("260c");

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "KhoTaiLieu";
            //kho tài liệu
            metadataTypeValue = JoinFieldValues(entity, "852b");
            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "NhaXuatBan";
           //nhà xuất bản
            metadataTypeValue = JoinFieldValues(entity, "260");
            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "ArchiveTypeId";
            //nguồn bổ sung
            metadataTypeValue = entity?.Type == "filenet-record" 
                ? entity.MetadataObj?.GetMetaFieldValue("ArchiveTypeId")
                : entity?.MetadataObj?.GetMetaFieldValue("952y");

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "ArchiveTypeName";
            //nguồn bổ sung
            if(entity?.Type == "filenet-record")
            {
                metadataTypeValue = entity?.MetadataObj?.FirstOrDefault(x=>x.FieldName == "ArchiveTypeId")?.FieldValueTexts ?? string.Empty;
            }

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "Is_Digitized";
            //có số hóa
            if (entity?.Type == "filenet-record")
            {
                metadataTypeValue = entity?.MetadataObj?.FirstOrDefault(x => x.FieldName == "Is_Digitized")?.FieldValues ?? string.Empty;
                // "false" is offered first, then the stored value is offered under the same key.
                TryAddProps(additionProps, atr, "false");
            }

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "MainCategory";
            metadataTypeValue = GetFieldSelectionCodes(entity?.MetadataObj, "RecordCollectionId").FirstOrDefault();

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }

            atr = "MainCategoryName";
            // Name and code come from separately filtered lists. They refer to the same selection
            // only when no earlier entry is skipped for an empty code or key.
            metadataTypeValue = GetFieldSelectionProperties(entity?.MetadataObj, "RecordCollectionId","Key").FirstOrDefault();

            if (!string.IsNullOrEmpty(metadataTypeValue))
            {
                TryAddProps(additionProps, atr, metadataTypeValue);
                metadataTypeValue = string.Empty;
            }


            atr = "AllCategories";
            // Codes from RecordCollectionId come first, then those from RecordCollectionExtraId.
            // An empty result adds nothing.
            var categories = BuildAllCategories(entity?.MetadataObj);
            if (categories.Any())
            {
                TryAddProps(additionProps, atr, categories);
            }

            atr = "AllCategoryNames";
            // Keys are in the same order as AllCategories. Entries line up only when every
            // selection has both a code and a key.
            List<string> names = GetFieldSelectionProperties(entity?.MetadataObj, "RecordCollectionId","Key");
            names.AddRange(GetFieldSelectionProperties(entity?.MetadataObj, "RecordCollectionExtraId","Key"));
            if (names.Any())
            {
                TryAddProps(additionProps, atr, names);
            }
        }

        List<string> BuildAllCategories(List<MetaField>? metadata)
        {
            var ids = GetFieldSelectionCodes(metadata, "RecordCollectionId");
            ids.AddRange(GetFieldSelectionCodes(metadata, "RecordCollectionExtraId"));

            return ids;
        }

        /// <summary>
        /// Reads one property (Code, Value or Key) from every selection of the first field with
        /// this name. Empty entries are skipped and codes are lower-cased. A missing field or an
        /// unknown property gives an empty list, never null.
        /// </summary>
        List<string> GetFieldSelectionProperties(List<MetaField>? metadataValues, string fieldName, string property)
        {
            var ids = new List<string>();
            var field = metadataValues?.FirstOrDefault(x => x.FieldName == fieldName);
            if (field?.FieldSelectionValues == null || !field.FieldSelectionValues.Any())
            {
                return ids;
            }

            foreach(var value in field.FieldSelectionValues)
            {
                if (property == "Code")
                {
                    if (!string.IsNullOrEmpty(value.Code))
                    {
                        ids.Add(value.Code.ToLower());
                    }
                }
                else if(property == "Value")
                {
                    if (!string.IsNullOrEmpty(value.Value))
                    {
                        ids.Add(value.Value);
                    }
                }
                else if(property == "Key")
                {
                    if (!string.IsNullOrEmpty(value.Key))
                    {
                        ids.Add(value.Key);
                    }
                }
            }
            return ids;
        }

        List<string> GetFieldSelectionCodes(List<MetaField>? metadataValues, string fieldName)
        {
            return GetFieldSelectionProperties(metadataValues, fieldName, "Code");
        }

        /// <summary>
        /// Nối các giá trị của metafield phân tách nhau bởi dấu ,
        /// </summary>
        string? JoinFieldValues(NodeEntity entity, string fieldName)
        {
            var metadataValue = string.Empty;
            // Names are matched by substring, so "260" picks up 260a, 260b and so on. Values are
            // trimmed and comma-joined. When nothing matches the result is an empty string, not
            // null.
            string[]? values = entity?.MetadataContentObj?.Where(x => x.FieldName.Contains(fieldName) && !string.IsNullOrEmpty(x.FieldValues))
                .Select(x=>x.FieldValues.Trim()).ToArray();
            if (values != null && values.Any())
            {
                metadataValue = string.Join(',', values);
            }
            return metadataValue;
        }

        protected override async Task BuildMetadataContent(SearchDocumentResponseModel document, NodeEntity item)
        {
            // add property for searching
            if (item.MetadataObj != null && item.MetadataObj.Any())
            {
                foreach (var metadata in item.MetadataObj)
                {
                    if (metadata.FieldName == "952d")
                    {
                        // 952d is normalised to round-trip ("o") format with the invariant
                        // culture. A value that does not parse is kept as is. The entity's field
                        // is overwritten in place.
                        var ngayPhanLoai = LibraryMigrationHelper.GetDateTime(metadata.FieldValues);
                        metadata.FieldValues = ngayPhanLoai.HasValue ? ngayPhanLoai?.ToString("o", CultureInfo.InvariantCulture) : metadata.FieldValues;
                    }
                    // Each field goes in under its own name, and the whole list is also stored
                    // under MetadataObj.
                    TryAddProps(document.Metadata, metadata.FieldName, metadata.FieldValues);
                }
                // giu metadata goc de lay vi tri tim kiem
                TryAddProps(document.Metadata, "MetadataObj", item.MetadataObj);
            }


            if (item.MetadataContentObj != null && item.MetadataContentObj.Any())
            {
                foreach (var metadata in item.MetadataContentObj)
                {
                    // Same in-place normalisation for 910d in the content metadata.
                    if (metadata.FieldName == "910d")
                    {
                        var ngayChinhSua = LibraryMigrationHelper.GetDateTime(metadata.FieldValues);
                        metadata.FieldValues = ngayChinhSua.HasValue ? ngayChinhSua?.ToString("o", CultureInfo.InvariantCulture) : metadata.FieldValues;
                    }
                    TryAddProps(document.Metadata, metadata.FieldName, metadata.FieldValues);
                }
                // giu metadata goc de lay vi tri tim kiem
                TryAddProps(document.Metadata, "MetadataContentObj", item.MetadataContentObj);
            }

            
        }


    }

}
