/*
 * Turns one Lithuanian invoice layout into a parsed document. The seller block is cut from the
 * left column and the buyer block from the right one. Each block is searched for its company code
 * and LT VAT code, and the lines between its name and those codes form the address. Totals come
 * from colon-labelled patterns, and the issuer's name from a labelled line. Item lines that carry
 * a recognised unit become items.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class SvarosDesantasInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.SvarosDesantas;
    protected override string[] DetectionMarkers => ["Švaros desantas", "Pardavėjas:", "Iš viso su PVM:"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // Seller on the left, buyer on the right; each block ends at the item header.
      var sellerLines = Section(text.LeftLines, "^Pardavėjas:", "^Paslaugos pavadinimas");
      var buyerLines = Section(text.RightLines, "^Pirkėjas:", "^Kiekis");
      var seller = JoinLines(sellerLines);
      var buyer = JoinLines(buyerLines);

      // "Kodas:" is matched case-sensitively, so it never picks up the lower-case "PVM kodas:"
      // line. The last pattern takes the percent from a line such as "PVM (21 %): 52,50", whose
      // amount the earlier pattern reads.
      var document = CreateDocument(
        MatchValue(text.Text, @"Serija ir Nr\.\s*(\S+)", 1),
        MatchDate(text.Text, @"Data:\s*(\d{4}-\d{2}-\d{2})", 1),
        MatchDate(text.Text, @"Apmokėti iki:\s*(\d{4}-\d{2}-\d{2})", 1),
        CurrencyValue(text.Text),
        MatchDecimal(text.Text, @"Suma be PVM:\s*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"PVM \([\d.,]+\s*%\):\s*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"Iš viso su PVM:\s*([\d.,]+)", 1),
        MatchDecimal(text.Text, @"PVM \(([\d.,]+)\s*%\):", 1),
        Customer(CompanyLine(sellerLines), MatchValue(seller, @"Kodas:\s*(\d+)", 1), MatchValue(seller, @"PVM kodas:\s*(LT\d+)", 1),
          JoinLines(sellerLines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Kodas|PVM)")))),
        Customer(CompanyLine(buyerLines), MatchValue(buyer, @"Kodas:\s*(\d+)", 1), MatchValue(buyer, @"PVM kodas:\s*(LT\d+)", 1),
          JoinLines(buyerLines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Kodas|PVM)")))));
      // Filled in after the document is built, from the line that starts with "Sąskaitą išrašė".
      document.IssuedBy = LabelValue(text.Lines, "^Sąskaitą išrašė");

      foreach (var line in text.Lines)
      {
        // Item line: title, quantity, unit, price and amount, as in
        // "Biuro valymas 20 val. 12,50 250,00".
        var match = Regex.Match(line, @"^(.+?)\s+([\d.,]+)\s+(val\.|kv\. m|vnt\.|kartai)\s+([\d.,]+)\s+([\d.,]+)$");
        // Here the quantity comes before the unit, so groups 2 and 3 are swapped in the named
        // arguments below. The example gives quantity 20, unit "val.", price 12,50 and amount
        // 250,00 (20 × 12,50). Lines with a unit outside the four listed are skipped.
        if (!match.Success) continue;

        document.Items.Add(
          Item(
            document.Items.Count + 1,
            title: match.Groups[1].Value,
            unit: match.Groups[3].Value,
            quantity: DecimalValue(match.Groups[2].Value),
            unitPrice: DecimalValue(match.Groups[4].Value),
            total: DecimalValue(match.Groups[5].Value),
            vatPercent: document.TaxPercent
          )
        );
      }

      return document;
    }
  }
}
