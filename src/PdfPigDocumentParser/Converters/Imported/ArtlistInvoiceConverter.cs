/*
 * Turns the plain text of one invoice layout into a ParsedPdfDocument. Header values come from
 * patterns run over the whole text. The left-column lines are split at the line starting "BILLED
 * TO" into an issuer block before it and a recipient block after it. Each line that fits the item
 * pattern adds one item.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class ArtlistInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Artlist;
    protected override string[] DetectionMarkers => ["BILLED TO", "Invoice Amount", "PRICE VAT % AMOUNT"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // The amount is the first run of digits, dots and commas after "Invoice Amount", past any
      // prefix of non-digits such as a currency sign. The same value is stored as both total and
      // total with tax.
      var invoiceTotal = MatchDecimal(text.Text, @"Invoice Amount\s+[^\d-]*([\d.,]+)", 1);
      // Lines are taken up to the first one starting with "BILLED TO", ignoring case, so without
      // such a line every left line counts as an issuer line.
      var issuerLines = text.LeftLines.TakeWhile(line => !Regex.IsMatch(line, "^BILLED TO", RegexOptions.IgnoreCase)).ToList();
      var recipientLines = Section(text.LeftLines, "^BILLED TO", "^DESCRIPTION");
      var issuerTitle = CompanyLine(issuerLines);
      var recipientTitle = CompanyLine(recipientLines);
      // This pattern matches a percentage between two euro amounts, as on an item line, so the
      // rate comes from the first such line in the text.
      var additionalExpensesTaxPercent = MatchDecimal(text.Text, @"€\s+([\d.,]+)%\s+[\d.,]+\s+€", 1);

      // Each address is made of the lines after the party's title line, up to the first line
      // starting with "VAT". If the title is not among the lines, SkipWhile consumes them all.
      var document = CreateDocument(
        MatchValue(text.Text, @"Invoice\s*#\s+[^\d]*(\d+)", 1),
        MatchDate(text.Text, @"Invoice Date\s+[^A-Za-z]*(\w+\s+\d{1,2},\s+\d{4})", 1),
        currency: CurrencyValue(text.Text),
        total: invoiceTotal,
        totalWTax: invoiceTotal,
        additionalExpensesTaxPercent: additionalExpensesTaxPercent,
        issuer: Customer(
          issuerTitle,
          vatCode: MatchValue(JoinLines(issuerLines), @"VAT Reg #\s*:\s*(\S+)", 1),
          address: JoinLines(issuerLines.SkipWhile(line => line != issuerTitle).Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^VAT", RegexOptions.IgnoreCase)))
        ),
        recipient: Customer(
          recipientTitle,
          vatCode: MatchValue(JoinLines(recipientLines), @"VAT Reg #\s*:\s*(\S+)", 1),
          address: JoinLines(recipientLines.SkipWhile(line => line != recipientTitle).Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^VAT", RegexOptions.IgnoreCase)))
        )
      );

      // Items are numbered from Count + 1, so indexes run 1, 2, 3 in text order.
      foreach (var line in text.Lines)
      {
        // Item line format: title, quantity, "€", VAT percent, amount, "€". For "Track 2.00 € 21%
        // 15.00 €", the quantity is 2.00, the VAT is 21 and the unit price 7.50.
        var match = Regex.Match(line, @"^(.*?)\s+([\d.,]+)\s+€\s+(\d+)%\s+([\d.,]+)\s+€$");
        if (!match.Success) continue;
        var quantity = DecimalValue(match.Groups[2].Value);

        // The amount is divided by the quantity to get the unit price. A quantity that is not
        // above zero keeps the amount itself as the unit price, so there is no division by zero.
        document.Items.Add(
          Item(
            document.Items.Count + 1,
            title: match.Groups[1].Value,
            quantity: quantity,
            unitPrice: quantity > 0 ? DecimalValue(match.Groups[4].Value) / quantity : DecimalValue(match.Groups[4].Value),
            total: DecimalValue(match.Groups[4].Value),
            vatPercent: DecimalValue(match.Groups[3].Value)
          )
        );
      }

      return document;
    }
  }
}
