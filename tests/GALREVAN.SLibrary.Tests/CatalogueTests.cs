/*
 * xUnit tests that save nodes through INodeService under a new application from
 * TestHost.NewApplication, each in its own scope of TestHost.Provider, and read them back through
 * ISearchService or the library record and copy search services. They pin down the index
 * properties of records, copies, news articles and categories, keyword search with highlighting,
 * what a patch and a deletion leave, and the refusal of text in a numeric meta class field.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Metadata.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SLibrary.Business;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.SLibrary.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Reads the record and its first copy back by Id, then deletes that copy and expects its
        /// document to be gone from the index.
        /// </summary>
        [Fact]
        public async Task Saved_records_and_copies_are_indexed_with_the_library_properties()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var (record, first, _) = await Catalogue.SaveRecordWithCopies(scope.Get<INodeService>(), appId, actor);
            var search = scope.Get<ISearchService>();

            var recordDoc = (await search.FilterSearchDocumentAsync(appId, new FileSearchQueryModel { Id = record.Id })).Content.Single();
            var copyDoc = (await search.FilterSearchDocumentAsync(appId, new FileSearchQueryModel { Id = first.Id })).Content.Single();

            var props = recordDoc.AdditionProperties;
            // The expected values are those entered in Catalogue.Record: TacGia is 100a, TuKhoa
            // joins 650a and 653 with a comma, PhanLoai is 082a, NamXuatBan is 260c, and
            // NhaXuatBan joins 260a, 260b and 260c.
            Assert.Equal(("Nguyễn Văn An", "Tin học,C#", "005.13", "2024", "Hà Nội,Giáo dục,2024"), (props["TacGia"], props["TuKhoa"], props["PhanLoai"], props["NamXuatBan"], props["NhaXuatBan"]));
            Assert.Equal((Catalogue.ArchiveType.ToString(), "Mua", "false", "filenet-record"), (props["ArchiveTypeId"], props["ArchiveTypeName"], props["Is_Digitized"], props["Type"]));
            // 910d was entered day first as "20/11/2026"; the indexed text need only parse as 20
            // November 2026.
            Assert.Equal(new DateTime(2026, 11, 20), DateTime.Parse((string)recordDoc.Metadata["910d"]));
            Assert.False(props.ContainsKey("DangKyCaBiet"));
            // On a copy, DangKyCaBiet is its Code, KhoTaiLieu is 852b, and ArchiveTypeId holds the
            // 952y text "Sách" rather than a Guid.
            Assert.Equal((first.Code, "Kho A", "Sách", record.Id.ToString()), (copyDoc.AdditionProperties["DangKyCaBiet"], copyDoc.AdditionProperties["KhoTaiLieu"], copyDoc.AdditionProperties["ArchiveTypeId"], copyDoc.AdditionProperties["ParentId"]));
            Assert.False(copyDoc.AdditionProperties.ContainsKey("Is_Digitized"));
            // Unlike 910d, the copy's 952d "15/11/2026" is pinned as exact round-trip text with no
            // offset.
            Assert.Equal("2026-11-15T00:00:00.0000000", copyDoc.Metadata["952d"]);

            await scope.Get<INodeService>().DeleteAsync(appId, "variant", first.Id, actor);
            Assert.Empty((await search.FilterSearchDocumentAsync(appId, new FileSearchQueryModel { Id = first.Id })).Content);
        }

        /// <summary>
        /// A 952d of "chưa rõ", which is no date, must stay word for word both in the index and on
        /// the saved node.
        /// </summary>
        [Fact]
        public async Task A_copy_date_that_is_no_date_is_kept_as_written_and_a_copy_gets_no_keywords()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var undated = Catalogue.Copy(Catalogue.Record(), "DKCB-X");
            undated.MetadataObj.Single(x => x.FieldName == "952d").FieldValues = "chưa rõ";

            await scope.Get<INodeService>().SaveAsync(appId, undated, false, false, actor);

            var document = (await scope.Get<ISearchService>().FilterSearchDocumentAsync(appId, new FileSearchQueryModel { Id = undated.Id })).Content.Single();
            Assert.Equal(("chưa rõ", "chưa rõ"), (document.Metadata["952d"], undated.MetadataObj.GetMetaFieldValue("952d")));
            // The converter gets its constructor arguments from the scope through
            // ActivatorUtilities and runs on the same node, so its output is checked without the
            // index in between.
            var converted = await ActivatorUtilities.CreateInstance<Business.SearchServices.Converter.LibraryNodeSearchDocumentConverter>(scope.ServiceProvider).ConvertFromObject(undated);
            Assert.Equal("chưa rõ", converted.Metadata["952d"]);
            // Copy adds neither 650a nor 653, and the converted copy must have no TuKhoa key at
            // all.
            Assert.False(converted.AdditionProperties.ContainsKey("TuKhoa"));
        }

        /// <summary>
        /// Covers the full list, the paged result and the lookup by Id; of the three saved nodes
        /// only the record is a "filenet-record", so each finds one.
        /// </summary>
        [Fact]
        public async Task A_saved_record_is_found_with_its_catalogue_fields()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var (record, _, _) = await Catalogue.SaveRecordWithCopies(scope.Get<INodeService>(), appId, actor);
            var records = scope.Get<ILibraryRecordSearchService>();
            var query = new FileSearchQueryModel { Type = "filenet-record" };

            var all = (await records.ListAllAsync(appId, query)).ToList();
            var page = await records.GetAllAsync(appId, query);
            var found = await records.FindAsync(appId, record.Id);

            var document = Assert.Single(all);
            Assert.Equal(1, page.TotalRecords);
            Assert.Equal(record.Id, found.Id);
            // Codes come back lowercased: "REC-3f9a1c" becomes "rec-3f9a1c", since the Guid digits
            // are already lowercase.
            Assert.Equal(record.Code.ToLower(), found.Code);
            // The name joins 245a and 245b; splitting on spaces and rejoining with single spaces
            // lets any run of spaces between them pass.
            Assert.Equal("Lập trình C# cơ bản và nâng cao", string.Join(" ", found.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            Assert.Equal("Nguyễn Văn An", found.Author);
            // DDCC joins 082a and 082b with "/" after a leading space; a copy's DDC further on has
            // no such space.
            Assert.Equal(" 005.13/NG-L", found.DDCC);
            Assert.Equal("Giáo trình lập trình", found.ShortDescription);
            Assert.Equal("vie", found.Language);
            Assert.Equal(Catalogue.Collection, found.RecordCollectionId);
            Assert.Equal(Catalogue.ArchiveType, found.ArchiveTypeId);
            Assert.Equal("Mua", found.ArchiveTypeName);
            Assert.StartsWith("Hà Nội", found.PublicationInformation);
            Assert.Contains("2024", found.PublicationInformation);
            // Category codes are the selection codes lowercased, "TH" to "th" and "Giáotrình" to
            // "giáotrình", with the main one first, while the names keep the selection keys.
            Assert.Equal("th", found.MainCategory);
            Assert.Equal("Tin học", found.MainCategoryName);
            Assert.Equal(new[] { "th", "giáotrình" }, found.AllCategories);
            Assert.Equal(new[] { "Tin học", "Giáo trình" }, found.AllCategoryNames);
            Assert.Equal(found.Name, document.Name);
        }

        [Fact]
        public async Task A_title_word_finds_the_record_with_its_name_highlighted()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var nodes = scope.Get<INodeService>();
            var (record, _, _) = await Catalogue.SaveRecordWithCopies(nodes, appId, actor);
            // This second record matches the first in every field except title and extra
            // collection, 520a "Giáo trình lập trình" included, so the single hit expected for
            // "lập trình" shows the keyword is not matched in 520a.
            await nodes.SaveAsync(appId, Catalogue.Record("Cơ sở dữ liệu", "Tham khảo"), false, false, actor);

            var result = await scope.Get<ILibraryRecordSearchService>().FilterAsync(appId, new FileSearchQueryModel { Type = "filenet-record", Keyword = "lập trình" });

            var document = Assert.Single(result.Content);
            Assert.Equal(record.Id, document.Id);
            // Each matched word is wrapped in em tags with its stored casing, "Lập" rather than
            // the query's "lập".
            Assert.StartsWith("<em>Lập</em> <em>trình</em> C#", document.Name);
            Assert.Equal(2, (await scope.Get<ILibraryRecordSearchService>().FilterAsync(appId, new FileSearchQueryModel { Type = "filenet-record" })).TotalRecords);
        }

        [Fact]
        public async Task A_records_copies_are_listed_patched_and_gone_with_their_record()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var nodes = scope.Get<INodeService>();
            var copies = scope.Get<ILibraryVariantSearchService>();
            var (record, first, second) = await Catalogue.SaveRecordWithCopies(nodes, appId, actor);

            var listed = (await copies.ListByParentIdAsync(appId, record.Id)).OrderBy(x => x.Code).ToList();
            Assert.Equal(new[] { first.Code, second.Code }.OrderBy(x => x).Select(x => x.ToLower()), listed.Select(x => x.Code));
            Assert.All(listed, copy =>
            {
                // DDC comes from 082a and 082b, Status from 9520 "true", WarehouseName from 852b,
                // WarehouseId from 952b and DocumentType from 952y.
                Assert.Equal("005.13/NG-L", copy.DDC);
                Assert.True(copy.Status);
                Assert.Equal("Kho A", copy.WarehouseName);
                Assert.Equal("K1", copy.WarehouseId);
                Assert.Equal("Sách", copy.DocumentType);
                Assert.Equal(new DateTime(2026, 11, 15), DateTime.Parse(copy.AdditionalDate));
                Assert.Equal(appId, copy.ApplicationId);
            });

            // Only 9520 changes, to "false" with the text "Ngừng lưu thông"; the patch must reach
            // Status while the copy count stays at 2.
            first.MetadataObj.SetMetaFieldValue("9520", "false", "Ngừng lưu thông", MetafieldTypeEnum.Select_option);
            await nodes.PatchUpdateInfoAsync(appId, new[] { first }, actor);
            Assert.False((await copies.FindAsync(appId, first.Id)).Status);
            Assert.Equal(2, (await copies.FilterAsync(appId, new FileSearchQueryModel { Type = "variant" })).TotalRecords);

            // Once its record is deleted, ListAllAsync is expected to give null, not an empty
            // sequence.
            await nodes.DeleteAsync(appId, record.Id, actor);
            Assert.Null(await scope.Get<ILibraryRecordSearchService>().ListAllAsync(appId, new FileSearchQueryModel { Type = "filenet-record" }));
        }

        [Fact]
        public async Task News_articles_and_categories_get_their_builders_properties()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var nodes = scope.Get<INodeService>();
            var category = new NodeEntity { Id = Guid.NewGuid(), Type = "highlight-category", Name = "Tin nổi bật", Code = "tin-noi-bat", SortOrder = 3, IsSearchable = true };
            var article = new NodeEntity
            {
                Id = Guid.NewGuid(), ParentId = category.Id, Type = "news-article", Name = "<b>Khai trương</b> thư viện", Code = "khai-truong", Content = "Nội dung",
                MetadataObj = new List<MetaField>
                {
                    Catalogue.Field("SubTitle", "<p>Phụ đề</p>"), Catalogue.Field("ContentTypeObj", "Video"), Catalogue.Field("PriorityObj", "High"),
                    Catalogue.Field("Authors", "[{\"UserId\":\"" + actor.UserId + "\",\"Name\":\"An\"}]"), Catalogue.Field("IsLocking", "true"),
                    Catalogue.Field("IsShowImageTopInPortalView", "false")
                },
                LabelsObjs = new() { new() { ObjectCode = "su-kien" } }
            };
            await nodes.SaveAsync(appId, new[] { category, article }, false, actor);
            var search = scope.Get<ISearchService>();

            var articleDoc = Assert.Single((await search.FilterSearchDocumentAsync(appId, new FileSearchQueryModel { Type = "news-article" })).Content);
            var categoryDoc = Assert.Single((await search.FilterSearchDocumentAsync(appId, new FileSearchQueryModel { Type = "highlight-category" })).Content);

            Assert.Equal("Khai trương thư viện", articleDoc.AdditionProperties["Title"]);
            Assert.Equal("Phụ đề", articleDoc.AdditionProperties["SubTitle"]);
            Assert.Equal(category.Id.ToString(), articleDoc.AdditionProperties["MainCategoryId"]);
            Assert.Equal(new List<object> { "su-kien" }, articleDoc.AdditionProperties["Labels"]);
            Assert.Equal(new List<object> { actor.UserId.ToString() }, articleDoc.AdditionProperties["AuthorIds"]);
            Assert.Equal(new[] { category.Id.ToString() }, articleDoc.ParentIds);
            Assert.Equal("Nội dung", articleDoc.Content);
            Assert.Equal("tin-noi-bat", categoryDoc.AdditionProperties["SeoUri"]);
            // Convert.ToInt64 lets SortOrder pass whatever numeric type the document holds for 3.
            Assert.Equal(3L, Convert.ToInt64(categoryDoc.AdditionProperties["SortOrder"]));
            // SeoUri is the category's Code, and a category without a ParentId gives Guid.Empty as
            // text.
            Assert.Equal(Guid.Empty.ToString(), categoryDoc.AdditionProperties["ParentId"]);
            Assert.Equal("highlight-category", categoryDoc.AdditionProperties["Type"]);
        }

        [Fact]
        public async Task A_node_whose_meta_class_makes_a_field_numeric_is_refused_a_word()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            scope.Get<InMemoryMetaClassRepository>().Save(appId, new MetaClass { Code = "periodical", MetaFields = new() { new() { FieldName = "Issue", FieldType = MetafieldTypeEnum.Number } } });
            var node = new NodeEntity { Type = "periodical", Name = "Tạp chí", MetadataObj = new() { Catalogue.Field("Issue", "abc") } };

            var error = await Assert.ThrowsAsync<ArgumentException>(() => scope.Get<INodeService>().SaveAsync(appId, node, false, false, actor));

            Assert.Equal("FieldValue must be numeric.", error.Message);
        }
    }
}
