/*
 * Nine string constants, each equal to its member name, with the same key set as the Elicom and
 * Universal Music sets.
 */
namespace PdfPigDocumentParser.Converters.Evlavia
{
    public static class ValtalinPayseraCoverterMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string PayUntil = nameof(PayUntil);
        public const string IssuerInfo = nameof(IssuerInfo);
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TotalTable = nameof(TotalTable);
        /// <summary>
        /// Appending ";" to nameof yields "IssuedBy;", and InvoiceComments below follows the same
        /// pattern with "InvoiceComments;".
        /// </summary>
        public const string IssuedBy = nameof(IssuedBy) + ";";
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
