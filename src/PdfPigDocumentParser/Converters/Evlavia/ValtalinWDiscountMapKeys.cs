/*
 * Nine string constants whose values repeat their names, the same nine keys used by the other
 * Valtalin sets.
 */
namespace PdfPigDocumentParser.Converters.Evlavia
{
    public static class ValtalinWDiscountMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string PayUntil = nameof(PayUntil);
        public const string IssuerInfo = nameof(IssuerInfo);
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TotalTable = nameof(TotalTable);
        /// <summary>
        /// Only IssuedBy and InvoiceComments end in a semicolon; every other key here is exactly
        /// its member name.
        /// </summary>
        public const string IssuedBy = nameof(IssuedBy) + ";";
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
