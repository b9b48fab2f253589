/*
 * Eight string constants named after their values; unlike the Elicom set, this one has no
 * FirstPageTable key.
 */
namespace PdfPigDocumentParser.Converters.Evlavia
{
    public static class EvlaviaCoverterMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string PayUntil = nameof(PayUntil);
        public const string IssuerInfo = nameof(IssuerInfo);
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TotalTable = nameof(TotalTable);
        /// <summary>
        /// The value is "IssuedBy;" and InvoiceComments below is likewise "InvoiceComments;", both
        /// with the semicolon attached.
        /// </summary>
        public const string IssuedBy = nameof(IssuedBy) + ";";
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
