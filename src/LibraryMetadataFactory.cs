/*
 * Converts between a meta class's field definitions and the metadata rows stored for a node, in
 * both directions. The synchronous Create keeps each submitted field that carries a value and a
 * name, or that is not modifiable, takes its type and sort order from the class's template field
 * of the same name, and parses the string value into a typed column, throwing ArgumentException
 * when it does not parse. The async Create goes the other way: it loads the class by code, copies
 * its fields, fills in values from the stored rows and sorts the result. MetadataObj is the link
 * between the two: it holds the submitted field definition when it differs from the template, and
 * is read back to restore Id and DisplayName.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Business;

namespace GALREVAN.SLibrary.Business
{
    public class LibraryMetadataFactory : MetadataFactory, IMetadataFactory
    {
        /// <summary>
        /// Kept alongside the base class's copy so the reverse conversion can look up a meta class
        /// by its code.
        /// </summary>
        private readonly IMetaClassRepository _metaClassRepository;

        public LibraryMetadataFactory(IMetaClassRepository metaClassRepository) : base(metaClassRepository)
        {
            _metaClassRepository = metaClassRepository;
        }

        /// <summary>
        /// Returns an empty list, not null, when no fields are submitted or the class defines none;
        /// metaClass itself is dereferenced without a check, so it must not be null.
        /// </summary>
        public override List<MetadataEntity> Create(Guid applicationId,
            Guid nodeId,
            MetaClass metaClass,
            IEnumerable<MetaField> metaFields)
        {
            var metadataEntities = new List<MetadataEntity>();

            if (metaFields == null
                || ((metaClass.MetaFields == null
                || !metaClass.MetaFields.Any())))
            {
                return metadataEntities;
            }

            foreach (var metaField in metaFields)
            {
                var metadataEntity = new MetadataEntity();

                // Template fields are matched by FieldName; if the class holds duplicate names,
                // the first one wins.
                var metaFieldAsTemplate = metaClass.MetaFields?.FirstOrDefault(x => x.FieldName == metaField.FieldName);

                // && binds tighter than ||, so a field is kept when it has non-empty values and a
                // non-blank name, or when AllowToModify is false whatever its value. Example:
                // FieldValues "" with AllowToModify false is kept; FieldValues "5" with FieldName
                // " " and AllowToModify true is dropped.
                if (metaField != null && (!string.IsNullOrEmpty(metaField.FieldValues) && !string.IsNullOrWhiteSpace(metaField.FieldName) || !metaField.AllowToModify))
                {
                    if (metaFieldAsTemplate != null)
                    {
                        // With a template, the template's FieldType and SortOrder replace whatever
                        // the submitted field carried.
                        metadataEntity = ConvertToMetadataEntity(applicationId, nodeId, metaField, true);
                        metadataEntity.FieldType = metaFieldAsTemplate.FieldType;
                        metadataEntity.SortOrder = metaFieldAsTemplate.SortOrder;

                        // Any difference in these definition properties stores the whole submitted
                        // field in MetadataObj; when they all match, MetadataObj stays unset and
                        // only values are persisted.
                        if (metaFieldAsTemplate.Id != metaField.Id || metaFieldAsTemplate.ParentId != metaField.ParentId || metaFieldAsTemplate.RelatedFieldNames != metaField.RelatedFieldNames ||
                            metaFieldAsTemplate.DisplayName != metaField.DisplayName || metaFieldAsTemplate.Placeholder != metaField.Placeholder || metaFieldAsTemplate.DefaultValue != metaField.DefaultValue ||
                            metaFieldAsTemplate.SuffixValue != metaField.SuffixValue || metaFieldAsTemplate.PrefixValue != metaField.PrefixValue || metaFieldAsTemplate.AllowToModify != metaField.AllowToModify ||
                            metaFieldAsTemplate.AllowNulls != metaField.AllowNulls || metaFieldAsTemplate.AllowSearch != metaField.AllowSearch || metaFieldAsTemplate.AllowToView != metaField.AllowToView ||
                            metaFieldAsTemplate.FieldDisplayName != metaField.FieldDisplayName || metaFieldAsTemplate.FieldValueType != metaField.FieldValueType ||
                            metaFieldAsTemplate.IsMultipleLanguage != metaField.IsMultipleLanguage)
                        {
                            metadataEntity.MetadataObj = metaField;
                        }
                    }
                    else
                    {
                        // With no template to rebuild from, the full definition is always kept in
                        // MetadataObj; the ?? fallback keeps the entity non-null for the type
                        // checks below.
                        metadataEntity = Create(applicationId, nodeId, metaField, true) ?? new MetadataEntity();
                        metadataEntity.MetadataObj = metaField;
                    }

                    // Typed parsing runs after either path and is keyed on FieldType. A parse
                    // failure throws and discards every entity built so far, so a call yields
                    // either the whole list or nothing.
                    var stringValue = metadataEntity.StringValue;

                    if (metadataEntity.FieldType == MetafieldTypeEnum.Number)
                    {
                        // A null string gives a null double and so throws, which means a Number
                        // field kept only because it is not modifiable still needs a numeric
                        // value.
                        var doubleValue = stringValue?.ToDoubleValues();

                        if (!doubleValue.HasValue)
                        {
                            throw new ArgumentException("FieldValue must be numeric.");
                        }

                        metadataEntity.DoubleValue = doubleValue;
                    }

                    if (metadataEntity.FieldType == MetafieldTypeEnum.Datetime)
                    {
                        var dateTimeValue = FormatDateTime(stringValue);
                        if (!dateTimeValue.HasValue)
                        {
                            throw new ArgumentException("FieldValue must be datetime.");
                        }

                        metadataEntity.DateTimeValue = dateTimeValue;
                    }

                    if (metadataEntity.FieldType == MetafieldTypeEnum.Guid)
                    {
                        var guidValue = stringValue.Parse();
                        if (!guidValue.HasValue)
                        {
                            throw new ArgumentException("FieldValue must be guid.");
                        }

                        metadataEntity.GuidValue = guidValue;
                    }

                    if (metadataEntity.FieldType == MetafieldTypeEnum.Boolean)
                    {
                        var booleanValue = stringValue?.ToBoolValues();

                        if (!booleanValue.HasValue)
                        {
                            throw new ArgumentException("FieldValue must be boolean.");
                        }

                        metadataEntity.BooleanValue = booleanValue.Value;
                    }

                    metadataEntities.Add(metadataEntity);
                }
            }

            return metadataEntities;
        }

        /// <summary>
        /// Rebuilds display fields from stored rows: template fields with no matching row stay in
        /// the result with the class's own values.
        /// </summary>
        public override async Task<List<MetaField>> Create(Guid applicationId, string metaContentType, IEnumerable<MetadataEntity> metadataEntities)
        {
            // Without a content type, or when no class has that code, the rows are converted
            // directly with no template.
            if (string.IsNullOrEmpty(metaContentType))
                return ConvertToMetaFields(metadataEntities);

            var metaClass = await _metaClassRepository.FindByCodeAsync(applicationId, metaContentType);

            if (metaClass == null)
                return ConvertToMetaFields(metadataEntities);

            // Values are written to the cloned collection, and rows with no template field are
            // added to it, not to the loaded class's own list.
            var metaFields = metaClass.MetaFields.Clone();

            foreach (var metadataEntity in metadataEntities)
            {
                var fieldValues = GetFieldValues(metadataEntity);
                // Rows are matched to template fields by MetaFieldName; a row with no match is
                // converted and appended on its own.
                var metaField = metaFields.FirstOrDefault(x => x.FieldName == metadataEntity.MetaFieldName);

                if (metaField == null)
                {
                    metaFields.Add(ConvertToMetaField(metadataEntity));
                }
                else
                {
                    metaField.FieldValues = fieldValues;
                    metaField.FieldValueTexts = metadataEntity.FieldValueTexts;
                    metaField.FieldSelectionValues = metadataEntity.FieldSelectionValues;

                    // Only Id and DisplayName are taken back from the stored definition; other
                    // properties that differed keep the template's values here.
                    if (metadataEntity.MetadataObj != null)
                    {
                        if (metadataEntity.MetadataObj.Id != metaField.Id)
                        {
                            metaField.Id = metadataEntity.MetadataObj.Id;
                        }

                        if (metadataEntity.MetadataObj.DisplayName != metaField.DisplayName)
                        {
                            metaField.DisplayName = metadataEntity.MetadataObj.DisplayName;
                        }
                    }
                }
            }

            // Sorted by SortOrder, with ties broken by FieldName. Example: fields with sort orders
            // 2, 1 and 1 named "b" and "a" come out as a(1), b(1), then the field with order 2.
            return metaFields.OrderBy(x => x.SortOrder).ThenBy(x => x.FieldName).ToList();
        }
    }
}
