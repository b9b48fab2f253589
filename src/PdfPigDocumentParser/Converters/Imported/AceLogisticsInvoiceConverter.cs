/*
 * Turns one text-invoice layout into a parsed document. The layout is recognised by three marker
 * strings. The left column is split at "Bill To" into the issuer block and the customer block.
 * Header dates, amounts and codes are read by regular expressions over the whole text, and the
 * rows between the "Description" header and "Subtotal" become items.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class AceLogisticsInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.AceLogistics;
    protected override string[] DetectionMarkers => ["Ace Logistics", "Bill To", "Total Due"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // The issuer is every left-column line before "Bill To"; the customer follows it down to the
      // item header.
      var issuerLines = text.LeftLines.TakeWhile(line => !line.StartsWith("Bill To")).ToList();
      var customerLines = Section(text.LeftLines, "^Bill To", "^Description");
      // Each party's address is the lines after its company line, stopping at the first line that
      // starts with "Reg" or "VAT"; those two lines are searched separately for the codes.
      var issuerTitle = CompanyLine(issuerLines);
      var customerTitle = CompanyLine(customerLines);

      // The two "VAT" patterns read the same line, such as "VAT 21% 105.00": the first takes the
      // amount after the percent, the last one the percent itself.
      var document = CreateDocument(
        MatchValue(text.Text, @"Invoice No:\s*(\S+)", 1),
        MatchDate(text.Text, @"Invoice Date:\s*(\d{2}\.\d{2}\.\d{4})", 1),
        MatchDate(text.Text, @"Due Date:\s*(\d{2}\.\d{2}\.\d{4})", 1),
        CurrencyValue(text.Text),
        MatchDecimal(text.Text, @"Subtotal\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"VAT\s+[\d.,]+%\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"Total Due\s+[A-Z]{3}\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"VAT\s+([\d.,]+)%\s+[\d.,]+", 1),
        Customer(
          issuerTitle,
          MatchValue(JoinLines(issuerLines), @"Reg\. No\.?:\s*(\d+)", 1),
          MatchValue(JoinLines(issuerLines), @"VAT No\.?:\s*([A-Z]{2}\d+)", 1),
          JoinLines(issuerLines.SkipWhile(line => line != issuerTitle).Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Reg|VAT)")))
        ),
        Customer(
          customerTitle,
          MatchValue(JoinLines(customerLines), @"Reg\. No\.?:\s*(\d+)", 1),
          MatchValue(JoinLines(customerLines), @"VAT No\.?:\s*([A-Z]{2}\d+)", 1),
          JoinLines(customerLines.SkipWhile(line => line != customerTitle).Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Reg|VAT)")))
        )
      );

      foreach (var line in Section(text.Lines, "^Description", "^Subtotal"))
      {
        // Item line: description, quantity, rate and amount, as in "Freight Vilnius - Riga 1 500.00 500.00".
        var match = Regex.Match(line, @"^(\D.*?)\s+([\d.,]+)\s+([\d.,]+)\s+([\d.,]+)$");
        // The title must start with a non-digit, and the lazy title leaves exactly three number
        // tokens at the end: "Pallet 2 3 10.00 30.00" gives title "Pallet 2", quantity 3, rate
        // 10.00 and amount 30.00. Lines with fewer trailing numbers are skipped.
        if (!match.Success) continue;

        // Items are numbered from 1 in the order their lines appear, not by anything printed on
        // the row, and all of them take the document's VAT percent.
        document.Items.Add(
          Item(
            document.Items.Count + 1,
            title: match.Groups[1].Value,
            quantity: DecimalValue(match.Groups[2].Value),
            unitPrice: DecimalValue(match.Groups[3].Value),
            total: DecimalValue(match.Groups[4].Value),
            vatPercent: document.TaxPercent
          )
        );
      }

      return document;
    }
  }
}
