/*
 * Five constants repeat their names, but two carry different text from their member names.
 */
namespace PdfPigDocumentParser.Converters.Newland
{
    public static class NewlandConverterMapKeys
    {
        /// <summary>
        /// IssuerInfo's value is "SellerInfo" and RecipientInfo's is "BuyerInfo", so they equal the
        /// SellerInfo and BuyerInfo keys of the Koncept and Rivile sets, not their own names.
        /// </summary>
        public const string IssuerInfo = "SellerInfo";
        public const string RecipientInfo = "BuyerInfo";
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string FirstPageTableHeader = nameof(FirstPageTableHeader);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string FollowingPageTable = nameof(FollowingPageTable);
        public const string Totals = nameof(Totals);
    }
}
