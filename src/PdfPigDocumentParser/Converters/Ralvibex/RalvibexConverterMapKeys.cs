/*
 * Six internal string constants, each equal to its own name, and none ends in a semicolon.
 */
namespace PdfPigDocumentParser.Converters.Ralvibex
{
    internal static class RalvibexConverterMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string OrderInfo = nameof(OrderInfo);
        public const string FirstPageTable = nameof(FirstPageTable);
        /// <summary>
        /// AdditionalExpenses and OrderInfo belong only to this set among the key classes here.
        /// </summary>
        public const string AdditionalExpenses = nameof(AdditionalExpenses);
        public const string PaymentsTable = nameof(PaymentsTable);
        public const string PayUntil = nameof(PayUntil);
    }
}
