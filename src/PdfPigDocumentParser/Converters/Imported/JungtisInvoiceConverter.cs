using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class JungtisInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Jungtis;
    protected override string[] DetectionMarkers => ["UAB Jungtis", "Tiekėjas:", "Suma su PVM:"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // The supplier block is in the left column and the buyer block in the right one; both end
      // at the item table's header, whose right half starts with "Kiekis".
      var supplierLines = Section(text.LeftLines, "^Tiekėjas", "^Eil\\.");
      var buyerLines = Section(text.RightLines, "^Pirkėjas", "^Kiekis");

      var document = CreateDocument(
        MatchValue(text.Text, @"Sąskaitos Nr\.\s*(\S+)", 1),
        MatchDate(text.Text, @"(?:^|\n)Data:\s*(\d{4}-\d{2}-\d{2})", 1),
        MatchDate(text.Text, @"Mokėti iki:\s*(\d{4}-\d{2}-\d{2})", 1),
        CurrencyValue(text.Text),
        MatchDecimal(text.Text, @"Suma be PVM:\s*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"(?:^|\n)PVM\s+[\d.,]+\s*%:\s*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"Suma su PVM:\s*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"(?:^|\n)PVM\s+([\d.,]+)\s*%:", 1),
        PartyCustomer(supplierLines),
        PartyCustomer(buyerLines));

      foreach (var line in text.Lines)
      {
        // Item line: position, code, title, unit, quantity, price and net amount. For
        // "1 J-100 Interneto paslauga mėn. 1 100,00 100,00" the code is "J-100" and the unit "mėn.".
        var match = Regex.Match(line, @"^\d+\s+(\S+)\s+(.+?)\s+(vnt\.|mėn\.|val\.)\s+([\d.,]+)\s+([\d.,]+)\s+([\d.,]+)$");
        if (!match.Success) continue;

        document.Items.Add(Item(document.Items.Count + 1, match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value,
          DecimalValue(match.Groups[4].Value), DecimalValue(match.Groups[5].Value), DecimalValue(match.Groups[6].Value), vatPercent: document.TaxPercent));
      }

      return document;
    }

    private static ParsedCustomer PartyCustomer(List<string> lines)
    {
      var block = JoinLines(lines);
      return Customer(
        CompanyLine(lines),
        MatchValue(block, @"Įmonės kodas:\s*(\d+)", 1),
        MatchValue(block, @"PVM kodas:\s*([A-Z]{2}\d+)", 1),
        JoinLines(lines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Įmonės|PVM)"))));
    }
  }
}
