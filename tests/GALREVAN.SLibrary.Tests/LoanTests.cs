/*
 * Exercises the search side of loan slips. Slips saved through IOrderService are indexed both as
 * slip documents and as one document per borrowed item. The tests query these back by status,
 * dates, store, card number and text, convert documents to objects, bulk-index and delete items,
 * and cover applications without search settings. Most tests start from SaveSlips, whose three
 * slips give known expected results, and each test uses a fresh application so counts are
 * unaffected by other tests.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;
using GALREVAN.SLibrary.Business.Model;
using GALREVAN.SLibrary.Business.SearchServices.Order;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.SLibrary.Tests
{
    public class LoanTests
    {
        /// <summary>
        /// Saves three slips in turn. PM-001 has card TV-001, borrowed 2026-11-01, due 11-15, Kho
        /// A, status New, with items DK-1 and DK-2. PM-002 has TV-002, borrowed 11-05, due 11-20,
        /// Kho B, Completed, with DK-3. PM-003 has TV-001, borrowed 11-09, due 11-30, Kho A,
        /// InProgress, with DK-4. The slips are returned so tests can compare Ids.
        /// </summary>
        private static async Task<(Guid AppId, OrderGroup[] Slips)> SaveSlips(IServiceScope scope)
        {
            var (appId, actor) = TestHost.NewApplication();
            var orders = scope.Get<IOrderService>();
            var slips = new[]
            {
                Loans.Slip(appId, "PM-001", "TV-001", "2026-11-01", new DateTime(2026, 11, 15), "Kho A", OrderStatusEnum.New, ("DK-1", OrderStatusEnum.New), ("DK-2", OrderStatusEnum.New)),
                Loans.Slip(appId, "PM-002", "TV-002", "2026-11-05", new DateTime(2026, 11, 20), "Kho B", OrderStatusEnum.Completed, ("DK-3", OrderStatusEnum.Completed)),
                Loans.Slip(appId, "PM-003", "TV-001", "2026-11-09", new DateTime(2026, 11, 30), "Kho A", OrderStatusEnum.InProgress, ("DK-4", OrderStatusEnum.InProgress)),
            };
            foreach (var slip in slips)
            {
                await orders.SaveAsync(slip, actor);
            }
            return (appId, slips);
        }

        /// <summary>
        /// Returns each slip document's Code in search order. Code carries the slip number, so
        /// results read as "PM-…".
        /// </summary>
        private static async Task<string[]> SlipNumbers(IServiceScope scope, LibraryBaseOrderQueryModel query)
            => (await scope.Get<ILibraryBaseOrderSearchService>().FilterSearchDocumentAsync(query.ApplicationId, query)).Content.Select(x => x.Code).ToArray();

        /// <summary>
        /// Returns item codes sorted, so the assertions do not depend on the order in which items
        /// come back.
        /// </summary>
        private static async Task<string[]> ItemIds(IServiceScope scope, LibraryLineItemQueryModel query)
            => (await scope.Get<ILibraryLineItemSearchService>().FilterSearchDocumentAsync(query.ApplicationId, query)).Content.Select(x => x.Code).OrderBy(x => x).ToArray();

        [Fact]
        public async Task Saved_slips_are_found_as_borrow_slips_newest_number_first()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, slips) = await SaveSlips(scope);

            // FilterAsync returns OrderGroup objects rather than raw documents. Without a Sort,
            // the newest number comes first.
            var result = await scope.Get<ILibraryBaseOrderSearchService>().FilterAsync(appId, new LibraryBaseOrderQueryModel { ApplicationId = appId, Type = "borrow" });

            Assert.Equal(new[] { "PM-003", "PM-002", "PM-001" }, result.Content.Select(x => x.OrderNumber));
            // The last result is PM-001, the first slip saved, which matches slips[0].
            var first = result.Content.Last();
            Assert.Equal((slips[0].Id, "Bạn đọc TV-001", OrderStatusEnum.New, new DateTime(2026, 11, 15)), (first.Id, first.CustomerName, first.StatusEnumObj, first.CustomTermEndDate.Value));
            // The address line, the card number on the address metadata and the slip metadata all
            // survive the round trip through the index.
            Assert.Equal("12 Lý Thường Kiệt", first.AddressEntities.Single().Line1);
            Assert.Equal("TV-001", first.AddressEntities.Single().MetadataContentObjs.GetFieldValue("SoThe"));
            Assert.Equal("PM-001", first.MetadataContentObjs.GetFieldValue("MaPhieu"));
        }

        [Fact]
        public async Task Slips_are_filtered_by_status_dates_store_property_and_text()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, _) = await SaveSlips(scope);
            // A fresh model for each filter keeps earlier filters from carrying over.
            LibraryBaseOrderQueryModel Query() => new() { ApplicationId = appId, Type = "borrow" };

            Assert.Equal(new[] { "PM-002" }, await SlipNumbers(scope, new LibraryBaseOrderQueryModel { ApplicationId = appId, Type = "borrow", StatusEnumObj = OrderStatusEnum.Completed }));
            var borrowed = Query();
            // Both ends are inclusive: PM-003 (11-09) and PM-002 (11-05) match, while PM-001
            // (11-01) falls below the lower bound.
            borrowed.MetaDataQueries = Loans.Filter("NgayMuon", ("GE", "2026-11-02"), ("LE", "2026-11-09"));
            Assert.Equal(new[] { "PM-003", "PM-002" }, await SlipNumbers(scope, borrowed));
            var due = Query();
            (due.CustomTermEndDateFrom, due.CustomTermEndDateTo) = (new DateTime(2026, 11, 16), new DateTime(2026, 11, 30));
            Assert.Equal(new[] { "PM-003", "PM-002" }, await SlipNumbers(scope, due));
            var store = Query();
            store.MetaDataQueries = Loans.Filter("KhoTaiLieu", ("EQ", "Kho A"));
            Assert.Equal(new[] { "PM-003", "PM-001" }, await SlipNumbers(scope, store));
            var card = Query();
            // SoThe lives on the address metadata, and Property still matches it; only PM-002 has
            // card TV-002.
            card.Property = new() { ["SoThe"] = "TV-002" };
            Assert.Equal(new[] { "PM-002" }, await SlipNumbers(scope, card));
            var text = Query();
            // The lower-case "pm-001" still finds PM-001, so the text match ignores case.
            text.ListTextSearch = new() { "pm-001" };
            Assert.Equal(new[] { "PM-001" }, await SlipNumbers(scope, text));
            var sorted = Query();
            // An explicit sort replaces the default newest-first order.
            sorted.Sort = "OrderNumber asc";
            Assert.Equal(new[] { "PM-001", "PM-002", "PM-003" }, await SlipNumbers(scope, sorted));
            // No slip of type "reservation" was saved, so this search is empty.
            Assert.Empty(await SlipNumbers(scope, new LibraryBaseOrderQueryModel { ApplicationId = appId, Type = "reservation" }));
        }

        [Fact]
        public async Task Borrowed_items_are_found_by_card_type_status_dates_and_store()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, slips) = await SaveSlips(scope);
            // slips and their items share the application's index: item searches name the "borrow" type
            LibraryLineItemQueryModel Query(params List<GALREVAN.Metadata.Models.Query.MetadataQuery>[] filters)
                => new() { ApplicationId = appId, MetaDataQueries = filters.SelectMany(x => x).Concat(Loans.Filter("Type", ("EQ", "borrow"))).ToList() };

            var items = await scope.Get<ILibraryLineItemSearchService>().FilterAsync(appId, Query(Loans.Filter("SoThe", ("EQ", "TV-001"))));
            // Card TV-001 is on both PM-001 and PM-003, so their items DK-1, DK-2 and DK-4 match.
            Assert.Equal(new[] { "DK-1", "DK-2", "DK-4" }, items.Content.Select(x => x.ItemId).OrderBy(x => x));
            var item = items.Content.Single(x => x.ItemId == "DK-4");
            // An item document keeps its own name and status, plus the Id of the slip it came
            // from.
            Assert.Equal(("Sách DK-4", slips[2].Id, OrderStatusEnum.InProgress), (item.ItemName, item.OrderId, item.OrderStatusObj));

            Assert.Equal(new[] { "DK-1", "DK-2", "DK-3", "DK-4" }, await ItemIds(scope, Query()));
            var completed = Query();
            // OrderStatusObj filters on a single item status, while ListOrderStatusObj below
            // matches any of several.
            completed.OrderStatusObj = OrderStatusEnum.Completed;
            Assert.Equal(new[] { "DK-3" }, await ItemIds(scope, completed));
            var statuses = Query();
            statuses.ListOrderStatusObj = new() { OrderStatusEnum.Completed, OrderStatusEnum.InProgress };
            Assert.Equal(new[] { "DK-3", "DK-4" }, await ItemIds(scope, statuses));
            // GE 2026-11-05 includes PM-002's boundary date, so DK-3 and DK-4 match.
            Assert.Equal(new[] { "DK-3", "DK-4" }, await ItemIds(scope, Query(Loans.Filter("NgayMuon", ("GE", "2026-11-05")))));
            // Items due up to 2026-11-20 inclusive are DK-1 and DK-2 (due 11-15) and DK-3 (due
            // 11-20).
            Assert.Equal(new[] { "DK-1", "DK-2", "DK-3" }, await ItemIds(scope, Query(Loans.Filter("CustomTermEndDate", ("LE", "2026-11-20")))));
            Assert.Equal(new[] { "DK-3" }, await ItemIds(scope, Query(Loans.Filter("KhoTaiLieu", ("EQ", "Kho B")))));
        }

        [Fact]
        public async Task A_borrow_date_that_is_no_date_is_kept_as_written()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            // The borrow date is text that is not a date.
            var slip = Loans.Slip(appId, "PM-009", "TV-009", "chưa rõ", new DateTime(2026, 11, 15), "Kho A", OrderStatusEnum.New, ("DK-9", OrderStatusEnum.New));

            await scope.Get<IOrderService>().SaveAsync(slip, actor);

            var slipDocument = (await scope.Get<ILibraryBaseOrderSearchService>().FilterSearchDocumentAsync(appId, new LibraryBaseOrderQueryModel { ApplicationId = appId, Type = "borrow" })).Content.Single();
            var itemDocument = (await scope.Get<ILibraryLineItemSearchService>().FilterSearchDocumentAsync(appId, new LibraryLineItemQueryModel { ApplicationId = appId, MetaDataQueries = Loans.Filter("Type", ("EQ", "borrow")) })).Content.Single();
            // Both the slip document and the item document keep the text unchanged.
            Assert.Equal(("chưa rõ", "chưa rõ"), (slipDocument.Metadata["NgayMuon"], itemDocument.Metadata["NgayMuon"]));
            // Saving also leaves the in-memory slip and its item holding the original text.
            Assert.Equal(("chưa rõ", "chưa rõ"), (slip.MetadataContentObjs.GetFieldValue("NgayMuon"), slip.OrderForms.Single().LineItems.Single().MetadataContentObjs.GetFieldValue("NgayMuon")));
        }

        [Fact]
        public async Task Many_items_are_indexed_in_one_call_and_deleted_again()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, _) = TestHost.NewApplication();
            var indexer = scope.Get<ISearchObjectService<OrderLineItem>>();
            // Creates sixty items with no metadata, indexed directly through the search object
            // service without saving any slip.
            var items = Enumerable.Range(0, 60).Select(i => new OrderLineItem { LineItemId = Guid.NewGuid(), ApplicationId = appId, OrderId = Guid.NewGuid(), ItemId = $"DK-{i:00}", ItemName = $"Sách {i}" }).ToList();
            var borrow = new LibraryLineItemQueryModel { ApplicationId = appId, PageSize = 100, MetaDataQueries = Loans.Filter("Type", ("EQ", "borrow")) };

            // IndexAsync returns one entry per item indexed.
            Assert.Equal(60, (await indexer.IndexAsync(appId, items)).Count());
            Assert.Equal(60, (await scope.Get<ILibraryLineItemSearchService>().FilterSearchDocumentAsync(appId, borrow)).TotalRecords);
            await indexer.DeleteAsync(appId, items[0].LineItemId);
            // One item is removed by Guid and nine more (indices 1 to 9) in a single call by
            // string id, so 60 − 1 − 9 = 50 remain.
            await indexer.DeleteManyAsync(appId.ToString(), items.Skip(1).Take(9).Select(x => x.LineItemId.ToString()));
            Assert.Equal(50, (await scope.Get<ILibraryLineItemSearchService>().FilterSearchDocumentAsync(appId, borrow)).TotalRecords);
        }

        [Fact]
        public async Task Documents_convert_back_to_the_stored_slip_and_item()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, slips) = await SaveSlips(scope);
            // Last in the default newest-first order is PM-001, the slip with two items.
            var slipDocument = (await scope.Get<ILibraryBaseOrderSearchService>().FilterSearchDocumentAsync(appId, new LibraryBaseOrderQueryModel { ApplicationId = appId, Type = "borrow" })).Content.Last();
            // Only DK-3, on PM-002, has the Completed status.
            var itemDocument = (await scope.Get<ILibraryLineItemSearchService>().FilterSearchDocumentAsync(appId, new LibraryLineItemQueryModel { ApplicationId = appId, OrderStatusObj = OrderStatusEnum.Completed })).Content.Single();

            var slip = await scope.Get<ISearchDocumentConverter<OrderGroup>>().ConvertToObject(slipDocument);
            var item = await scope.Get<ISearchDocumentConverter<OrderLineItem>>().ConvertToObject(itemDocument);

            // The converted slip has PM-001's Id and its two line items, and the converted item
            // points back at PM-002.
            Assert.Equal(2, slip.OrderForms.Single().LineItems.Count);
            Assert.Equal(slips[0].Id, slip.Id);
            Assert.Equal((slips[1].Id, "DK-3"), (item.OrderId, item.ItemId));
        }

        [Fact]
        public async Task An_application_without_search_settings_gets_no_result()
        {
            using var scope = TestHost.Provider.CreateScope();
            var unknown = Guid.NewGuid();

            // For an application with no search settings, the document searches return null, while
            // FilterAsync below returns an empty page.
            Assert.Null(await scope.Get<ILibraryBaseOrderSearchService>().FilterSearchDocumentAsync(unknown, new LibraryBaseOrderQueryModel { ApplicationId = unknown }));
            Assert.Null(await scope.Get<ILibraryLineItemSearchService>().FilterSearchDocumentAsync(unknown, new LibraryLineItemQueryModel { ApplicationId = unknown }));
            Assert.Empty((await scope.Get<ILibraryBaseOrderSearchService>().FilterAsync(unknown, new LibraryBaseOrderQueryModel { ApplicationId = unknown })).Content);
            Assert.Empty((await scope.Get<ILibraryLineItemSearchService>().FilterAsync(unknown, new LibraryLineItemQueryModel { ApplicationId = unknown })).Content);
            // Concrete services created directly from the provider, rather than resolved by
            // interface, behave the same way.
            Assert.Empty((await ActivatorUtilities.CreateInstance<Business.SearchServices.LibraryBaseOrderSearchService>(scope.ServiceProvider).FilterAsync(unknown, new LibraryBaseOrderQueryModel { ApplicationId = unknown })).Content);
            Assert.Empty((await ActivatorUtilities.CreateInstance<Business.SearchServices.LibraryLineItemSearchService>(scope.ServiceProvider).FilterAsync(unknown, new LibraryLineItemQueryModel { ApplicationId = unknown })).Content);
        }

        [Fact]
        public void Metadata_keywords_are_read_from_a_list_of_fields()
        {
            using var scope = TestHost.Provider.CreateScope();
            var metadata = new List<MetadataValue> { new() { FieldName = "SoThe", FieldValues = "TV-001" }, new() { FieldName = "KhoTaiLieu", FieldValues = "Kho A" } };

            // Each value is prefixed with one space and kept in list order, so two values give "
            // TV-001 Kho A". Null metadata gives an empty string.
            Assert.Equal(" TV-001 Kho A", ActivatorUtilities.CreateInstance<KeywordLineItemConverter>(scope.ServiceProvider).Keywords(metadata));
            Assert.Equal(" TV-001 Kho A", ActivatorUtilities.CreateInstance<KeywordOrderConverter>(scope.ServiceProvider).Keywords(metadata));
            Assert.Equal("", ActivatorUtilities.CreateInstance<KeywordLineItemConverter>(scope.ServiceProvider).Keywords(null));
            Assert.Equal("", ActivatorUtilities.CreateInstance<KeywordOrderConverter>(scope.ServiceProvider).Keywords(null));
        }

        /// <summary>
        /// Exposes the line-item converter's protected GetKeywordFromMetadata so it can be called
        /// directly.
        /// </summary>
        private class KeywordLineItemConverter : Business.SearchServices.Order.Converter.LibraryLineItemSearchDocumentConverter
        {
            public KeywordLineItemConverter(ISearchDocumentBuilder<OrderLineItem> builder, ISearchObjectGetterService<OrderLineItem> getter, IOrderLineItemFactory factory) : base(builder, getter, factory) { }
            public string Keywords(object metadata) => GetKeywordFromMetadata(metadata);
        }

        /// <summary>
        /// Does the same for the slip converter, whose base constructor takes no line-item factory.
        /// </summary>
        private class KeywordOrderConverter : Business.SearchServices.Order.Converter.LibraryOrderSearchDocumentConverter
        {
            public KeywordOrderConverter(ISearchDocumentBuilder<OrderGroup> builder, ISearchObjectGetterService<OrderGroup> getter) : base(builder, getter) { }
            public string Keywords(object metadata) => GetKeywordFromMetadata(metadata);
        }
    }
}
