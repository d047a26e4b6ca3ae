/*
 * Search document for a variant that adds circulation, warehouse, classification and type fields;
 * its nullable Status flag is separate from the inherited StatusObj enum.
 */
namespace GALREVAN.SLibrary.Business.Model
{
    public class LibraryVariantSearchDocument : LibraryNodeSearchDocument
    {
        public bool? Circulation { get; set; }
        public string AdditionalDate { get; set; }
        public string WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public string DDC { get; set; }
        public string DocumentType { get; set; }
        public bool? Status { get; set; }
    }
}
