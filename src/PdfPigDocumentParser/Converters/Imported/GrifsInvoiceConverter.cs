/*
 * Turns one Lithuanian service-invoice layout into a parsed document. The provider block is cut
 * from the left column and the customer block from the right one, each from its label down to the
 * service table's header. Each block is then searched for its company code and LT VAT code. Header
 * dates, totals and the VAT percent come from patterns over the whole text, and each line with a
 * known unit becomes a service item.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;

namespace PdfPigDocumentParser.Converters.Imported
{
  public sealed class GrifsInvoiceConverter : TextInvoiceConverterBase
  {
    public override ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Grifs;
    protected override string[] DetectionMarkers => ["Grifs AG", "Paslaugų teikėjas", "Užsakovas", "Mokėtina suma"];

    protected override ParsedPdfDocument ParseInvoice(InvoiceText text)
    {
      // The provider is in the left column and the customer in the right one, both ending at the
      // service table's header.
      var providerLines = Section(text.LeftLines, "^Paslaugų teikėjas", "^Paslauga");
      var customerLines = Section(text.RightLines, "^Užsakovas", "^Kiekis");
      // The joined blocks are searched for the company code and for a "PVM kodas" value, which
      // only matches codes prefixed with LT.
      var provider = JoinLines(providerLines);
      var customer = JoinLines(customerLines);

      // Dates are year-month-day. The "PVM" total patterns need a number right after "PVM", so
      // "PVM kodas" lines never match them; from "PVM 21 % 31,50" the first takes 31,50 and the
      // last one 21.
      var document = CreateDocument(
        MatchValue(text.Text, @"PVM sąskaita faktūra Nr\.\s*(\S+)", 1),
        MatchDate(text.Text, @"Sąskaitos data:\s*(\d{4}-\d{2}-\d{2})", 1),
        MatchDate(text.Text, @"Apmokėti iki:\s*(\d{4}-\d{2}-\d{2})", 1),
        CurrencyValue(text.Text),
        MatchDecimal(text.Text, @"Suma be PVM\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"PVM\s+[\d.,]+\s*%\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"Mokėtina suma\s+([\d.,]+)", 1),
        MatchDecimal(text.Text, @"PVM\s+([\d.,]+)\s*%\s+[\d.,]+", 1),
        Customer(CompanyLine(providerLines), MatchValue(provider, @"Įmonės kodas\s*(\d+)", 1), MatchValue(provider, @"PVM kodas\s*(LT\d+)", 1),
          JoinLines(providerLines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Įmonės|PVM)")))),
        Customer(CompanyLine(customerLines), MatchValue(customer, @"Įmonės kodas\s*(\d+)", 1), MatchValue(customer, @"PVM kodas\s*(LT\d+)", 1),
          JoinLines(customerLines.Skip(1).TakeWhile(line => !Regex.IsMatch(line, "^(Įmonės|PVM)")))));

      foreach (var line in text.Lines)
      {
        // Service line: title, unit, quantity, price and amount, as in
        // "Objekto apsauga mėn. 1 150,00 150,00".
        var match = Regex.Match(line, @"^(.+?)\s+(mėn\.|vnt\.|val\.)\s+([\d.,]+)\s+([\d.,]+)\s+([\d.,]+)$");
        // Only the units mėn., vnt. and val. are recognised, and lines with another unit are
        // skipped. The example gives title "Objekto apsauga", unit "mėn.", quantity 1, and price
        // and amount 150,00.
        if (!match.Success) continue;

        // Arguments are passed positionally: the index, a null, then title, unit, quantity, price
        // and amount in the order the groups capture them.
        document.Items.Add(Item(document.Items.Count + 1, null, match.Groups[1].Value, match.Groups[2].Value, DecimalValue(match.Groups[3].Value),
          DecimalValue(match.Groups[4].Value), DecimalValue(match.Groups[5].Value), vatPercent: document.TaxPercent));
      }

      return document;
    }
  }
}
