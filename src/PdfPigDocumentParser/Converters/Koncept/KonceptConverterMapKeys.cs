/*
 * Nine string constants, each equal to its member name; the class is internal, so only code in
 * this assembly can use them.
 */
namespace PdfPigDocumentParser.Converters.Koncept
{
    internal static class KonceptConverterMapKeys
    {
        public const string SellerInfo = nameof(SellerInfo);
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string BuyerInfo = nameof(BuyerInfo);
        /// <summary>
        /// FirstPageTableHeader, FirstPageTable and FollowingPageTable are three distinct keys,
        /// where the Rivile sets have a single TableHeader.
        /// </summary>
        public const string FirstPageTableHeader = nameof(FirstPageTableHeader);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string FollowingPageTable = nameof(FollowingPageTable);
        public const string Totals = nameof(Totals);
        public const string DocumentTotal = nameof(DocumentTotal);
        public const string ExchangeRate = nameof(ExchangeRate);
    }
}
