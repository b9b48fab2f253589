using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class ArgusInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Argus;
    protected override string[] DetectionMarkers => ["UAB Argus", "PVM SĄSKAITA FAKTŪRA", "Viso su PVM"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // The seller heads the page on full-width lines, down to the document title.
      var sellerLines = text.Lines.TakeWhile(line => !line.StartsWith("PVM SĄSKAITA FAKTŪRA")).ToList();
      var seller = JoinLines(sellerLines);

      var document = CreateDocument(
        MatchValue(text.Text, @"(?:^|\n)Nr\.\s*(\S+)", 1),
        MatchDate(text.Text, @"Data\s+(\d{4}-\d{2}-\d{2})", 1),
        MatchDate(text.Text, @"Apmokėti iki\s+(\d{4}-\d{2}-\d{2})", 1),
        CurrencyValue(text.Text),
        MatchDecimal(text.Text, @"Viso be PVM\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"PVM suma\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"Viso su PVM\s+([\d.,]+)", 1),
        issuer: Customer(
          CompanyLine(sellerLines),
          MatchValue(seller, @"Įmonės kodas\s+(\d+)", 1),
          MatchValue(seller, @"PVM mokėtojo kodas\s+(LT\d+)", 1),
          JoinLines(sellerLines.Skip(1).TakeWhile(line => !line.StartsWith("Įmonės")))
        ),
        // The buyer is written as labelled lines: "Pirkėjas:", "Adresas:" and the codes.
        recipient: Customer(
          LabelValue(text.Lines, "^Pirkėjas:"),
          MatchValue(text.Text, @"Pirkėjo kodas:\s*(\d+)", 1),
          MatchValue(text.Text, @"Pirkėjo PVM kodas:\s*(LT\d+)", 1),
          LabelValue(text.Lines, "^Adresas:")
        )
      );

      foreach (var line in Section(text.Lines, "^Prekė", "^Viso be PVM"))
      {
        // Item line: title, quantity, price, VAT percent and net amount, as in
        // "Apsaugos paslauga 1 200,00 21 200,00".
        var match = Regex.Match(line, @"^(\D.*?)\s+([\d.,]+)\s+([\d.,]+)\s+(\d+)\s+([\d.,]+)$");
        if (!match.Success) continue;

        document.Items.Add(
          Item(
            document.Items.Count + 1,
            title: match.Groups[1].Value,
            quantity: DecimalValue(match.Groups[2].Value),
            unitPrice: DecimalValue(match.Groups[3].Value),
            total: DecimalValue(match.Groups[5].Value),
            vatPercent: DecimalValue(match.Groups[4].Value)
          )
        );
      }

      // The VAT rate is printed only on the item lines; the document takes the first one's.
      document.TaxPercent = document.Items.FirstOrDefault()?.VatPercent;
      return document;
    }
  }
}
