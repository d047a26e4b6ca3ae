/*
 * Converts search-service hits into library record documents. The single-hit Create maps known
 * metadata tag keys and additional properties onto fields, rebuilds publication information from a
 * structured MetaField list, and finally lets search highlights replace the name. The collection
 * overload calls it once per hit. The pagination overload wraps that result and copies the paging
 * figures. Every overload is virtual, so a subclass can replace any stage.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SLibrary.Business.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.SLibrary.Business.ModelFactories
{
    public class FilenetRecordBaseModelFactory : ILibraryRecordSearchFactory
    {
        public virtual LibraryFilenetRecordSearchDocument Create(SearchDocumentResponseModel searchDocument)
        {
            var document = new LibraryFilenetRecordSearchDocument()
            {
                Id = Guid.Parse(searchDocument.Id),
                Code = searchDocument.AdditionProperties["Code"].ToString() ?? string.Empty
            };
            // Keys not listed in the switch are ignored; a malformed Guid or bool value makes
            // Parse throw and aborts the whole mapping.
            foreach (string key in searchDocument.Metadata.Keys)
            {
                switch (key)
                {
                    case "100a":
                        document.Author = searchDocument.Metadata[key].ToString();
                        break;
                    case "520a":
                        document.ShortDescription = searchDocument.Metadata[key].ToString();
                        break;
                    case "RecordCollectionId":
                        document.RecordCollectionId = Guid.Parse(searchDocument.Metadata[key].ToString());
                        break;
                    case "ArchiveTypeId":
                        document.ArchiveTypeId = Guid.Parse(searchDocument.Metadata[key].ToString());
                        break;
                    case "300a":
                    case "300b":
                    case "300c":
                        // Each part is prefixed with a space, so 300a "X" then 300b "Y" gives " X
                        // Y".
                        document.PhysicalDescription += " " + searchDocument.Metadata[key].ToString();
                        break;
                    case "082a":
                        // The result depends on key enumeration order: 082a "895" then 082b "N45"
                        // gives " 895/N45", while the reverse order gives "/N45 895".
                        document.DDCC = document.DDCC + " " + searchDocument.Metadata[key].ToString();
                        break;
                    case "082b":
                        document.DDCC = document.DDCC + "/" + searchDocument.Metadata[key].ToString();
                        break;
                    case "260a":
                    case "260b":
                    case "260c":
                        document.PublicationInformation += " " + searchDocument.Metadata[key].ToString();
                        break;
                    case "852j":
                        document.Variant = searchDocument.Metadata[key].ToString();
                        break;
                    case "041a":
                        document.Language = searchDocument.Metadata[key].ToString();
                        break;
                    case "Is_Digitized":
                        document.IsDigitized = bool.Parse(searchDocument.Metadata[key].ToString());
                        break;
                }
            }

            // This loop runs after the metadata loop, so an ArchiveTypeId found here overwrites
            // one parsed from metadata.
            foreach (string key in searchDocument.AdditionProperties.Keys)
            {
                switch (key)
                {
                    case "ParentId":
                        document.ParentId = Guid.Parse(searchDocument.AdditionProperties[key].ToString());
                        break;
                    case "AllCategories":
                        // The direct cast needs the stored value to be a List<object> at runtime,
                        // otherwise it throws InvalidCastException.
                        var categories = (List<object>)searchDocument.AdditionProperties[key];
                        document.AllCategories = categories.Select(x => x.ToString()).ToArray();
                        break;
                    case "AllCategoryNames":
                        var categoryNames = (List<object>)searchDocument.AdditionProperties[key];
                        document.AllCategoryNames = categoryNames.Select(x => x.ToString()).ToArray();
                        break;
                    case "MainCategory":
                        document.MainCategory = searchDocument.AdditionProperties[key].ToString();
                        break;
                    case "MainCategoryName":
                        document.MainCategoryName = searchDocument.AdditionProperties[key].ToString();
                        break;
                    case "ArchiveTypeName":
                        document.ArchiveTypeName = searchDocument.AdditionProperties[key].ToString();
                        break;
                    case "ArchiveTypeId":
                        document.ArchiveTypeId = Guid.Parse(searchDocument.AdditionProperties[key].ToString());
                        break;
                    case "NhanDe":
                        document.Name = searchDocument.AdditionProperties[key].ToString();
                        break;
                }
            }

            document.ImageUrl = searchDocument.ImageUrl;
            // Round-trips Metadata through JSON to read its "MetadataContentObj" entry as a
            // MetaField list; if the entry is absent, an empty list is used.
            var metadata = JObject.Parse(JsonConvert.SerializeObject(searchDocument.Metadata, Formatting.Indented))["MetadataContentObj"]?.ToObject<List<MetaField>>() ?? new List<MetaField>();

            // This discards the text built from 260a–c in the first loop, so only the MetaField
            // list sets publication information, and with no 260 fields it stays empty.
            document.PublicationInformation = string.Empty;
            //Publication place, publisher and date of publication, distribution, etc.
            List<MetaField> metaField260Fields = metadata
                .Where(x => (x.FieldName == "260a" || x.FieldName == "260b" || x.FieldName == "260c")).ToList();
            if (metaField260Fields != null && metaField260Fields.Any())
            {
                // The first field gives value, space, then trimmed suffix, and each later field
                // appends its prefix, a space and its value; for example, "A" with no suffix
                // followed by prefix ":" and value "B" gives "A : B".
                var publicationInformation = (metaField260Fields[0].FieldValues ?? string.Empty) + " " + metaField260Fields[0]?.SuffixValue?.Trim();
                for (var i = 1; i < metaField260Fields.Count; i++)
                {
                    publicationInformation += metaField260Fields[i]?.PrefixValue + " " + metaField260Fields[i].FieldValues;
                }

                document.PublicationInformation = publicationInformation;
            }

            // Filter Highlight
            if (searchDocument.Highlight != null && searchDocument.Highlight.Count > 0)
            {
                // Each matching highlight overwrites Name, so a TacGia highlight wins over TuKhoa,
                // which wins over NhanDe; an empty highlight list sets Name to the default value.
                if (searchDocument.Highlight?.ContainsKey("additionProperties.NhanDe") == true)
                {
                    document.Name = searchDocument.Highlight["additionProperties.NhanDe"].FirstOrDefault();
                }

                if (searchDocument.Highlight?.ContainsKey("additionProperties.TuKhoa") == true)
                {
                    document.Name = searchDocument.Highlight["additionProperties.TuKhoa"].FirstOrDefault();
                }

                if (searchDocument.Highlight?.ContainsKey("additionProperties.TacGia") == true)
                {
                    document.Name = searchDocument.Highlight["additionProperties.TacGia"].FirstOrDefault();
                }
            }
            return document;
        }

        public virtual IEnumerable<LibraryFilenetRecordSearchDocument> Create(IEnumerable<SearchDocumentResponseModel> searchDocuments)
        {
            // Null or empty input returns null rather than an empty sequence, so callers must
            // check for null.
            if (searchDocuments == null || !searchDocuments.Any())
            {
                return null;
            }

            var documents = new List<LibraryFilenetRecordSearchDocument>();
            foreach (var searchDocument in searchDocuments)
            {
                documents.Add(this.Create(searchDocument));
            }

            return documents;
        }

        /// <summary>
        /// Paging counters, groups and object types are copied unchanged; null Content stays null,
        /// and empty Content also becomes null through the collection overload.
        /// </summary>
        public virtual ExtraPaginationResponse<LibraryFilenetRecordSearchDocument> Create(ExtraPaginationResponse<SearchDocumentResponseModel> pagination)
        {
            var paginationResult = new ExtraPaginationResponse<LibraryFilenetRecordSearchDocument>()
            {
                TotalRecords = pagination.TotalRecords,
                CurrentPage = pagination.CurrentPage,
                PageSize = pagination.PageSize,
                NumberOfRecords = pagination.NumberOfRecords,
                TotalPages = pagination.TotalPages,
                PaginationGroups = pagination.PaginationGroups,
                ObjectTypes = pagination.ObjectTypes,
                Content = pagination.Content != null ? this.Create(pagination.Content) : null
            };
            return paginationResult;
        }
    }
}
