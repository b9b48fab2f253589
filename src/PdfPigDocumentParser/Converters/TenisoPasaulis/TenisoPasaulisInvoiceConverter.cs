/*
 * Turns the extracted text of one Lithuanian invoice layout into a ParsedPdfDocument. The seller
 * and buyer blocks come from the left and right text columns, and header values and totals come
 * from the full text through regexes. Each line that fits the item-row pattern becomes an item.
 * Item taxes are worked out per row, and any gap to the document's tax total is put on the last
 * item.
 */
using PdfPigDocumentParser.Converters.Imported;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfPigDocumentParser.Converters.TenisoPasaulis
{
    public sealed class TenisoPasaulisInvoiceConverter : TextInvoiceConverterBase
    {
        public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.TenisoPasaulis;
        protected override string[] DetectionMarkers => new[] { "Pirkėjas - mokėtojas:", "Apmokėti per", "Iš viso suma su PVM EUR", "Suma su PVM žodžiais, EUR" };

        protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
        {
            var sellerLines = Section(text.LeftLines, "^Pardavėjas", "^Apmokėti", "^Aprašas");
            var buyerLines = Section(text.RightLines, "^Pirkėjas", "^per\\s+\\d+\\s+dienų", "^Vieneto");
            var seller = JoinLines(sellerLines);
            var buyer = JoinLines(buyerLines);
            // The rate is read from the line that starts with a number and a percent sign followed
            // by "PVM EUR". The tax amount passed below is read from that same line.
            var taxRate = MatchDecimal(text.Text, "(?:^|\\n)([\\d.,]+)\\s*%\\s+PVM\\s+EUR", 1);
            // The seller address is the lines after the first seller line, up to the first
            // company-code, VAT, bank or account line. The buyer address stops only at a
            // company-code or VAT line.
            var document = CreateDocument(
                MatchValue(text.Text, "(?:^|\\n)Nr\\.\\s*(\\S+)", 1),
                MatchDate(text.Text, "Išrašymo data:\\s*(\\d{4}-\\d{2}-\\d{2})", 1),
                MatchDate(text.Text, "Apmokėti per\\s+\\d+\\s+dienų,\\s+iki:\\s*(\\d{4}-\\d{2}-\\d{2})", 1),
                CurrencyValue(text.Text),
                MatchDecimal(text.Text, "(?:^|\\n)Iš viso suma EUR\\s+€?\\s*([\\d.,]+)", 1),
                MatchDecimal(text.Text, "(?:^|\\n)[\\d.,]+\\s*%\\s+PVM EUR\\s+€?\\s*([\\d.,]+)", 1),
                MatchDecimal(text.Text, "(?:^|\\n)Iš viso suma su PVM EUR\\s+€?\\s*([\\d.,]+)", 1),
                taxRate,
                Customer(FirstDataLine(sellerLines), MatchValue(seller, "Įmonės kodas:\\s*([A-Z0-9]+)", 1), MatchValue(seller, "PVM mokėtojo kodas:\\s*([A-Z0-9]+)", 1), JoinLines(sellerLines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Įmonės|PVM|Banko|Sąskaitos)", RegexOptions.IgnoreCase)))),
                Customer(FirstDataLine(buyerLines), MatchValue(buyer, "Įmonės kodas:\\s*([A-Z0-9]+)", 1), MatchValue(buyer, "PVM mokėtojo kodas:\\s*([A-Z0-9]+)", 1), JoinLines(buyerLines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Įmonės|PVM)", RegexOptions.IgnoreCase)))));
            document.IssuedBy = LabelValue(text.Lines, "^Sąskaitą išrašė");
            // Positions count only accepted rows, so skipped lines leave no gaps.
            var position = 1;
            foreach (var line in text.Lines)
            {
                // A row is a description, a "vnt" unit and four numbers, with an optional euro
                // sign before the last. For example, "Racket vnt. 2 50,00 21 100,00" gives 21 as
                // the rate and 100,00 as the line total.
                var match = Regex.Match(line, "^(.+?)\\s+(vnt\\.?)\\s+([\\d.,]+)\\s+([\\d.,]+)\\s+([\\d.,]+)\\s+€?\\s*([\\d.,]+)$", RegexOptions.IgnoreCase);
                // The header row starting with "Aprašas" is skipped even when it fits the pattern.
                if (!match.Success || line.StartsWith("Aprašas", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var lineTotal = DecimalValue(match.Groups[6].Value);
                var lineTaxRate = DecimalValue(match.Groups[5].Value);
                // For example, a total of 10.05 at 21 gives 2.1105, which rounds to 2.11, with
                // halves rounded away from zero.
                var lineTax = lineTotal.HasValue && lineTaxRate.HasValue ? System.Math.Round(lineTotal.Value * lineTaxRate.Value / 100m, 2, System.MidpointRounding.AwayFromZero) : (decimal?)null;
                document.Items.Add(Item(position++, null, match.Groups[1].Value, match.Groups[2].Value, DecimalValue(match.Groups[3].Value), DecimalValue(match.Groups[4].Value), lineTotal, lineTax, lineTotal.HasValue && lineTax.HasValue ? lineTotal.Value + lineTax.Value : lineTotal, lineTaxRate));
            }
            // Per-row rounding can drift from the stated total. For example, with a stated tax of
            // 42.01 and item taxes of 21.00 + 21.00, the 0.01 difference goes to the last item,
            // which becomes 21.01, and its gross is recomputed.
            if (document.TotalTax.HasValue && document.Items.Count > 0)
            {
                // Items with no tax are left out of the sum.
                var taxAllocated = document.Items.Where(item => item.TotalTax.HasValue).Sum(item => item.TotalTax.Value);
                var difference = document.TotalTax.Value - taxAllocated;
                if (difference != 0m)
                {
                    var last = document.Items.Last();
                    // A last item with no tax is treated as zero before the difference is added.
                    last.TotalTax = (last.TotalTax ?? 0m) + difference;
                    last.TotalWTax = last.Total.HasValue && last.TotalTax.HasValue ? last.Total.Value + last.TotalTax.Value : last.TotalWTax;
                }
            }
            return document;
        }
    }
}
