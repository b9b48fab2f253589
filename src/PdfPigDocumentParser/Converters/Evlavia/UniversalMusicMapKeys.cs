/*
 * Nine string constants equal to their names, the same keys as the Elicom set, including
 * FirstPageTable alongside ItemsTable.
 */
namespace PdfPigDocumentParser.Converters.Evlavia
{
    public static class UniversalMusicMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string PayUntil = nameof(PayUntil);
        public const string IssuerInfo = nameof(IssuerInfo);
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TotalTable = nameof(TotalTable);
        /// <summary>
        /// IssuedBy and InvoiceComments are the only two here whose value differs from the name,
        /// each by an appended semicolon.
        /// </summary>
        public const string IssuedBy = nameof(IssuedBy) + ";";
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
