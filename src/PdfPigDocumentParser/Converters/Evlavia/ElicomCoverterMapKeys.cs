/*
 * Nine string constants whose values are their member names, except that IssuedBy and
 * InvoiceComments add a semicolon to the end.
 */
namespace PdfPigDocumentParser.Converters.Evlavia
{
    public static class ElicomCoverterMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string PayUntil = nameof(PayUntil);
        public const string IssuerInfo = nameof(IssuerInfo);
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TotalTable = nameof(TotalTable);
        /// <summary>
        /// nameof plus the literal makes the value "IssuedBy;", so comparing it with the bare name
        /// "IssuedBy" gives no match.
        /// </summary>
        public const string IssuedBy = nameof(IssuedBy) + ";";
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
