// The host's part, end to end: Elasticsearch (the stand-in, unless ELASTICSEARCH_URL names one), the platform
// stand-in, the library's registration and Hangfire; then a record with two copies, a loan and the searches.
using Elasticsearch.StandIn;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.Platform.StandIn;
using GALREVAN.SLibrary.Business;
using GALREVAN.SLibrary.Business.Model;
using GALREVAN.SLibrary.Business.SearchServices.Order;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Runs the library's search components end to end under one freshly generated application id. It
// points that id's settings at the chosen Elasticsearch address, builds the service provider and
// starts Hangfire. It then saves a record node with two copy nodes under it, searches the record
// by keyword, lists the copies and saves a borrow slip for the first copy. After waiting for that
// copy's status to turn false, it filters slips and line items by metadata, and each step only
// prints what came back.
var url = Environment.GetEnvironmentVariable("ELASTICSEARCH_URL");
using var standIn = url == null ? ElasticsearchStandIn.StartOnFreePort() : null;
var appId = Guid.NewGuid();
// Settings are keyed by appId, and that same appId is passed to every save and search below and
// set on the actor.
var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
{
    [$"ElasticSearch:Applications:{appId}:Url"] = url ?? standIn.Url,
    [$"ElasticSearch:Applications:{appId}:IndexName"] = "library-example"
}).Build();
await using var provider = new ServiceCollection()
    .AddPlatformStandIn(configuration)
    .RegisterLibrarySearchComponents(configuration)
    .BuildServiceProvider();
using var hangfire = provider.StartHangfire();
Console.WriteLine($"Elasticsearch at {url ?? standIn.Url}, Hangfire on in-memory storage");

using var scope = provider.CreateScope();
var actor = new RequestUser { ApplicationId = appId, UserId = Guid.NewGuid(), UserName = "librarian" };
var nodes = scope.ServiceProvider.GetRequiredService<INodeService>();
MetaField Field(string name, string value) => new() { Id = Guid.NewGuid(), FieldName = name, FieldValues = value };
var record = new NodeEntity
{
    Id = Guid.NewGuid(), Type = "filenet-record", Name = "Lập trình C#", Code = "REC-001",
    MetadataContentObj = new() { Field("245a", "Lập trình C#"), Field("245b", "cơ bản"), Field("100a", "Nguyễn Văn An"), Field("082a", "005.13"), Field("082b", "NG-L") }
};
// Each copy points at the record through ParentId, which is what ListByParentIdAsync is given
// below, and uses its registration number as Code. The first copy's DKCB-001 is the ItemId on the
// slip's line item.
NodeEntity Copy(string registration) => new()
{
    Id = Guid.NewGuid(), ParentId = record.Id, Type = "variant", Name = record.Name, Code = registration,
    MetadataContentObj = new() { Field("852j", registration), Field("852b", "Kho A"), Field("082a", "005.13"), Field("082b", "NG-L") },
    MetadataObj = new() { Field("952y", "Sách"), Field("9520", "true"), Field("952d", "01/12/2026") }
};
await nodes.SaveAsync(appId, record, false, false, actor);
var lent = Copy("DKCB-001");
await nodes.SaveAsync(appId, new[] { lent, Copy("DKCB-002") }, false, actor);

var found = await scope.ServiceProvider.GetRequiredService<ILibraryRecordSearchService>()
    .FilterAsync(appId, new FileSearchQueryModel { Type = "filenet-record", Keyword = "lập trình" });
foreach (var document in found.Content)
    Console.WriteLine($"Record: {document.Name} | {document.Author} | DDC{document.DDCC}");

var copies = scope.ServiceProvider.GetRequiredService<ILibraryVariantSearchService>();
// Ordering by Code prints DKCB-001 before DKCB-002, and a null Status prints as an empty field.
async Task ShowCopies(string when)
{
    foreach (var copy in (await copies.ListByParentIdAsync(appId, record.Id)).OrderBy(x => x.Code))
        Console.WriteLine($"Copy {when}: {copy.Code} | {copy.WarehouseName} | DDC {copy.DDC} | status {copy.Status?.ToString().ToLower()}");
}
await ShowCopies("before the loan");

