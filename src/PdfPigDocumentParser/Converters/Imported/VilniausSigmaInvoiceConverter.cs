/*
 * Turns one Lithuanian invoice layout into a parsed document. Seller and buyer blocks are cut from
 * the two columns. The document number is built from the series and the number. Dates are
 * year.month.day, and the net sum and VAT values are read from lines that start with their labels.
 * Item rows must begin with a printed position number and carry one of three units.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class VilniausSigmaInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.VilniausSigma;
    protected override string[] DetectionMarkers => ["Vilniaus Sigma", "Pardavėjas", "Iš viso mokėti"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // Seller on the left and buyer on the right, each up to its half of the item header.
      var sellerLines = Section(text.LeftLines, "^Pardavėjas", "^Nr\\. Pavadinimas");
      var buyerLines = Section(text.RightLines, "^Pirkėjas", "^Kaina");
      // The joined blocks are searched for the "Įm. k." company code and an LT-prefixed "PVM k."
      // code. Each address runs from the line after the company line up to the first line starting
      // with "Įm.".
      var seller = JoinLines(sellerLines);
      var buyer = JoinLines(buyerLines);

      // The number is the series and the number printed as "Serija VS Nr. 2045", read as "VS2045".
      var document = CreateDocument(
        MatchValue(text.Text, @"Serija\s+(\w+)\s+Nr\.", 1) + MatchValue(text.Text, @"Serija\s+\w+\s+Nr\.\s*(\d+)", 1),
        MatchDate(text.Text, @"Išrašymo data\s+(\d{4}\.\d{2}\.\d{2})", 1),
        MatchDate(text.Text, @"Apmokėjimo terminas\s+(\d{4}\.\d{2}\.\d{2})", 1),
        CurrencyValue(text.Text),
        MatchDecimal(text.Text, @"(?:^|\n)Suma\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"(?:^|\n)PVM\s+\([\d.,]+%\)\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"Iš viso mokėti\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"(?:^|\n)PVM\s+\(([\d.,]+)%\)", 1),
        Customer(CompanyLine(sellerLines), MatchValue(seller, @"Įm\. k\.\s*(\d+)", 1), MatchValue(seller, @"PVM k\.\s*(LT\d+)", 1),
          JoinLines(sellerLines.Skip(1).TakeWhile(line => !line.StartsWith("Įm.")))),
        Customer(CompanyLine(buyerLines), MatchValue(buyer, @"Įm\. k\.\s*(\d+)", 1), MatchValue(buyer, @"PVM k\.\s*(LT\d+)", 1),
          JoinLines(buyerLines.Skip(1).TakeWhile(line => !line.StartsWith("Įm.")))));

      foreach (var line in text.Lines)
      {
        // Item line: position, title, quantity, unit, price and amount, as in
        // "1 Apskaitos programa 2 vnt. 50,00 100,00".
        var match = Regex.Match(line, @"^\d+\s+(.+?)\s+([\d.,]+)\s+(vnt\.|kompl\.|mėn\.)\s+([\d.,]+)\s+([\d.,]+)$");
        // The leading position number is required but not kept; rows without it, or with a unit
        // other than vnt., kompl. or mėn., are skipped.
        if (!match.Success) continue;

        // The index counts from 1 in the order lines appear, so it can differ from the printed
        // position. Here quantity is group 2 and unit group 3, as in the example: 2 vnt. at 50,00
        // gives 100,00.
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
