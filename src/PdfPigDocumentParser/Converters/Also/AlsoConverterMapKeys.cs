/*
 * Six string constants, each equal to its own member name, so TotalsTable is "TotalsTable"; none
 * ends in a semicolon, and TransportExpenses is a key only this set has.
 */
namespace PdfPigDocumentParser.Converters.Also
{
    public static class AlsoConverterMapKeys
    {
        public const string InvoiceInfo = nameof(InvoiceInfo);
        public const string CompanyInfo = nameof(CompanyInfo);
        public const string ItemsTable = nameof(ItemsTable);
        public const string TransportExpenses = nameof(TransportExpenses);
        public const string TotalsTable = nameof(TotalsTable);
        public const string PaymentsTable = nameof(PaymentsTable);
    }
}
