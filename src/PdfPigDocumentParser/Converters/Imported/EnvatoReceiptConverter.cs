using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class EnvatoReceiptConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Envato;
    protected override string[] DetectionMarkers => ["Envato Pty Ltd", "TAX INVOICE", "Invoiced To"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // Envato's own details are the left-column lines above "Invoiced To"; the customer follows
      // down to the item header.
      var issuerLines = text.LeftLines.TakeWhile(line => !line.StartsWith("Invoiced To")).ToList();
      var customerLines = Section(text.LeftLines, "^Invoiced To", "^Item");
      var issuerTitle = CompanyLine(issuerLines);
      // The total includes GST, so the net total is the difference.
      var total = MatchDecimal(text.Text, @"(?:^|\n)Total\s+\D*([\d.,]+)", 1);
      var gst = MatchDecimal(text.Text, @"(?:^|\n)GST\s+\D*([\d.,]+)", 1);

      // A receipt is paid when issued, so it has no due date.
      var document = CreateDocument(
        MatchValue(text.Text, @"Invoice No:\s*(\S+)", 1),
        MatchDate(text.Text, @"Invoice Date:\s*(\d{1,2} \w+ \d{4})", 1),
        currency: CurrencyValue(MatchValue(text.Text, @"(?:^|\n)Total\s+(.+)", 1)),
        total: total - gst,
        totalTax: gst,
        totalWTax: total,
        issuer: Customer(
          issuerTitle,
          code: MatchValue(JoinLines(issuerLines), @"ABN\s+([\d ]+)", 1),
          address: JoinLines(issuerLines.SkipWhile(line => line != issuerTitle).Skip(1).TakeWhile(line => !line.StartsWith("ABN")))
        ),
        recipient: Customer(FirstDataLine(customerLines), address: JoinLines(customerLines.Skip(1)))
      );

      foreach (var line in text.Lines)
      {
        // Item line: item name and price, as in "Corporate Flyer Template - Regular License $17.00".
        var match = Regex.Match(line, @"^(?!Total|GST|Subtotal)(.+?)\s+\$([\d.,]+)$");
        if (!match.Success) continue;

        document.Items.Add(
          Item(
            document.Items.Count + 1,
            title: match.Groups[1].Value,
            quantity: 1,
            unitPrice: DecimalValue(match.Groups[2].Value),
            total: DecimalValue(match.Groups[2].Value)
          )
        );
      }

      return document;
    }
  }
}
