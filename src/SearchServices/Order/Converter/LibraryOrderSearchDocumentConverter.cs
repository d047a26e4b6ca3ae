/*
 * Converts an order group into a search document and converts a search document back into an order
 * group. ConvertFromObject sets the identity fields, picks ObjectType from the group's Type, then
 * runs the base steps and this class's overrides in a fixed order. Those overrides add order and
 * first-address properties, a rewritten NgayMuon date, and a keyword built from OrderNumber. An
 * empty keyword makes it return null. ConvertToObject prefers the item held by the getter service
 * and otherwise builds a new group carrying only the ids and name from the document.
 */
using Newtonsoft.Json;
using GALREVAN.Framework.BackgroundProcesses.ImportExport;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices.Order.Converter
{
    public class LibraryOrderSearchDocumentConverter : BaseOrderSearchDocumentConverter<OrderGroup>, ISearchDocumentConverter<OrderGroup>
    {
        /// <summary>
        /// ConvertToObject reads this for its lookup; when it is null, that lookup is skipped.
        /// </summary>
        private readonly ISearchObjectGetterService<OrderGroup> _searchObjectGetterService;
        public LibraryOrderSearchDocumentConverter(ISearchDocumentBuilder<OrderGroup> searchDocumentBuilder, ISearchObjectGetterService<OrderGroup> searchObjectGetterService)
               : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _searchObjectGetterService = searchObjectGetterService;
        }

        public override async Task<SearchDocumentResponseModel> ConvertFromObject(OrderGroup item)
        {
            var doc = new SearchDocumentResponseModel()
            {
                Id = item.Id.ToString(),
                Title = item.Name,
                ObjectType = item.Type,
                Code = item.OrderNumber,
                ApplicationId = item.ApplicationId.ToString()
            };

            doc.OriginalType = typeof(OrderGroup).Name;

            if (item is IApplicationEntity applicationEntity)
            {
                doc.ApplicationId = applicationEntity.ApplicationId.ToString();
            }

            // A blank Type falls back to the class name, so ObjectType becomes "OrderGroup"
            // instead of staying empty.
            if (!string.IsNullOrWhiteSpace(item.Type))
            {
                doc.ObjectType = item.Type;
            }
            else
            {
                doc.ObjectType = typeof(OrderGroup).Name;
            }

            doc.ObjectGetterService = typeof(OrderGroup).FullName;

            doc.AdditionProperties = new Dictionary<string, object>();

            // BuildAdditionProperties runs before BuildMetadataContent, so its BorrowDate reads
            // NgayMuon before the ISO rewrite.
            await BuildOriginal(doc, item);
            await AddDocumentInfo(doc, item);
            await AddAclInfo(doc, item);
            await BuildAdditionProperties(doc, item);
            await BuildMetadataContent(doc, item);

            doc.SearchKeyword = await BuildSearchKeyword(doc, item);

            await AddMoreKeywordInfo(doc, item);

            // An order group with no OrderNumber ends here with null, unless AddMoreKeywordInfo
            // has supplied a keyword.
            if (string.IsNullOrWhiteSpace(doc.SearchKeyword))
                return null;

            return doc;
        }

        public override async Task<OrderGroup> ConvertToObject(SearchDocumentResponseModel document)
        {
            if (_searchObjectGetterService != null)
            {
                // A stored group wins over anything the document holds.
                var foundItem = await _searchObjectGetterService.FindSearchObjectAsync(document.ApplicationId, document.Id);
                if (foundItem != null)
                    return foundItem;
            }

            var itemType = typeof(OrderGroup);

            var item = Activator.CreateInstance(itemType) as OrderGroup;

            if (item is IIdEntity itemWithId)
            {
                try
                {
                    // Guid.Parse throws on a non-GUID Id; the empty catch leaves Id unchanged.
                    itemWithId.Id = Guid.Parse(document.Id);
                }
                catch { }
            }

            if (item is IApplicationEntity itemWithApp)
            {
                try
                {
                    // An unparsable ApplicationId is likewise ignored and the property stays as
                    // created.
                    itemWithApp.ApplicationId = Guid.Parse(document.ApplicationId);
                }
                catch { }
            }

            if (item is not null)
            {
                // Only the title is copied back, into Name; every other field stays at its
                // default.
                if (!string.IsNullOrEmpty(document.Title))
                    item.Name = document.Title;
            }

            return item;
        }

        protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, OrderGroup item)
        {
            var sbKeyword = string.Empty;

            if (!string.IsNullOrEmpty(item.OrderNumber))
            {
                // OrderNumber is the sole keyword source.
                var orderNumber = Utils.StripHTML(item.OrderNumber);
                sbKeyword = AddKeyword(sbKeyword, orderNumber);
            }

            // Task.Delay(0) completes at once; nothing else here awaits.
            await Task.Delay(0);
            return Utils.StripHTML(sbKeyword.Trim());
        }

        protected override async Task BuildMetadataContent(SearchDocumentResponseModel document, OrderGroup item)
        {
            var metadataContentObjs = item.MetadataContentObjs;
            if (metadataContentObjs != null && metadataContentObjs.Any())
            {

                foreach (var metadataValue in metadataContentObjs)
                {
                    // Only NgayMuon is rewritten here. When GetDateTime returns a value,
                    // FieldValues becomes "o" round-trip text; a null result keeps the original.
                    // The change is made on the group's own metadata objects.
                    if (metadataValue.FieldName == "NgayMuon")
                    {
                        metadataValue.FieldValues = LibraryMigrationHelper.GetDateTime(metadataValue.FieldValues)?.ToString("o", CultureInfo.InvariantCulture) ?? metadataValue.FieldValues;
                    }
                    TryAddProps(document.Metadata, metadataValue.FieldName, metadataValue.FieldValues);
                }



                // The serialization runs after the loop, so the JSON holds the rewritten NgayMuon.
                TryAddProps(document.Metadata, "MetadataContentJson", JsonConvert.SerializeObject(metadataContentObjs));
            }
        }

        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, OrderGroup item)
        {
            var additionProperties = document.AdditionProperties;
            if (item is OrderGroup order)
            {
                // A null Type is stored as an empty string rather than null.
                TryAddProps(additionProperties, "Type", order.Type ?? "");
                TryAddProps(additionProperties, "OrderNumber", order.OrderNumber);
                TryAddProps(additionProperties, "CustomerName", order.CustomerName);
                // The cast stores the enum's numeric value as text, such as "1", not its name.
                TryAddProps(additionProperties, "StatusEnumObj", ((int)order.StatusEnumObj).ToString());
                // This date comes from the CustomTermEndDate property, not from metadata, and gets
                // no conversion here.
                TryAddProps(additionProperties, "customTermEndDate", order.CustomTermEndDate);
                TryAddProps(additionProperties, "BorrowDate", ExcelHepler.GetFieldValue(order.MetadataContentObjs, "NgayMuon"));
                TryAddProps(additionProperties, "KhoTaiLieu", ExcelHepler.GetFieldValue(order.MetadataContentObjs, "KhoTaiLieu"));
                // Only the first address is used. A missing address list, a missing address or a
                // missing line gives an empty string, and so does a missing SoThe below.
                TryAddProps(additionProperties, "AddressLine1", order?.Addresses?.FirstOrDefault()?.Line1?.ToString() ?? string.Empty);
                TryAddProps(additionProperties, "AddressLine2", order?.Addresses?.FirstOrDefault()?.Line2?.ToString() ?? string.Empty);
                TryAddProps(additionProperties, "SoThe", order?.Addresses?.FirstOrDefault()?.MetadataContentObjs?.GetFieldValue("SoThe") ?? string.Empty);
                TryAddProps(additionProperties, "CreatedChannel", order?.CreatedChannel ?? "");
            }

            if (item is IBaseEntity baseEntity)
            {
                // Audit fields are added only for entities that implement IBaseEntity.
                TryAddProps(additionProperties, "CreatedByUserId", baseEntity.CreatedByUserId);
                TryAddProps(additionProperties, "LastModifiedByUserId", baseEntity.LastModifiedByUserId);
                TryAddProps(additionProperties, "CreatedOnDate", baseEntity.CreatedOnDate);
                TryAddProps(additionProperties, "LastModifiedOnDate", baseEntity.LastModifiedOnDate);
            }

            await Task.Delay(0);
        }
    }
}
