/*
 * Converts order groups into search documents and back again. ConvertToObject first asks the
 * getter service for the stored entity by application id and id. Only when the service returns
 * nothing does it build a bare instance from the document's id, application id and title. The
 * protected Build and Add methods each fill one part of a SearchDocumentResponseModel from an
 * item: identifiers, a flat property dictionary written through TryAddProps, and a metadata
 * dictionary merged from the item's two metadata collections. GetKeywordFromMetadata and
 * AddKeyword turn metadata JSON and free text into keyword strings.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices.Order.Converter
{
    public class BaseLineItemSearchDocumentConverter<T> : DefaultSearchDocumentConverter<T>, ISearchDocumentConverter<T> where T : OrderLineItem
    {
        /// <summary>
        /// A copy is kept here as well as in the base class so ConvertToObject can look up the
        /// stored entity; the constructor overwrites the default! placeholder.
        /// </summary>
        private readonly ISearchObjectGetterService<T> _searchObjectGetterService = default!;

        public BaseLineItemSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder, ISearchObjectGetterService<T> searchObjectGetterService)
            : base(searchDocumentBuilder, searchObjectGetterService)
        {
            _searchObjectGetterService = searchObjectGetterService;
        }

        /// <summary>
        /// A found entity is returned unchanged, so the document's title and ids are applied only
        /// to the newly created fallback instance.
        /// </summary>
        public virtual async Task<T?> ConvertToObject(SearchDocumentResponseModel document)
        {
            if (_searchObjectGetterService is not null)
            {
                var findObj = await _searchObjectGetterService.FindSearchObjectAsync(document.ApplicationId, document.Id);
                if (findObj is not null)
                {
                    return findObj;
                }
            }

            // Activator.CreateInstance needs a public parameterless constructor on T; without one
            // it throws, and the exception leaves this method.
            var returnItem = (T)Activator.CreateInstance(typeof(T));

            if (returnItem is IIdEntity itemWithId)
            {
                try
                {
                    // A null or non-GUID document Id makes Guid.Parse throw; the empty catch
                    // leaves Id at the constructor's value instead of failing the conversion.
                    itemWithId.Id = Guid.Parse(document.Id);
                }
                catch { }
            }

            if (returnItem is IApplicationEntity itemWithApp)
            {
                try
                {
                    itemWithApp.ApplicationId = Guid.Parse(document.ApplicationId);
                }
                catch { }
            }

            if (returnItem is not null)
            {
                // The document title maps onto CustomerName; a null or empty title keeps whatever
                // the constructor set.
                if (!string.IsNullOrEmpty(document.Title))
                    returnItem.CustomerName = document.Title;
            }
            return returnItem;
        }

        protected virtual async Task BuildOriginal(SearchDocumentResponseModel document, T item)
        {
            await Task.Delay(0);
        }

        protected virtual async Task AddDocumentInfo(SearchDocumentResponseModel document, T item)
        {
            if (item is IIdEntity itemWithId)
            {
                // Writes the item's identifiers back in Guid's default "D" text format, the same
                // strings ConvertToObject later parses and passes to the lookup.
                document.Id = itemWithId.Id.ToString();
            }

            if (item is IApplicationEntity itemWithApp)
            {
                document.ApplicationId = itemWithApp.ApplicationId.ToString();
            }

            await Task.Delay(0);
        }

        protected virtual Task AddAclInfo(SearchDocumentResponseModel document, T item)
        {
            return Task.CompletedTask;
        }

        protected virtual async Task AddMoreKeywordInfo(SearchDocumentResponseModel document, T item)
        {
            await Task.Delay(0);
        }

        protected virtual async Task BuildAdditionProperties(SearchDocumentResponseModel document, T item)
        {
            // Entries are written into the document's existing dictionary, so a value already
            // stored under the same normalized key is overwritten and unrelated entries are kept.
            var props = document.AdditionProperties;

            if (item is not null)
            {
                // Type is the same fixed literal for every line item; the other entries come from
                // the item and are dropped by TryAddProps when null.
                TryAddProps(props, "Type", "lineitem-borrow");
                TryAddProps(props, "ItemId", item.ItemId);
                TryAddProps(props, "CustomerName", item.CustomerName);
                TryAddProps(props, "Status", item.OrderStatusObj);
                TryAddProps(props, "OrderId", item.OrderId);
                TryAddProps(props, "OrderFormId", item.OrderFormId);
            }

            if (item is IBaseEntity baseItem)
            {
                TryAddProps(props, "CreatedByUserId", baseItem.CreatedByUserId);
                TryAddProps(props, "LastModifiedByUserId", baseItem.LastModifiedByUserId);
                TryAddProps(props, "CreatedOnDate", baseItem.CreatedOnDate);
                TryAddProps(props, "LastModifiedOnDate", baseItem.LastModifiedOnDate);
            }

            await Task.Delay(0);
        }

        protected virtual async Task BuildMetadataContent(SearchDocumentResponseModel document, T item)
        {
            // Build the metadatas to any object inherited from IMetadataObj

            Dictionary<string, object?> data = new Dictionary<string, object?>();

            // Both collections feed one dictionary, so a FieldName repeated within or across them
            // makes Dictionary.Add throw ArgumentException, and a null FieldName throws
            // ArgumentNullException.
            if (item is IMetadataContentObjs metaObjectOriginal)
            {   // .MetadataContentObjs
                if (metaObjectOriginal.MetadataContentObjs != null && metaObjectOriginal.MetadataContentObjs.Any())
                {
                    // .IMetadataContentObjs
                    foreach (var obj in metaObjectOriginal.MetadataContentObjs)
                    {
                        data.Add(obj.FieldName, obj.FieldValues);
                    }
                }
            }

            if (item is IMetadataObjs metaObject)
            {
                if (metaObject.MetadataObjs != null && metaObject.MetadataObjs.Any())
                {
                    // .IMetadataObjs
                    foreach (var obj in metaObject.MetadataObjs)
                    {
                        data.Add(obj.FieldName, obj.FieldValues);
                    }
                }
            }

            // Replaces any metadata already on the document rather than merging into it.
            document.Metadata = data;
            await Task.Delay(0);
        }

        protected virtual async Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, T item)
        {
            var sbKeyword = string.Empty;

            await Task.Delay(0);

            return Utils.StripHTML(sbKeyword.Trim());
        }

        protected virtual string GetKeywordFromMetadata(object? metadataObjectContent)
        {
            try
            {
                var strKeyWords = string.Empty;
                // Round-trips the object through JSON with Web defaults, which camel-case a
                // FieldValues member to "fieldValues"; the dynamic result is a JsonElement. Null
                // input, or content that isn't a JSON array, makes EnumerateArray fail and goes to
                // the outer catch.
                dynamic metadataContent = JsonSerializer.Deserialize<dynamic>(JsonSerializer.Serialize(metadataObjectContent, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
                foreach (JsonElement obj in metadataContent.EnumerateArray())
                {
                    try
                    {
                        // GetProperty is case-sensitive and throws for an element without
                        // "fieldValues" or one that isn't an object; the inner catch skips only
                        // that element. ToString returns a string's text, or the raw JSON of an
                        // array or object.
                        var strTmp = obj.GetProperty("fieldValues").ToString();
                        if (!string.IsNullOrWhiteSpace(strTmp))
                        {
                            // Each value gets a leading space, so elements holding "red" and
                            // "blue" give " red blue"; HTML is stripped only on the fallback path.
                            strKeyWords += " " + strTmp;
                        }
                    }
                    catch
                    {
                    }
                }

                return strKeyWords;
            }
            catch
            {
                return Utils.StripHTML(metadataObjectContent?.ToString() ?? string.Empty);
            }
        }

        protected virtual string GetKeywordFromMetadata(string metaContent)
        {
            try
            {
                var strKeyWords = string.Empty;
                // Uses default options, so property names must be exactly "fieldValues"; each item
                // arrives as a JsonElement and is read as in the object overload. The JSON literal
                // null returns empty, while invalid JSON or a non-array throws and returns the raw
                // text with HTML stripped.
                var metadataContent = JsonSerializer.Deserialize<List<object>>(metaContent);
                if (metadataContent == null)

                {
                    return string.Empty;

                }
                foreach (JsonElement obj in metadataContent)
                {
                    try
                    {
                        var strTmp = obj.GetProperty("fieldValues").ToString();
                        if (!string.IsNullOrWhiteSpace(strTmp))
                        {
                            strKeyWords += " " + strTmp;
                        }
                    }
                    catch
                    {
                    }
                }

                return strKeyWords;
            }
            catch
            {
                return Utils.StripHTML(metaContent);
            }
        }

        protected virtual void TryAddProps(Dictionary<string, object?> props, string key, object? value)
        {
            if (value != null)
            {
                // Null values and whitespace-only strings are skipped and never overwrite an
                // existing entry; zero, false and other non-string values are stored.
                if (value is string && string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return;
                }

                // Normalize Property Name
                key = ElasticUtils.BuildKey(key);
                // Lookup and insert both use the normalized key, so two raw keys that BuildKey
                // maps alike share one entry and the later write wins.
                if (props.ContainsKey(key))
                {
                    props[key] = value;
                }
                else
                {
                    props.Add(key, value);
                }
            }
        }

        protected virtual string AddKeyword(string currentKeyword, string additionKeywords)
        {
            // Splits on commas, periods and semicolons, so "3.5" yields the terms "3" and "5";
            // pieces that are empty or all whitespace are ignored.
            var splitValues = additionKeywords.Split(new char[] { ',', '.', ';' });
            foreach (var str in splitValues.Where(x => !string.IsNullOrEmpty(x.Trim())))
            {
                var val = Utils.StripHTML(str)
                    .ToLower()
                    .Trim();
                // Duplicates are detected by substring match on the whole accumulated string: with
                // currentKeyword "hoang," the term "an" is skipped. A term that is empty after
                // stripping is never added, because Contains("") is true.
                if (!currentKeyword.Contains(val))
                {
                    currentKeyword += val + ",";
                }
            }

            foreach (var str in splitValues.Where(x => !string.IsNullOrEmpty(x.Trim())))
            {
                // The second pass appends the RemoveVietnameseSign form of each term; a form equal
                // to the first-pass term is already present and is skipped.
                var val = Utils.RemoveVietnameseSign(Utils.StripHTML(str).ToLower())
                    .Trim();
                if (!currentKeyword.Contains(val))
                {
                    currentKeyword += val + ",";
                }
            }

            // Every appended term ends with a comma, so "" plus "Apple; pear" gives "apple,pear,";
            // currentKeyword itself is not lowercased.
            return currentKeyword;
        }
    }
}
