namespace PdfPigDocumentParser.Converters.Rivile
{
    /// <summary>
    /// Keys equal the member names; none has a trailing semicolon, unlike the Evlavia-family keys.
    /// </summary>
    internal static class LindstromConverterMapKeys
    {
        public const string SellerInfo = nameof(SellerInfo);
        public const string BuyerInfo = nameof(BuyerInfo);
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string InvoiceDates = nameof(InvoiceDates);
        public const string ItemsTable = nameof(ItemsTable);
        public const string PayUntil = nameof(PayUntil);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string TableHeader = nameof(TableHeader);
        /// <summary>
        /// The value is "InvoiceTotals", distinct from the "TotalTable" key used by the
        /// Evlavia-family layouts.
        /// </summary>
        public const string InvoiceTotals = nameof(InvoiceTotals);
        public const string InvoiceComments = nameof(InvoiceComments);
        public const string InvoiceIssuer = nameof(InvoiceIssuer);
    }
}
