/*
 * Nine string constants equal to their names, with FirstPageTable and ItemsTable as two separate
 * keys.
 */
namespace PdfPigDocumentParser.Converters.Evlavia
{
    public static class ValtalinV2MapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string PayUntil = nameof(PayUntil);
        public const string IssuerInfo = nameof(IssuerInfo);
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TotalTable = nameof(TotalTable);
        /// <summary>
        /// The semicolon becomes part of the value, so IssuedBy is "IssuedBy;" and InvoiceComments
        /// is "InvoiceComments;".
        /// </summary>
        public const string IssuedBy = nameof(IssuedBy) + ";";
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
