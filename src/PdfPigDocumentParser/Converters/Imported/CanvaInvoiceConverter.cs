/*
 * Turns one text-invoice layout into a parsed document. The issuer block is cut from the left
 * column and the "Bill to" block from the right one. Header values and totals are read by regular
 * expressions that require each label to start a line. Every text line that ends with a
 * whole-number quantity and two dollar amounts becomes an item.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class CanvaInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Canva;
    protected override string[] DetectionMarkers => ["Canva Pty Ltd", "Invoice number", "Date of issue", "Amount due"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // Canva's address is in the left column and "Bill to" in the right one, both ending at the
      // "... due ..." summary line.
      var issuerLines = Section(text.LeftLines, "^Date due", "due ");
      var recipientLines = Section(text.RightLines, "^Bill to", "due ");
      // The percent in, for example, "Tax (10%)" gives 10; this local value is used both as the
      // document's VAT percent and as every item's percent.
      var taxPercent = MatchDecimal(text.Text, @"(?:^|\n)Tax \(([\d.]+)%\)", 1);

      // Currency is read only from what follows "Amount due", not from the whole text. The \D*
      // before each amount skips a currency sign, so "Total $12.99" gives 12.99.
      var document = CreateDocument(
        MatchValue(text.Text, @"Invoice number\s+(\S+)", 1),
        MatchDate(text.Text, @"Date of issue\s+(\w+ \d{1,2}, \d{4})", 1),
        MatchDate(text.Text, @"Date due\s+(\w+ \d{1,2}, \d{4})", 1),
        CurrencyValue(MatchValue(text.Text, @"Amount due\s+(.+)", 1)),
        MatchDecimal(text.Text, @"(?:^|\n)Subtotal\s+\D*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"(?:^|\n)Tax \([\d.]+%\)\s+\D*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"(?:^|\n)Total\s+\D*([\d.,]+)", 1),
        taxPercent,
        Customer(CompanyLine(issuerLines), address: JoinLines(issuerLines.Skip(1).TakeWhile(line => !line.StartsWith("ABN")))),
        Customer(FirstDataLine(recipientLines), vatCode: MatchValue(JoinLines(recipientLines), @"VAT\s+([A-Z]{2}\d+)", 1),
          address: JoinLines(recipientLines.Skip(1).TakeWhile(line => !line.Contains("VAT"))))
      );

      // Every text line is tried, not a bounded table section, so any line of this shape anywhere
      // on the page becomes an item.
      foreach (var line in text.Lines)
      {
        // Item line: description, quantity, unit price and amount, both with the currency sign,
        // as in "Canva Pro 1 $12.99 $12.99".
        var match = Regex.Match(line, @"^(.+?)\s+(\d+)\s+\$([\d.,]+)\s+\$([\d.,]+)$");
        // The quantity must be a whole number and both amounts must carry "$"; from "Canva Pro 1
        // $12.99 $12.99" the title is "Canva Pro" and the quantity is 1.
        if (!match.Success) continue;

        document.Items.Add(
          Item(
            document.Items.Count + 1,
            title: match.Groups[1].Value,
            quantity: DecimalValue(match.Groups[2].Value),
            unitPrice: DecimalValue(match.Groups[3].Value),
            total: DecimalValue(match.Groups[4].Value),
            vatPercent: taxPercent
          )
        );
      }

      return document;
    }
  }
}
