/*
 * Ten internal string constants equal to their names; compared with the Tele2 set, Telia has no
 * ItemsTable key.
 */
namespace PdfPigDocumentParser.Converters.Rivile
{
    internal static class TeliaConverterMapKeys
    {
        public const string SellerInfo = nameof(SellerInfo);
        public const string BuyerInfo = nameof(BuyerInfo);
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string InvoiceDates = nameof(InvoiceDates);
        /// <summary>
        /// The value is the plain "PayUntil", the same text as the PayUntil key in the
        /// Evlavia-family sets.
        /// </summary>
        public const string PayUntil = nameof(PayUntil);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string TableHeader = nameof(TableHeader);
        public const string InvoiceTotals = nameof(InvoiceTotals);
        public const string InvoiceComments = nameof(InvoiceComments);
        public const string InvoiceIssuer = nameof(InvoiceIssuer);
    }
}
