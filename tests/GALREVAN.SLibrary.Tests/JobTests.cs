/*
 * Checks the background work that follows saving catalogue nodes and loan slips. Copy circulation
 * flags follow a slip's line-item statuses, and a changed record pushes its name, collection and
 * title into each copy. Each node save, edit, delete and Excel export leaves one log event. Each
 * test builds its own application through TestHost and a DI scope. The effects show up after the
 * save call returns, so the tests wait for them with TestHost.WaitFor.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SLibrary.Business;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.SLibrary.Tests
{
    public class JobTests
    {
        [Fact]
        public async Task Lending_a_copy_stops_its_circulation_and_returning_one_restores_it()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var (record, lent, returned) = await Catalogue.SaveRecordWithCopies(scope.Get<INodeService>(), appId, actor);
            // The returned copy is first marked out of circulation, so the later "true" can only
            // come from processing its Completed line item, not from the copy's starting state.
            returned.MetadataObj.SetMetaFieldValue("9520", "false", "Ngừng lưu thông", MetafieldTypeEnum.Select_option);
            await scope.Get<INodeService>().PatchUpdateInfoAsync(appId, new[] { returned }, actor);
            // The slip has one line item per copy: the lent copy is New and the returned copy is
            // Completed, while the slip itself is InProgress.
            var slip = Loans.Slip(appId, "PM-100", "TV-100", "2026-12-01", new DateTime(2026, 12, 15), "Kho A", OrderStatusEnum.InProgress,
                (lent.Code, OrderStatusEnum.New), (returned.Code, OrderStatusEnum.Completed));

            await scope.Get<IOrderService>().SaveAsync(slip, actor);

            var copies = scope.Get<ILibraryVariantSearchService>();
            // Polls until every copy's Status equals whether it is the returned copy, so lent is
            // false and returned is true. Asserting before that would race the background job.
            var listed = await TestHost.WaitFor(() => copies.ListByParentIdAsync(appId, record.Id), x => x.All(c => c.Status == (c.Id == returned.Id)));
            Assert.Equal(new[] { false, true }, new[] { lent.Id, returned.Id }.Select(id => listed.Single(x => x.Id == id).Status.Value));
            var repository = scope.Get<INodeRepository>();
            // Besides the search view, the stored node itself carries field "9520" as "false" with
            // its display text for the lent copy, and as "true" for the returned copy.
            Assert.Equal("false", (await repository.FindAsync(appId, lent.Id)).MetadataObj.GetMetaFieldValue("9520"));
            Assert.Equal("Ngừng lưu thông", (await repository.FindAsync(appId, lent.Id)).MetadataObj.GetMetaFieldValueTexts("9520"));
            Assert.Equal("true", (await repository.FindAsync(appId, returned.Id)).MetadataObj.GetMetaFieldValue("9520"));
        }

        [Fact]
        public async Task A_changed_record_hands_its_name_collections_and_title_to_its_copies()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var nodes = scope.Get<INodeService>();
            var (record, first, second) = await Catalogue.SaveRecordWithCopies(nodes, appId, actor);
            // Lets the jobs from the first save finish, so the wait below sees the effect of the
            // change and not of the initial save.
            await TestHost.WaitForJobs();
            var changed = Catalogue.Record("Lập trình C# nâng cao", "Tham khảo");
            // Reusing Id and Code makes SaveAsync update the existing record rather than create a
            // second one.
            changed.Id = record.Id;
            changed.Code = record.Code;

            await nodes.SaveAsync(appId, changed, false, false, actor);

            var repository = scope.Get<INodeRepository>();
            foreach (var copy in new[] { first, second })
            {
                // Waits for each copy until the new name has arrived, then checks both the node
                // fields and the separate metadata rows from MetadataService.
                var stored = await TestHost.WaitFor(() => repository.FindAsync(appId, copy.Id), x => x.Name == changed.Name);
                Assert.Equal("Lập trình C# nâng cao", stored.Name);
                // The collection is stored both as the field value and as the key of its single
                // selection entry.
                Assert.Equal("Tham khảo", stored.MetadataObj.GetMetaFieldValue("RecordCollectionExtraId"));
                Assert.Equal("Tham khảo", stored.MetadataObj.Single(x => x.FieldName == "RecordCollectionExtraId").FieldSelectionValues.Single().Key);
                var rows = scope.Get<MetadataService>().GetRows(copy.Id);
                Assert.Equal("Lập trình C# nâng cao", rows.Single(x => x.MetaFieldName == "245a").StringValue);
                // Field "245a" takes the record's title, while "852j" and "852b" keep each copy's
                // own values, here its code and store.
                Assert.Equal(copy.Code, rows.Single(x => x.MetaFieldName == "852j").StringValue);
                Assert.Equal("Kho A", rows.Single(x => x.MetaFieldName == "852b").StringValue);
            }
        }

        [Fact]
        public async Task Saving_changing_deleting_and_exporting_nodes_is_logged()
        {
            using var scope = TestHost.Provider.CreateScope();
            var (appId, actor) = TestHost.NewApplication();
            var nodes = scope.Get<INodeService>();
            var record = Catalogue.Record("Nhập môn thư viện");
            var folder = new NodeEntity { Id = Guid.NewGuid(), Type = "folder", Name = "Thư mục" };
            foreach (var node in new[] { record, folder })
            {
                await nodes.SaveAsync(appId, node, false, false, actor);
                await nodes.SaveAsync(appId, node, false, false, actor);
                await nodes.DeleteAsync(appId, node.Id, actor);
            }
            await scope.Get<ILoggingBeforeExportExcelNodeInterceptor>().Intercept(appId, record, actor);

            var log = scope.Get<LoggingService>();
            // Filtering by the fresh appId keeps events of other applications out. The count is 7:
            // three per node for two nodes, plus one export.
            var events = await TestHost.WaitFor(() => Task.FromResult(log.Events.Where(x => x.ApplicationId == appId).ToList()), x => x.Count == 7);
            // Record events carry a Vietnamese detail text, while folder events use the
            // "ActionEvent[name]" form. TrimEnd ignores trailing whitespace in the details.
            Assert.Equal(new[]
            {
                (ActionEvent.CreateNode, "Thêm mới biên mục: [Nhập môn thư viện]"), (ActionEvent.ModifyNode, "Sửa biên mục: [Nhập môn thư viện]"),
                (ActionEvent.DeleteNode, "Xóa biên mục:[Nhập môn thư viện]"),
                (ActionEvent.CreateNode, "CreateNode[Thư mục]"), (ActionEvent.ModifyNode, "ModifyNode[Thư mục]"), (ActionEvent.DeleteNode, "DeleteNode[Thư mục]"),
                (ActionEvent.ExportExcel, "Xuất excel chi tiết biên mục: Nhập môn thư viện"),
            }, events.Select(x => (x.ActionEvent, x.EventDetail.TrimEnd())));
            // All three folder events point at the folder's Id as their ObjectId.
            Assert.Equal(3, events.Count(x => x.ObjectId == folder.Id.ToString()));
        }
    }
}
