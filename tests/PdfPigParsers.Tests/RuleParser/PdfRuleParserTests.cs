/*
 * These tests cover parsing a sample invoice with hand-written JSON rules. They check field
 * extraction with regex groups, anchors and page regions, item rows, a rounding balance that moves
 * a one-cent gap onto an item, and how the parser refuses an invoice that fails its checks. Other
 * tests cover choosing a rule by priority or by id, load issues for broken or duplicate rules,
 * reading items from drawn or embedded tables, assigning serials from a following document, and
 * repairing garbled letters. Each test builds its PDF in memory from text placed at page
 * coordinates.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PdfPigRuleParser;
using PdfPigRuleParser.Parsing;
using Xunit;

namespace PdfPigParsers.Tests.RuleParser
{
    public class PdfRuleParserTests
    {
        /// <summary>
        /// The replacement turns "Serija AB Nr. 123" into AB-123. The TotalTax pattern is anchored
        /// and needs a digit, so "PVM sąskaita" and "Suma be PVM 30,50" never match it. UnitPrice
        /// is computed from two fields that were already read: 10.00 / 2 = 5 for the first item.
        /// </summary>
        private const string Rule = @"{ 'schemaVersion': 1, 'id': 'sviesa', 'name': 'Šviesa', 'priority': 1,
  'detection': [ { 'pattern': 'UAB Šviesa' }, { 'pattern': 'PVM sąskaita', 'source': { 'yFrom': 0.9 } } ],
  'fields': {
    'DocumentNumber': { 'pattern': 'Serija (\\w+) Nr\\. (\\d+)', 'replacement': '$1-$2' },
    'DocumentDate': { 'pattern': 'Data (\\S+)' },
    'Issuer.Title': { 'source': { 'anchorPattern': 'Pardavėjas', 'offset': 1, 'xTo': 0.45 } },
    'Recipient.Title': { 'source': { 'xFrom': 0.45, 'groupByColumn': true, 'startPattern': 'Pirkėjas', 'endPattern': 'Įmonės kodas' } },
    'Total': { 'op': 'sumItems', 'field': 'Total' },
    'TotalTax': { 'pattern': '^PVM (\\d\\S*)', 'decimalSeparator': ',' },
    'TotalWTax': { 'pattern': 'Suma su PVM (\\S+)', 'decimalSeparator': ',' } },
  'items': [ { 'source': { 'startPattern': '^Prekės', 'endPattern': '^Iš viso' },
    'pattern': '^(\\d+) (\\S+) (.+) (\\d+) vnt\\. (\\S+) (\\S+) (\\S+)$',
    'fields': { 'Code': { 'op': 'group', 'group': '2' }, 'Title': { 'op': 'group', 'group': '3' }, 'Quantity': { 'op': 'group', 'group': '4' },
      'Total': { 'op': 'group', 'group': '5', 'decimalSeparator': ',' }, 'TotalTax': { 'op': 'group', 'group': '6', 'decimalSeparator': ',' },
      'TotalWTax': { 'op': 'group', 'group': '7', 'decimalSeparator': ',' },
      'UnitPrice': { 'op': 'divide', 'args': [ { 'op': 'field', 'field': 'Total' }, { 'op': 'field', 'field': 'Quantity' } ] } } } ],
  'balances': [ { 'itemField': 'TotalTax', 'documentField': 'TotalTax', 'baseField': 'Total', 'totalField': 'TotalWTax' } ],
  'validation': { 'required': [ 'DocumentNumber', 'DocumentDate', 'Issuer.Title', 'TotalWTax' ], 'checkItemTotals': true } }";

        /// <summary>
        /// The detection pattern is the same as Rule's but no priority is set, so Rule wins
        /// automatic detection. DocumentNumber reads only the digits after "Nr.", which gives 123
        /// rather than AB-123.
        /// </summary>
        private const string Other = @"{ 'schemaVersion': 1, 'id': 'other', 'name': 'Other',
  'detection': [ { 'pattern': 'UAB Šviesa' } ],
  'fields': { 'DocumentNumber': { 'pattern': 'Nr\\. (\\d+)' }, 'TotalWTax': { 'pattern': 'Suma su PVM (\\S+)', 'decimalSeparator': ',' } },
  'items': [], 'validation': { 'required': [ 'DocumentNumber', 'TotalWTax' ], 'requireItems': false, 'checkTotals': false } }";

        private sealed class Invoice
        {
            public string DocumentNumber { get; set; }
            public DateTime DocumentDate { get; set; }
            public decimal TotalWTax { get; set; }
        }

        /// <summary>
        /// The second item's VAT is printed 0.01 short of the document's, for the balance.
        /// </summary>
        private static TestPdf InvoicePdf()
        {
            // The seller and buyer columns sit at x 40 and x 300 on matching lines. Item Totals
            // sum to 10.00 + 20.50 = 30.50, and item VAT sums to 2.10 + 4.30 = 6.40 against a
            // printed total of 6.41.
            return new TestPdf()
                .Lines(40, 800, "UAB Šviesa", "PVM sąskaita faktūra", "Serija AB Nr. 123", "Data 2024-05-06")
                .Text(40, 700, "Pardavėjas:").Text(300, 700, "Pirkėjas:")
                .Text(40, 688, "UAB Šviesa").Text(300, 688, "UAB Ęžeras")
                .Text(40, 676, "Įmonės kodas 111").Text(300, 676, "Įmonės kodas 222")
                .Lines(40, 600, "Prekės", "1 K-1 Kėdė 2 vnt. 10,00 2,10 12,10", "2 K-2 Stalas 1 vnt. 20,50 4,30 24,80",
                    "Iš viso", "Suma be PVM 30,50", "PVM 6,41", "Suma su PVM 36,91");
        }

        /// <summary>
        /// A new single-rule parser is built for each call, so no rule or load issue carries over
        /// between tests.
        /// </summary>
        private static Task<PdfRuleParseResult> Parse(string rule, byte[] pdf, PdfRuleParseOptions options = null)
        {
            return new PdfRuleParser(new[] { rule }).ParseAsync(pdf, options);
        }

        [Fact]
        public async Task ParseAsync_ReadsFieldsItemsAndBalances()
        {
            var result = await Parse(Rule, InvoicePdf().Bytes());

            Assert.Equal(PdfRuleParseStatus.Parsed, result.Status);
            Assert.Equal("sviesa", result.RuleId);
            var document = result.Document;
            Assert.Equal("AB-123", (string)document["DocumentNumber"]);
            Assert.Equal("2024-05-06", (string)document["DocumentDate"]);
            Assert.Equal("UAB Šviesa", (string)document["Issuer"]["Title"]);
            Assert.Equal("UAB Ęžeras", (string)document["Recipient"]["Title"]);
            Assert.Equal(30.50m, (decimal)document["Total"]);
            var items = (JArray)document["Items"];
            Assert.Equal(new[] { "Kėdė", "Stalas" }, items.Select(i => (string)i["Title"]));
            Assert.Equal(new[] { 1, 2 }, items.Select(i => (int)i["Index"]));
            Assert.Equal(5m, (decimal)items[0]["UnitPrice"]);
            // The balance adds the missing 0.01 to the second item, which raises its VAT from 4.30
            // to 4.31 and its gross total from 24.80 to 24.81.
            Assert.Equal(4.31m, (decimal)items[1]["TotalTax"]);
            Assert.Equal(24.81m, (decimal)items[1]["TotalWTax"]);
            var invoice = result.ToDocument<Invoice>();
            Assert.Equal(new DateTime(2024, 5, 6), invoice.DocumentDate);
            Assert.Equal(36.91m, invoice.TotalWTax);
        }

        [Theory]
        [InlineData("'Pardavėjas'", "'Tiekėjas'", "Trūksta privalomo lauko: Issuer.Title")]
        [InlineData("'Suma su PVM (\\\\S+)'", "'Suma be PVM (\\\\S+)'", "Dokumento sumos nesutampa.")]
        [InlineData("'totalField': 'TotalWTax'", "'totalField': 'TotalWTax', 'maxDifference': 0", "Item rounding adjustment exceeds its limit.")]
        public async Task ParseAsync_InvoiceFailingItsChecks_IsRefusedWithItsMessage(string from, string to, string message)
        {
            // This guard fails the test if the text to replace has left Rule, which would
            // otherwise turn the mutation into a silent no-op.
            Assert.Contains(from, Rule);
            // In order, the three mutations do the following. The first renames the anchor so
            // Issuer.Title stays empty. The second points TotalWTax at the net 30.50 line. The
            // third allows no difference for the 0.01 balance.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Parse(Rule.Replace(from, to), InvoicePdf().Bytes()));

            Assert.Equal(message, error.Message);
        }

        [Fact]
        public async Task ParseAsync_DetectsByPriority_OrTakesTheNamedRule()
        {
            // Other is listed first, but Rule's priority of 1 still makes it the detected rule.
            var parser = new PdfRuleParser(new[] { Other, Rule });
            var pdf = InvoicePdf().Bytes();

            Assert.Equal("sviesa", (await parser.ParseAsync(pdf)).RuleId);
            var named = await parser.ParseAsync(pdf, new PdfRuleParseOptions { RuleId = "other" });
            Assert.Equal("123", (string)named.Document["DocumentNumber"]);
            // When no rule detects the text, the result has status RuleNotFound instead of
            // throwing.
            var unknown = await parser.ParseAsync(new TestPdf().Text(40, 800, "UAB Kita").Bytes());
            Assert.Equal(PdfRuleParseStatus.RuleNotFound, unknown.Status);

            parser.SetRules(new[] { Rule, Other.Replace("'name': 'Other'", "'name': 'Other', 'priority': 1") });
            // With both rules at priority 1, detection is a tie and the parser throws. The message
            // lists the tied ids in the order they were given.
            var tie = await Assert.ThrowsAsync<InvalidDataException>(() => parser.ParseAsync(pdf));
            Assert.Contains("sviesa, other", tie.Message);
        }

        [Fact]
        public void SetRules_ReportsBrokenAndDuplicateRules_AndLoadsTheRest()
        {
            // The broken JSON at index 1 has no id. Both copies of Other are reported as
            // duplicates at indexes 2 and 3, so only Rule loads.
            var parser = new PdfRuleParser(new[] { Rule, "{ broken", Other, Other });

            Assert.Equal(1, parser.RuleCount);
            Assert.Equal(new[] { 1, 2, 3 }, parser.RuleLoadIssues.Select(i => i.Index));
            Assert.Equal(new[] { null, "other", "other" }, parser.RuleLoadIssues.Select(i => i.RuleId));
            // SetRules replaces the whole set, and the load issues from the earlier call are
            // cleared with it.
            parser.SetRules(new[] { Other });
            Assert.Equal(1, parser.RuleCount);
            Assert.Empty(parser.RuleLoadIssues);
        }

        [Theory]
        [InlineData("{ 'id': 't', 'algorithm': 'basic', 'left': { 'value': 30 }, 'bottom': { 'value': 550 }, 'right': { 'value': 510 }, 'top': { 'pattern': 'Prekė', 'edge': 'top', 'offset': 6 } }", 1)]
        [InlineData("{ 'id': 't', 'algorithm': 'spreadsheet', 'left': { 'value': 30 }, 'bottom': { 'value': 550 }, 'right': { 'edge': 'right' }, 'top': { 'pattern': 'Prekė', 'edge': 'top', 'offset': 6 } }", 1)]
        [InlineData("{ 'id': 't', 'algorithm': 'embeddedXml', 'attachment': 'report-data.xml', 'dataTable': 'Item', 'columns': [ 'Nr', 'Title', 'Qty', 'Sum' ] }", 0)]
        public async Task ParseAsync_ReadsItemsFromATable(string table, int startRow)
        {
            // Column indexes count from 0, so column 1 is the title and column 0, the row number,
            // is skipped. The '^\\d' pattern keeps only rows that start with a digit. TotalWTax
            // sums item Totals: 10.00 + 20.50 = 30.50.
            var rule = @"{ 'schemaVersion': 1, 'id': 'lentele', 'name': 'Lentelė', 'detection': [ { 'pattern': 'Lentelė' } ],
  'fields': { 'DocumentNumber': { 'pattern': 'Nr\\. (\\d+)' }, 'TotalWTax': { 'op': 'sumItems', 'field': 'Total' } },
  'tables': [ " + table + @" ],
  'items': [ { 'table': 't', 'startRow': " + startRow + @", 'pattern': '^\\d', 'fields': { 'Title': { 'op': 'cell', 'table': 't', 'column': 1 },
    'Quantity': { 'op': 'cell', 'table': 't', 'column': 2 }, 'Total': { 'op': 'cell', 'table': 't', 'column': 3 } } } ],
  'validation': { 'required': [ 'DocumentNumber', 'TotalWTax' ], 'checkTotals': false } }";
            // Five vertical lines give four columns, and the row lines at y 600, 585, 570 and 555
            // give three rows. Each row's text baseline falls inside its own row. The drawn tables
            // skip the header row through startRow 1, while the embedded XML has no header row and
            // starts at 0.
            var xs = new float[] { 40, 100, 300, 400, 500 };
            var xml = "<Data><Item><Nr>1</Nr><Title>Kėdė</Title><Qty>2</Qty><Sum>10.00</Sum></Item><Item><Nr>2</Nr><Title>Stalas</Title><Qty>1</Qty><Sum>20.50</Sum></Item></Data>";
            var pdf = new TestPdf().Lines(40, 800, "Lentelė Nr. 7")
                .Grid(xs, new float[] { 600, 585, 570, 555 })
                .Row(xs, 589, "Nr", "Prekė", "Kiekis", "Suma").Row(xs, 574, "1", "Kėdė", "2", "10.00").Row(xs, 559, "2", "Stalas", "1", "20.50")
                .Attach("report-data.xml", Encoding.UTF8.GetBytes(xml)).Bytes();

            var document = (await Parse(rule, pdf)).Document;

            var items = (JArray)document["Items"];
            Assert.Equal(new[] { "Kėdė", "Stalas" }, items.Select(i => (string)i["Title"]));
            Assert.Equal(new[] { 2m, 1m }, items.Select(i => (decimal)i["Quantity"]));
            Assert.Equal(30.50m, (decimal)document["TotalWTax"]);
        }

        [Fact]
        public async Task ParseAsync_FollowingDocument_AssignsSerialsAndWarns()
        {
            // The followingDocument section is inserted just before 'balances' so that the rest of
            // the rule stays the same.
            var rule = Rule.Replace("'balances'", @"'followingDocument': { 'detection': [ { 'pattern': 'Serijos numeriai' } ],
  'fields': { 'DocumentNumber': { 'pattern': 'Sąskaita (\\S+)' } },
  'items': [ { 'pattern': '^(K-\\d+) (.+)$', 'fields': { 'Code': { 'op': 'group' }, 'SerialNumbers': { 'op': 'group', 'group': '2' } } } ] }, 'balances'");
            // K-1 receives SN001 and SN002 from a single line. The repeated SN002 counts as one
            // duplicate. SN100 belongs to K-9, which has no invoice item, so it stays unmatched.
            var following = new TestPdf().Lines(40, 800, "Serijos numeriai", "Sąskaita AB-123", "K-1 SN001; SN002", "K-1 SN002", "K-9 SN100").Bytes();
            var options = new PdfRuleParseOptions { FollowingPdfBytes = following };

            var result = await Parse(rule, InvoicePdf().Bytes(), options);

            var items = (JArray)result.Document["Items"];
            Assert.Equal(new[] { "SN001", "SN002" }, items[0]["SerialNumbers"].Select(s => (string)s));
            Assert.Null(items[1]["SerialNumbers"]);
            Assert.Equal(1, result.FollowingDocument.DuplicateCount);
            var unmatched = Assert.Single(result.FollowingDocument.UnmatchedSerials);
            Assert.Equal("SN100", unmatched.SerialNumber);
            // Both warnings are also copied into the document's ParseData array, in the same
            // order.
            Assert.Equal(result.FollowingDocument.Warnings, result.Document["ParseData"].Select(w => (string)w));
            Assert.Equal(2, result.FollowingDocument.Warnings.Count);
            // Following PDF bytes passed with a rule that has no followingDocument section make
            // the parser throw instead of ignoring them.
            await Assert.ThrowsAsync<FollowingRuleRequiredException>(() => Parse(Rule, InvoicePdf().Bytes(), options));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ParseAsync_GarbledLithuanianLetters_AreReadWithRepairFontEncoding(bool repair)
        {
            var rule = repair ? Rule.Replace("'priority': 1,", "'priority': 1, 'repairFontEncoding': true,") : Rule;

            var result = await Parse(rule, InvoicePdf().Garbled().Bytes());

            // Without repair the garbled letters stop detection from matching "UAB Šviesa", so no
            // rule is found.
            Assert.Equal(repair ? PdfRuleParseStatus.Parsed : PdfRuleParseStatus.RuleNotFound, result.Status);
            if (repair) Assert.Equal("UAB Ęžeras", (string)result.Document["Recipient"]["Title"]);
        }
    }
}
