/*
 * After an order group is saved, queues a background job that sets metafield 9520 on the variant
 * node matching each line item. InterceptJob maps the order to an order group, looks up one
 * variant per line item through the library search service, and chooses the field's value from the
 * item's status. All changed nodes then go to the node service in a single patch call at the end.
 */
using Hangfire;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace GALREVAN.SLibrary.Business.Order.Interceptors
{
    public class ChangeStatusDkcbAfterSaveOrder : IOrderGroupAfterSavedInterceptor
    {
        private readonly ILibrarySearchService _librarySearchService;
        private readonly IOrderGroupFactory _orderGroupFactory;

        private readonly INodeService _nodeService;
        private readonly IOrderLineItemService _orderLineItemService;
        public int Order { get; set; } = 98;


        public ChangeStatusDkcbAfterSaveOrder(ILibrarySearchService librarySearchService, IOrderGroupFactory orderGroupFactory, INodeService nodeService, IOrderLineItemService orderLineItemService)
        {
            _orderGroupFactory = orderGroupFactory;
            _librarySearchService = librarySearchService;
            _nodeService = nodeService;
            _orderLineItemService = orderLineItemService;
        }


        public virtual Task Intercept(BaseOrderEntity order, RequestUser actor)
        {
            // Only enqueues: the order and actor are handed to Hangfire, which runs InterceptJob
            // later, outside the save.
            BackgroundJob.Enqueue(() => this.InterceptJob(order, actor));
            return Task.CompletedTask;
        }

        public async Task InterceptJob(BaseOrderEntity order, RequestUser actor)
        {
            var appId = actor.ApplicationId;
            var orderGroup = await _orderGroupFactory.MapperOrder(order);
            // Line items from every order form are handled together as one flat sequence.
            var orderItems = orderGroup.OrderForms.SelectMany(x => x.LineItems);
            var patchUpdate = new List<NodeEntity>();
            try
            {
                foreach (var orderItem in orderItems)
                {
                    // Fulfilled, InProgress and New items set field 9520 to false; any other
                    // status sets it to true. Each case writes its own display text with the
                    // value.
                    if (orderItem.OrderStatusObj == OrderStatusEnum.Fulfilled
                        || orderItem.OrderStatusObj == OrderStatusEnum.InProgress
                        || orderItem.OrderStatusObj == OrderStatusEnum.New)
                    {
                        // The variant is found by its DangKyCaBiet property equal to the line
                        // item's ItemId. Sorting by ascending Id makes the first match
                        // deterministic when several variants share that value.
                        var paramSearch = new FileSearchQueryModel()
                        {
                            Type = "variant",
                            Property = new()
                            {
                                { "DangKyCaBiet", orderItem.ItemId }
                            },
                            Sort = "+Id"
                        };

                        var load = await _librarySearchService.FilterAsync(appId, paramSearch, false);
                        // Only the first hit is used, mapped from the search response model to a
                        // NodeEntity before its metadata is changed.
                        var node = AutoMapperUtils.AutoMap<NodeFullResponseModel, NodeEntity>(load.Content
                            .FirstOrDefault());

                        node.MetadataObj.SetMetaFieldValue("9520", "false", "Ngừng lưu thông",
                            MetafieldTypeEnum.Select_option);

                        patchUpdate.Add(node);
                    }
                    else
                    {
                        var paramSearch = new FileSearchQueryModel()
                        {
                            Type = "variant",
                            Property = new()
                            {
                                { "DangKyCaBiet", orderItem.ItemId }
                            },
                            Sort = "+Id"
                        };

                        var load = await _librarySearchService.FilterAsync(appId, paramSearch, false);
                        var node = AutoMapperUtils.AutoMap<NodeFullResponseModel, NodeEntity>(load.Content
                           .FirstOrDefault());

                        node.MetadataObj.SetMetaFieldValue("9520", "true",
                            "Xếp giá/ Sẵn sàng cho mượn",
                            MetafieldTypeEnum.Select_option);

                        patchUpdate.Add(node);
                    }

                }
                // All nodes are patched in one call after the loop, so an exception during any
                // lookup means no node is patched.
                await _nodeService.PatchUpdateInfoAsync(appId, patchUpdate, actor);
            }

            catch (Exception e)
            {

                // Any failure is rethrown as an ArgumentException whose message is the original
                // message and whose parameter name holds the original exception text and the order
                // group id, so the job still ends in failure.
                throw new ArgumentException(e.Message,$"{e} - {orderGroup.Id}");
            }

        }
    }
}
