/*
 * Six string constants equal to their names; only InvoiceComments gains a semicolon, giving
 * "InvoiceComments;".
 */
namespace PdfPigDocumentParser.Converters.Jarltech
{
    public static class JarltechConverterMapKeys
    {
        public const string RecipientInfo = nameof(RecipientInfo);
        public const string InvoiceInfo = nameof(InvoiceInfo);
        /// <summary>
        /// InvoiceNumber is a key separate from InvoiceInfo in this set.
        /// </summary>
        public const string InvoiceNumber = nameof(InvoiceNumber);
        public const string FirstPageTable = nameof(FirstPageTable);
        public const string TotalTable = nameof(TotalTable);
        public const string InvoiceComments = nameof(InvoiceComments) + ";";
    }
}
