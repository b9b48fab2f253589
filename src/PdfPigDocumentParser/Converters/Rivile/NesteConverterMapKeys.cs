/*
 * Eleven internal string constants, each equal to its member name; the key set is the same as
 * Lindstrom's and Tele2's, and none ends in a semicolon.
 */
namespace PdfPigDocumentParser.Converters.Rivile
{
    internal static class NesteConverterMapKeys
    {
        public const string SellerInfo = nameof(SellerInfo);
        public const string BuyerInfo = nameof(BuyerInfo);
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string InvoiceDates = nameof(InvoiceDates);
        public const string ItemsTable = nameof(ItemsTable);
        public const string PayUntil = nameof(PayUntil);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string TableHeader = nameof(TableHeader);
        public const string InvoiceTotals = nameof(InvoiceTotals);
        /// <summary>
        /// The value is the plain "InvoiceComments", not the "InvoiceComments;" form used by the
        /// Evlavia-family and Jarltech sets.
        /// </summary>
        public const string InvoiceComments = nameof(InvoiceComments);
        public const string InvoiceIssuer = nameof(InvoiceIssuer);
    }
}
