/*
 * Nine internal string constants equal to their names; this set uses InvoiceNumber in place of
 * InvoiceInfo and has no PayUntil or ItemsTable key.
 */
namespace PdfPigDocumentParser.Converters.Rivile
{
    internal static class RivileConverterMapKeys
    {
        public const string SellerInfo = nameof(SellerInfo);
        public const string BuyerInfo = nameof(BuyerInfo);
        /// <summary>
        /// The value "InvoiceNumber" is the same text as the Jarltech set's InvoiceNumber key.
        /// </summary>
        public const string InvoiceNumber = nameof(InvoiceNumber);
        public const string InvoiceDates = nameof(InvoiceDates);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string TableHeader = nameof(TableHeader);
        public const string InvoiceTotals = nameof(InvoiceTotals);
        public const string InvoiceComments = nameof(InvoiceComments);
        public const string InvoiceIssuer = nameof(InvoiceIssuer);
    }
}
