/*
 * Converts an order line item into a search document tagged "lineitem-borrow", and converts a
 * search document back into a line item. ConvertFromObject sets the identity fields, then runs the
 * base steps and this class's overrides in a fixed order. Those overrides add line-item
 * properties, dates rewritten into ISO form in the metadata, and a keyword built from ItemId. A
 * document that ends with no keyword is returned as null. ConvertToObject first asks the getter
 * service for the stored item, and only when that finds nothing does it build a new item from the
 * document's ids and title.
 */
using GALREVAN.Framework.BackgroundProcesses.ImportExport;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices.Order.Converter
{
    public class LibraryLineItemSearchDocumentConverter : BaseLineItemSearchDocumentConverter<OrderLineItem>, ISearchDocumentConverter<OrderLineItem>
    {
        /// <summary>
        /// ConvertToObject reads this for its lookup; when it is null, that method goes straight to
        /// building a new item.
        /// </summary>
        private readonly ISearchObjectGetterService<OrderLineItem> _searchObjectGetterService;
        /// <summary>
        /// Only BuildAdditionProperties uses this, to get CreatedOnDate from the converted
        /// line-item entity.
        /// </summary>
        private readonly IOrderLineItemFactory _orderLineItemFactory;
        public  LibraryLineItemSearchDocumentConverter(ISearchDocumentBuilder<OrderLineItem> searchDocumentBuilder, ISearchObjectGetterService<OrderLineItem> searchObjectGetterService, IOrderLineItemFactory orderLineItemFactory)
                : base(searchDocumentBuilder, searchObjectGetterService) {
            _searchObjectGetterService = searchObjectGetterService;
            _orderLineItemFactory = orderLineItemFactory;
        }
        public override async Task<SearchDocumentResponseModel> ConvertFromObject(OrderLineItem item)
        {
            // ParentIds holds only the owning OrderId, and Code carries ItemId.
            var doc = new SearchDocumentResponseModel()
            {
                Id = item.LineItemId.ToString(),
                ParentIds = { item.OrderId.ToString() },
                Title = item.ItemName,
                ObjectType = "lineitem-borrow",
                Code = item.ItemId,
                ApplicationId = item.ApplicationId.ToString()
            };

            doc.OriginalType = typeof(OrderLineItem).Name;

            if (item is IApplicationEntity applicationEntity)
            {
                doc.ApplicationId = applicationEntity.ApplicationId.ToString();
            }

            doc.ObjectGetterService = typeof(OrderLineItem).FullName;

            doc.AdditionProperties = new Dictionary<string, object>();

            // The order matters: BuildAdditionProperties runs before BuildMetadataContent, so
            // BorrowDate reads NgayMuon before that method rewrites it as an ISO date.
            await BuildOriginal(doc, item);
            await AddDocumentInfo(doc, item);
            await AddAclInfo(doc, item);
            await BuildAdditionProperties(doc, item);
            await BuildMetadataContent(doc, item);

            // The keyword is assigned before AddMoreKeywordInfo runs, so that step sees it in
            // place.
            doc.SearchKeyword = await BuildSearchKeyword(doc, item);

            await AddMoreKeywordInfo(doc, item);

            // An item with an empty ItemId gets an empty keyword and yields null here, unless
            // AddMoreKeywordInfo has filled the keyword in. Callers must handle a null document.
            if (string.IsNullOrWhiteSpace(doc.SearchKeyword))
                return null;

            return doc;
        }

        public override async Task<OrderLineItem> ConvertToObject(SearchDocumentResponseModel document)
        {
            // A stored item found by ApplicationId and Id is returned as is, and the document's
            // own fields are ignored.
            if (_searchObjectGetterService != null)
            {
                var foundItem = await _searchObjectGetterService.FindSearchObjectAsync(document.ApplicationId, document.Id);
                if (foundItem != null)
                    return foundItem;
            }

            var itemType = typeof(OrderLineItem);

            // When the lookup fails, a default-constructed item is filled from the document.
            var item = Activator.CreateInstance(itemType) as OrderLineItem;

            if (item is IIdEntity itemWithId)
            {
                try
                {
                    // Guid.Parse throws on a value like "abc"; the empty catch swallows it, so Id
                    // keeps its initial value.
                    itemWithId.Id = Guid.Parse(document.Id);
                }
                catch { }
            }

            if (item is IApplicationEntity itemWithApp)
            {
                try
                {
                    // Same as above: an unparsable ApplicationId leaves the property unchanged
                    // instead of failing the conversion.
                    itemWithApp.ApplicationId = Guid.Parse(document.ApplicationId);
                }
                catch { }
            }

            if (item is not null)
            {
                // Only the title is copied back into ItemName; every other field keeps its
                // default.
                if (!string.IsNullOrEmpty(document.Title))
                    item.ItemName = document.Title;
            }

            return item;
        }

        protected override async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, OrderLineItem item)
        {
            var sbKeyword = string.Empty;

            if (!string.IsNullOrEmpty(item.ItemId))
            {
                // ItemId is the only keyword source, so the keyword holds at most this one value.
                var itemNumber = Utils.StripHTML(item.ItemId);
                sbKeyword = AddKeyword(sbKeyword, itemNumber);
            }

            // Task.Delay(0) completes at once; the method does no other asynchronous work.
            await Task.Delay(0);
            return Utils.StripHTML(sbKeyword.Trim());
        }

        protected override async Task BuildMetadataContent(SearchDocumentResponseModel document, OrderLineItem item)
        {
            var metadataContentObjs = item.MetadataContentObjs;
            if (metadataContentObjs != null && metadataContentObjs.Any())
            {

                foreach (var metadataValue in metadataContentObjs)
                {
                    // These five fields are treated as dates. When GetDateTime returns a value,
                    // FieldValues becomes the "o" round-trip text (yyyy-MM-ddTHH:mm:ss.fffffffK);
                    // when it returns null, the original text stays. This also changes the item's
                    // own metadata objects.
                    if (metadataValue.FieldName == "NgayMuon" || metadataValue.FieldName == "NgayTra" || metadataValue.FieldName == "customTermEndDate" || metadataValue.FieldName == "952d" || metadataValue.FieldName == "910d")
                    {
                        metadataValue.FieldValues = LibraryMigrationHelper.GetDateTime(metadataValue.FieldValues)?.ToString("o", CultureInfo.InvariantCulture) ?? metadataValue.FieldValues;
                    }
                    TryAddProps(document.Metadata, metadataValue.FieldName, metadataValue.FieldValues);
                }
                // The serialization happens after the loop, so MetadataContentJson carries the
                // rewritten date values.
                TryAddProps(document.Metadata, "MetadataContentJson", JsonConvert.SerializeObject(metadataContentObjs));
            }
        }

        protected override async Task BuildAdditionProperties(SearchDocumentResponseModel document, OrderLineItem item)
        {
            var additionProperties = document.AdditionProperties;
            if (item is OrderLineItem order)
            {

                // This is awaited before any property is added; only its CreatedOnDate is used.
                var lineItemEntity = await _orderLineItemFactory.ConvertToLineItemEntity(order);

                TryAddProps(additionProperties, "Type", "lineitem-borrow");
                TryAddProps(additionProperties, "ItemId", order.ItemId);
                TryAddProps(additionProperties, "CustomerName", order.CustomerName);
                // Casting to int stores the enum's number, such as "2", not its name.
                TryAddProps(additionProperties, "OrderStatusObj", ((int)order.OrderStatusObj).ToString());
                TryAddProps(additionProperties, "OrderId", order.OrderId);
                TryAddProps(additionProperties, "OrderFormId", order.OrderFormId);
                // The null-conditional makes missing metadata give a null value for each of these
                // keys.
                TryAddProps(additionProperties, "MaPhieu", order.MetadataContentObjs?.GetFieldValueTexts("MaPhieu"));
                TryAddProps(additionProperties, "SoThe", order.MetadataContentObjs?.GetFieldValueTexts("SoThe"));
                TryAddProps(additionProperties, "KHPhanLoai", order.MetadataContentObjs?.GetFieldValueTexts("KHPhanLoai"));

                TryAddProps(additionProperties, "BorrowDate", ExcelHepler.GetFieldValue(order.MetadataContentObjs, "NgayMuon"));
                TryAddProps(additionProperties, "KhoTaiLieu", ExcelHepler.GetFieldValue(order.MetadataContentObjs, "KhoTaiLieu"));
                // The date is converted here itself because BuildMetadataContent has not run yet;
                // an unparsable value gives null.
                TryAddProps(additionProperties, "customTermEndDate", LibraryMigrationHelper.GetDateTime(ExcelHepler.GetFieldValue(order.MetadataContentObjs, "customTermEndDate"))?.ToString("o", CultureInfo.InvariantCulture));
                TryAddProps(additionProperties, "CreatedOnDate", lineItemEntity.CreatedOnDate);            
            
            }

            if (item is IBaseEntity baseEntity)
            {
                // Both this block and the one above pass a CreatedOnDate key, so which value stays
                // depends on TryAddProps.
                TryAddProps(additionProperties, "CreatedByUserId", baseEntity.CreatedByUserId);
                TryAddProps(additionProperties, "LastModifiedByUserId", baseEntity.LastModifiedByUserId);
                TryAddProps(additionProperties, "CreatedOnDate", baseEntity.CreatedOnDate);
                TryAddProps(additionProperties, "LastModifiedOnDate", baseEntity.LastModifiedOnDate);
            }

           
            await Task.Delay(0);
        }

    }
}
