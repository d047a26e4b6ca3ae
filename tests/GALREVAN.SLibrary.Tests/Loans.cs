/*
 * Builds loan slips with line items and metadata, plus metadata query filters, so the loan and job
 * tests can state each input or query in one call.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.SLibrary.Tests
{
    /// <summary>Borrow slips as a librarian writes them.</summary>
    public static class Loans
    {
        /// <summary>
        /// The display text equals the stored value, so value and text assertions both see the same
        /// string.
        /// </summary>
        public static MetadataValue Value(string name, string value) => new() { FieldName = name, FieldValues = value, FieldValueTexts = value };

        /// <summary>
        /// The borrow date stays a string, so tests can pass text that is not a date. The card
        /// number goes on both the address and every line item.
        /// </summary>
        public static OrderGroup Slip(Guid appId, string number, string card, string borrowed, DateTime due, string store, OrderStatusEnum status, params (string ItemId, OrderStatusEnum Status)[] items) => new()
        {
            ApplicationId = appId,
            Type = "borrow",
            Name = "Phiếu mượn " + number,
            OrderNumber = number,
            CustomerName = "Bạn đọc " + card,
            StatusEnumObj = status,
            CustomTermEndDate = due,
            MetadataContentObjs = new() { Value("NgayMuon", borrowed), Value("KhoTaiLieu", store), Value("MaPhieu", number) },
            AddressEntities = new() { new OrderAddress { Line1 = "12 Lý Thường Kiệt", MetadataContentObjs = new() { Value("SoThe", card) } } },
            OrderForms = new()
            {
                new OrderForm
                {
                    // Each item copies the slip number, card, borrow date and store. It also
                    // stores the due date as dd/MM/yyyy under "customTermEndDate", so 2026-11-15
                    // becomes "15/11/2026".
                    LineItems = items.Select(item => new OrderLineItem
                    {
                        ItemId = item.ItemId, ItemName = "Sách " + item.ItemId, CustomerName = "Bạn đọc " + card, OrderStatusObj = item.Status,
                        MetadataContentObjs = new()
                        {
                            Value("SoThe", card), Value("MaPhieu", number), Value("NgayMuon", borrowed), Value("KhoTaiLieu", store),
                            Value("customTermEndDate", due.ToString("dd/MM/yyyy"))
                        }
                    }).ToList()
                }
            }
        };

        /// <summary>
        /// Yields one query with one filter on a single field, and each (operator, value) pair
        /// becomes a compare. Passing ("GE", a) and ("LE", b) together gives the inclusive range
        /// the slip tests use.
        /// </summary>
        public static List<MetadataQuery> Filter(string fieldName, params (string Operator, string Value)[] compares)
            => new() { new MetadataQuery { Filters = new() { new MetadataFilter { FieldName = fieldName, Compare = compares.Select(x => new MetadataCompare { FieldOperator = x.Operator, FieldValues = x.Value }).ToList() } } } };
    }
}
