namespace GALREVAN.SLibrary.Common
{
    /// <summary>
    /// Paths are matched against the indexed documents, whose field names are case-sensitive, so
    /// keys such as OrderNumber or MaPhieu must keep their exact spelling and case.
    /// </summary>
    public static class LibraryConstants
    {
        /// <summary>The borrow-slip fields a text search looks in, as the order converter names them.</summary>
        public static readonly string[] OrderSearchFields =
        {
            "code", "title", "additionProperties.OrderNumber", "additionProperties.CustomerName", "additionProperties.SoThe",
            "additionProperties.AddressLine1", "metadata.MaPhieu"
        };

        /// <summary>The borrowed-item fields a text search looks in, as the line-item converter names them.</summary>
        public static readonly string[] LineItemSearchFields =
        {
            "code", "title", "additionProperties.ItemId", "additionProperties.CustomerName", "additionProperties.SoThe",
            "additionProperties.MaPhieu"
        };
    }
}