MetadataValue Value(string name, string value) => new() { FieldName = name, FieldValues = value, FieldValueTexts = value };
// NgayMuon 2026-12-10 falls inside the December range filtered at the end, and card number TV-001
// is the SoThe value the line-item search looks for.
var slip = new OrderGroup
{
    ApplicationId = appId, Type = "borrow", Name = "Phiếu mượn PM-001", OrderNumber = "PM-001", CustomerName = "Trần Thị Bình",
    StatusEnumObj = OrderStatusEnum.New, CustomTermEndDate = new DateTime(2026, 12, 24),
    MetadataContentObjs = new() { Value("NgayMuon", "2026-12-10"), Value("KhoTaiLieu", "Kho A"), Value("MaPhieu", "PM-001") },
    AddressEntities = new() { new OrderAddress { Line1 = "12 Lý Thường Kiệt", MetadataContentObjs = new() { Value("SoThe", "TV-001") } } },
    OrderForms = new()
    {
        new OrderForm
        {
            LineItems = new()
            {
                new OrderLineItem
                {
                    ItemId = "DKCB-001", ItemName = record.Name, CustomerName = "Trần Thị Bình", OrderStatusObj = OrderStatusEnum.New,
                    MetadataContentObjs = new() { Value("SoThe", "TV-001"), Value("NgayMuon", "2026-12-10"), Value("KhoTaiLieu", "Kho A") }
                }
            }
        }
    }
};
await scope.ServiceProvider.GetRequiredService<IOrderService>().SaveAsync(slip, actor);

// the background job ChangeStatusDkcbAfterSaveOrder takes the lent copy out of circulation
for (var i = 0; i < 200 && (await copies.FindAsync(appId, lent.Id)).Status != false; i++)
    await Task.Delay(100);
// The loop above polls every 100 ms for at most 200 rounds, about 20 seconds, and then goes on
// whether or not the status changed.
await ShowCopies("after the loan");

// Builds a one-element list holding one filter on fieldName with one compare per pair. For
// example, Filter("NgayMuon", ("GE", a), ("LE", b)) gives one filter with two compares, and
// concatenating two calls gives two queries.
List<MetadataQuery> Filter(string fieldName, params (string Operator, string Value)[] compares)
    => new() { new MetadataQuery { Filters = new() { new MetadataFilter { FieldName = fieldName, Compare = compares.Select(x => new MetadataCompare { FieldOperator = x.Operator, FieldValues = x.Value }).ToList() } } } };
var slips = await scope.ServiceProvider.GetRequiredService<ILibraryBaseOrderSearchService>().FilterAsync(appId, new LibraryBaseOrderQueryModel
{
    ApplicationId = appId, Type = "borrow", MetaDataQueries = Filter("NgayMuon", ("GE", "2026-12-01"), ("LE", "2026-12-31"))
});
foreach (var foundSlip in slips.Content)
    Console.WriteLine($"Slip borrowed in December: {foundSlip.OrderNumber} | {foundSlip.CustomerName} | {foundSlip.StatusEnumObj} | due {foundSlip.CustomTermEndDate:yyyy-MM-dd}");
var items = await scope.ServiceProvider.GetRequiredService<ILibraryLineItemSearchService>().FilterAsync(appId, new LibraryLineItemQueryModel
{
    ApplicationId = appId, MetaDataQueries = Filter("SoThe", ("EQ", "TV-001")).Concat(Filter("Type", ("EQ", "borrow"))).ToList()
});
foreach (var item in items.Content)
    Console.WriteLine($"Item on card TV-001: {item.ItemId} | {item.ItemName} | {item.OrderStatusObj}");
