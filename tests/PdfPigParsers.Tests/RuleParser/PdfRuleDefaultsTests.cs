/*
 * A single test checks that the parser's built-in rule set holds exactly one rule and that this
 * rule reads a two-column sample invoice into document fields and items.
 */
using System.Threading.Tasks;
using PdfPigRuleParser;
using Xunit;

namespace PdfPigParsers.Tests.RuleParser
{
    public class PdfRuleDefaultsTests
    {
        /// <summary>
        /// The Artlist layout that ArtlistInvoiceConverter reads.
        /// </summary>
        internal static byte[] ArtlistPdf() => new TestPdf()
            .Lines(40, 800, "Artlist Ltd", "10 Hamasger St, Tel Aviv", "VAT Reg #: 516000000")
            .Lines(330, 800, "Invoice # 10045", "Invoice Date Mar 5, 2024", "Invoice Amount € 30.00")
            .Lines(40, 740, "BILLED TO", "UAB Pirkėjas", "Vilnius")
            .Lines(40, 690, "DESCRIPTION", "Music license", "Footage license")
            .Lines(330, 690, "PRICE VAT % AMOUNT", "1.00 € 21% 15.00 €", "2.00 € 21% 15.00 €")
            .Bytes();

        [Fact]
        public async Task GetRuleJsons_DefaultArtlistRule_ParsesAnArtlistInvoice()
        {
            var parser = new PdfRuleParser(PdfRuleDefaults.GetRuleJsons());

            var result = await parser.ParseAsync(ArtlistPdf());

            Assert.Equal(1, parser.RuleCount);
            // Detection needs no rule id, because the sample is built only to match the built-in
            // rule.
            Assert.Equal("artlist-invoice", result.RuleId);
            Assert.Equal("10045", result.Document["DocumentNumber"]);
            // The printed month-name date is expected back in year-month-day form.
            Assert.Equal("2024-03-05", result.Document["DocumentDate"]);
            Assert.Equal("Artlist Ltd", result.Document["Issuer"]["Title"]);
            Assert.Equal("UAB Pirkėjas", result.Document["Recipient"]["Title"]);
            Assert.Equal(30.00m, (decimal)result.Document["TotalWTax"]);
            Assert.Equal("Footage license", result.Document["Items"][1]["Title"]);
            Assert.Equal(21m, (decimal)result.Document["Items"][1]["VatPercent"]);
            // The expected 7.50 equals the row's 15.00 amount divided by the 2.00 printed at the
            // start of that row.
            Assert.Equal(7.50m, (decimal)result.Document["Items"][1]["UnitPrice"]);
        }
    }
}
