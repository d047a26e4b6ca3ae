// Stand-in for the maker's platform order service (GALREVAN.OrderService.*), which is not to be had:
// borrow slips and their line items are kept in memory and indexed through the registered indexers.
using System.Collections.Concurrent;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Interfaces;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace GALREVAN.OrderService.Entities.Enums
{
    /// <summary>
    /// Order groups, their forms and their line items are stored as JSON strings keyed by
    /// application and id, so each find returns a fresh copy. SaveAsync fills in missing ids and
    /// dates and links each line item to its order and form. It then stores the group, reloads it
    /// and indexes the group and its line items through the resolved ISearchObjectService
    /// instances. Last, it runs the after-saved interceptors sorted by Order. Line item creation
    /// times are kept outside the JSON and are set only on the first save of that id.
    /// </summary>
    public enum OrderStatusEnum { New = 0, InProgress = 1, Fulfilled = 2, Completed = 3, Cancelled = 4 }
}

namespace GALREVAN.OrderService.Entities
{
    public class BaseOrderEntity : IIdEntity, IApplicationEntity, IBaseEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    public class OrderLineItemEntity
    {
        public Guid Id { get; set; }
        public DateTime? CreatedOnDate { get; set; }
    }
}

namespace GALREVAN.OrderService.Business
{
    public class OrderAddress
    {
        public Guid OrderId { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; }
    }

    public class OrderLineItem : IApplicationEntity, IMetadataContentObjs
    {
        public Guid LineItemId { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderFormId { get; set; }
        public string ItemId { get; set; }
        public string ItemName { get; set; }
        public string ItemDescription { get; set; }
        public string CustomerName { get; set; }
        public OrderStatusEnum OrderStatusObj { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; }
    }

    public class OrderForm
    {
        public Guid Id { get; set; }
        public List<OrderLineItem> LineItems { get; set; } = new();
    }

    public class OrderGroup : BaseOrderEntity, IMetadataContentObjs
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerName { get; set; }
        public string CreatedChannel { get; set; }
        public OrderStatusEnum StatusEnumObj { get; set; }
        public DateTime? CustomTermEndDate { get; set; }
        public List<MetadataValue> MetadataContentObjs { get; set; }
        public List<OrderForm> OrderForms { get; set; } = new();
        public List<OrderAddress> AddressEntities { get; set; }

        /// <summary>The same list as <see cref="AddressEntities"/>.</summary>
        [JsonIgnore]
        public List<OrderAddress> Addresses { get => AddressEntities; set => AddressEntities = value; }
    }

    public class BaseOrderQueryModel : PaginationRequest
    {
        public Guid ApplicationId { get; set; }
        public string Type { get; set; }
        public string Sort { get; set; }
        public OrderStatusEnum? StatusEnumObj { get; set; }
        public DateTime? CustomTermEndDateFrom { get; set; }
        public DateTime? CustomTermEndDateTo { get; set; }
        public List<string> ListTextSearch { get; set; }
        public List<MetadataQuery> MetaDataQueries { get; set; } = new();
    }

    public class OrderLineItemQueryModel : PaginationRequest
    {
        public Guid ApplicationId { get; set; }
        public string Sort { get; set; }
        public OrderStatusEnum? OrderStatusObj { get; set; }
        public List<OrderStatusEnum> ListOrderStatusObj { get; set; }
        public List<string> ListTextSearch { get; set; }
        public List<MetadataQuery> MetaDataQueries { get; set; } = new();
    }

    public interface IOrderGroupAfterSavedInterceptor
    {
        int Order { get; set; }
        Task Intercept(BaseOrderEntity order, RequestUser actor);
    }

    public interface IOrderService
    {
        Task<OrderGroup> SaveAsync(OrderGroup orderGroup, RequestUser actor);
        Task<OrderGroup> FindAsync(Guid applicationId, Guid id);
    }

    public interface IOrderLineItemService
    {
        Task<OrderLineItem> FindAsync(Guid applicationId, Guid lineItemId);
    }

    public interface IOrderGroupFactory
    {
        Task<OrderGroup> MapperOrder(BaseOrderEntity order);
    }

    public interface IOrderLineItemFactory
    {
        Task<OrderLineItemEntity> ConvertToLineItemEntity(OrderLineItem lineItem);
    }

