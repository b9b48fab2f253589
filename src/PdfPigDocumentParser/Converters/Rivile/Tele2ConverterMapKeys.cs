/*
 * Eleven internal string constants, each equal to its own name, with the same keys as the Neste
 * and Lindstrom sets.
 */
namespace PdfPigDocumentParser.Converters.Rivile
{
    internal static class Tele2ConverterMapKeys
    {
        public const string SellerInfo = nameof(SellerInfo);
        public const string BuyerInfo = nameof(BuyerInfo);
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string InvoiceDates = nameof(InvoiceDates);
        public const string ItemsTable = nameof(ItemsTable);
        public const string PayUntil = nameof(PayUntil);
        /// <summary>
        /// FirstPageTable and TableHeader are two separate keys, where the Koncept set uses
        /// FirstPageTableHeader.
        /// </summary>
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string TableHeader = nameof(TableHeader);
        /// <summary>
        /// Unlike the Evlavia-family keys, this one has no trailing semicolon.
        /// </summary>
        public const string InvoiceTotals = nameof(InvoiceTotals);
        public const string InvoiceComments = nameof(InvoiceComments);
        /// <summary>
        /// InvoiceIssuer is the issuer key here, where the Evlavia-family sets use IssuerInfo.
        /// </summary>
        public const string InvoiceIssuer = nameof(InvoiceIssuer);
    }
}