    /// <summary>Slips and line items in memory, as stored (copies in and out).</summary>
    public class OrderStore
    {
        private readonly ConcurrentDictionary<(Guid, Guid), string> _orders = new();
        private readonly ConcurrentDictionary<(Guid, Guid), string> _lineItems = new();
        private readonly ConcurrentDictionary<Guid, DateTime> _lineItemCreatedOn = new();

        public void Save(OrderGroup order)
        {
            _orders[(order.ApplicationId, order.Id)] = JsonConvert.SerializeObject(order);
            foreach (var lineItem in order.OrderForms.SelectMany(x => x.LineItems))
            {
                _lineItems[(order.ApplicationId, lineItem.LineItemId)] = JsonConvert.SerializeObject(lineItem);
                _lineItemCreatedOn.TryAdd(lineItem.LineItemId, DateTime.UtcNow);
            }
        }

        public OrderGroup FindOrder(Guid applicationId, Guid id)
            => _orders.TryGetValue((applicationId, id), out var json) ? JsonConvert.DeserializeObject<OrderGroup>(json) : null;

        public OrderLineItem FindLineItem(Guid applicationId, Guid id)
            => _lineItems.TryGetValue((applicationId, id), out var json) ? JsonConvert.DeserializeObject<OrderLineItem>(json) : null;

        public DateTime? LineItemCreatedOn(Guid id) => _lineItemCreatedOn.TryGetValue(id, out var date) ? date : null;
    }

    /// <summary>Saves a slip, indexes it and its line items, then runs the after-saved interceptors in their Order.</summary>
    public class OrderService : IOrderService, IOrderLineItemService, IOrderGroupFactory, IOrderLineItemFactory
    {
        private readonly OrderStore _store;
        private readonly IServiceProvider _serviceProvider;

        /// <summary>The indexers and interceptors are resolved when a slip is saved: their getters load slips through this service.</summary>
        public OrderService(OrderStore store, IServiceProvider serviceProvider)
        {
            _store = store;
            _serviceProvider = serviceProvider;
        }

        public async Task<OrderGroup> SaveAsync(OrderGroup orderGroup, RequestUser actor)
        {
            if (orderGroup.Id == Guid.Empty) orderGroup.Id = Guid.NewGuid();
            orderGroup.CreatedOnDate ??= DateTime.UtcNow;
            orderGroup.LastModifiedOnDate = DateTime.UtcNow;
            foreach (var form in orderGroup.OrderForms)
            {
                if (form.Id == Guid.Empty) form.Id = Guid.NewGuid();
                foreach (var lineItem in form.LineItems)
                {
                    if (lineItem.LineItemId == Guid.Empty) lineItem.LineItemId = Guid.NewGuid();
                    lineItem.ApplicationId = orderGroup.ApplicationId;
                    lineItem.OrderId = orderGroup.Id;
                    lineItem.OrderFormId = form.Id;
                }
            }
            _store.Save(orderGroup);
            var saved = _store.FindOrder(orderGroup.ApplicationId, orderGroup.Id);
            await _serviceProvider.GetRequiredService<ISearchObjectService<OrderGroup>>().IndexAsync(saved.ApplicationId, saved);
            await _serviceProvider.GetRequiredService<ISearchObjectService<OrderLineItem>>()
                .IndexAsync(saved.ApplicationId, saved.OrderForms.SelectMany(x => x.LineItems).ToList());
            foreach (var interceptor in _serviceProvider.GetServices<IOrderGroupAfterSavedInterceptor>().OrderBy(x => x.Order))
                await interceptor.Intercept(saved, actor);
            return saved;
        }

        public Task<OrderGroup> FindAsync(Guid applicationId, Guid id) => Task.FromResult(_store.FindOrder(applicationId, id));

        Task<OrderLineItem> IOrderLineItemService.FindAsync(Guid applicationId, Guid lineItemId)
            => Task.FromResult(_store.FindLineItem(applicationId, lineItemId));

        public Task<OrderGroup> MapperOrder(BaseOrderEntity order) => FindAsync(order.ApplicationId, order.Id);

        public Task<OrderLineItemEntity> ConvertToLineItemEntity(OrderLineItem lineItem)
            => Task.FromResult(new OrderLineItemEntity { Id = lineItem.LineItemId, CreatedOnDate = _store.LineItemCreatedOn(lineItem.LineItemId) });
    }
}
