using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PdfPigDocumentParser.Converters.Imported
{
  /// <summary>
  /// A converter that reads an invoice from its plain text lines instead of mapped areas and
  /// tables. A subclass names the phrases its layout always prints and parses the lines.
  /// </summary>
  public abstract class TextInvoiceConverterBase : IPdfDocumentConverter
  {
    private static readonly string[] DateFormats = ["yyyy-MM-dd", "yyyy.MM.dd", "dd.MM.yyyy", "MMMM d, yyyy", "MMM d, yyyy", "d MMMM yyyy", "d MMM yyyy"];

    public abstract ParsedPdfDocumentType AcceptedType { get; }

    public string FollowingFileExt => null;

    /// <summary>
    /// Phrases that must all appear in the text, compared case-sensitively.
    /// </summary>
    protected abstract string[] DetectionMarkers { get; }

    protected abstract ParsedPdfDocument ParseInvoice(InvoiceText text);

    public bool CanParse(PdfConverterContext context)
    {
      if (context.PdfDocument.NumberOfPages == 0) return false;

      var text = ReadText(context.PdfDocument).Text;
      return DetectionMarkers.All(marker => text.Contains(marker, StringComparison.Ordinal));
    }

    public ParsedPdfDocument Parse(PdfConverterContext context)
    {
      if (context.PdfDocument.NumberOfPages == 0)
        throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");

      return ParseInvoice(ReadText(context.PdfDocument));
    }

    /// <summary>
    /// Words whose baselines lie within 2 points of each other make one line. A word belongs to
    /// the left column when its centre lies left of the page's middle.
    /// </summary>
    private static InvoiceText ReadText(PdfDocument pdfDocument)
    {
      var lines = new List<string>();
      var leftLines = new List<string>();
      var rightLines = new List<string>();
      foreach (var page in pdfDocument.GetPages())
      {
        var rows = new List<List<Word>>();
        foreach (var word in page.GetWords().OrderByDescending(word => word.Letters[0].StartBaseLine.Y))
        {
          var row = rows.LastOrDefault();
          if (row == null || row[0].Letters[0].StartBaseLine.Y - word.Letters[0].StartBaseLine.Y > 2)
          {
            row = new List<Word>();
            rows.Add(row);
          }
          row.Add(word);
        }

        var middle = page.Width / 2;
        foreach (var row in rows)
        {
          var words = row.OrderBy(word => word.BoundingBox.Left).ToList();
          AddLine(lines, words);
          AddLine(leftLines, words.Where(word => word.BoundingBox.Centroid.X < middle));
          AddLine(rightLines, words.Where(word => word.BoundingBox.Centroid.X >= middle));
        }
      }

      return new InvoiceText(lines, leftLines, rightLines);
    }

    private static void AddLine(List<string> lines, IEnumerable<Word> words)
    {
      var line = string.Join(" ", words.Select(word => word.Text)).Trim();
      if (line.Length > 0) lines.Add(line);
    }

    /// <summary>
    /// The lines after the first line that matches start, up to the first line that matches any
    /// end pattern; both lines are left out. Patterns ignore case.
    /// </summary>
    protected static List<string> Section(IEnumerable<string> lines, string startPattern, params string[] endPatterns)
    {
      return lines
        .SkipWhile(line => !Regex.IsMatch(line, startPattern, RegexOptions.IgnoreCase))
        .Skip(1)
        .TakeWhile(line => !endPatterns.Any(pattern => Regex.IsMatch(line, pattern, RegexOptions.IgnoreCase)))
        .ToList();
    }

    protected static string JoinLines(IEnumerable<string> lines)
    {
      return string.Join(", ", lines);
    }

    /// <summary>
    /// The first line that names a legal form (UAB, AB, Ltd, Inc, ...), otherwise the first line.
    /// </summary>
    protected static string CompanyLine(IEnumerable<string> lines)
    {
      return lines.FirstOrDefault(line => Regex.IsMatch(line, @"\b(UAB|AB|MB|IĮ|VšĮ|Ltd|Limited|LLC|Inc|GmbH|Pty|SIA)\b", RegexOptions.IgnoreCase)) ?? FirstDataLine(lines);
    }

    protected static string FirstDataLine(IEnumerable<string> lines)
    {
      return lines.FirstOrDefault(line => !string.IsNullOrWhiteSpace(line));
    }

    /// <summary>
    /// The rest of the first line that matches the label pattern, without the separating colon.
    /// "Sąskaitą išrašė: Jonas Jonaitis" gives "Jonas Jonaitis".
    /// </summary>
    protected static string LabelValue(IEnumerable<string> lines, string labelPattern)
    {
      foreach (var line in lines)
      {
        var match = Regex.Match(line, labelPattern, RegexOptions.IgnoreCase);
        if (match.Success) return line.Substring(match.Index + match.Length).Trim(' ', ':');
      }

      return null;
    }

    /// <summary>
    /// The trimmed group of the first match, or null when the pattern does not match.
    /// </summary>
    protected static string MatchValue(string text, string pattern, int group)
    {
      var match = Regex.Match(text ?? "", pattern);
      return match.Success ? match.Groups[group].Value.Trim() : null;
    }

    protected static decimal? MatchDecimal(string text, string pattern, int group)
    {
      return DecimalValue(MatchValue(text, pattern, group));
    }

    protected static DateTime? MatchDate(string text, string pattern, int group)
    {
      var value = MatchValue(text, pattern, group);
      return DateTime.TryParseExact(value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var date) ? date : null;
    }

    /// <summary>
    /// The ISO code of the currency the text names by sign or code, EUR first; null when none.
    /// </summary>
    protected static string CurrencyValue(string text)
    {
      if (string.IsNullOrEmpty(text)) return null;
      if (text.Contains('€') || Regex.IsMatch(text, @"\bEUR\b")) return "EUR";
      if (text.Contains('$') || Regex.IsMatch(text, @"\bUSD\b")) return "USD";
      if (text.Contains('£') || Regex.IsMatch(text, @"\bGBP\b")) return "GBP";
      return null;
    }

    /// <summary>
    /// Reads "1,200.00", "1 200,00" and "1.000" alike: the last '.' or ',' is the cent separator
    /// unless that sign appears more than once, and every other '.' or ',' groups thousands.
    /// </summary>
    protected static decimal? DecimalValue(string value)
    {
      value = Regex.Replace(value ?? "", @"[^\d.,-]", "");
      var separator = value.LastIndexOfAny(['.', ',']);
      value = separator >= 0 && value.IndexOf(value[separator]) == separator
        ? value.Substring(0, separator).Replace(".", "").Replace(",", "") + "." + value.Substring(separator + 1)
        : value.Replace(".", "").Replace(",", "");
      return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : null;
    }

    protected ParsedPdfDocument CreateDocument(string documentNumber, DateTime? documentDate, DateTime? payUntil = null, string currency = null,
      decimal? total = null, decimal? totalTax = null, decimal? totalWTax = null, decimal? taxPercent = null,
      ParsedCustomer issuer = null, ParsedCustomer recipient = null, decimal? additionalExpensesTaxPercent = null)
    {
      return new ParsedPdfDocument
      {
        Type = AcceptedType,
        DocumentNumber = documentNumber,
        DocumentDate = documentDate,
        PayUntil = payUntil,
        Currency = currency,
        Total = total,
        TotalTax = totalTax,
        TotalWTax = totalWTax,
        TaxPercent = taxPercent,
        Issuer = issuer,
        Recipient = recipient,
        AdditionalExpensesTaxPercent = additionalExpensesTaxPercent
      };
    }

    protected static ParsedCustomer Customer(string title, string code = null, string vatCode = null, string address = null)
    {
      return new ParsedCustomer { Title = title, Code = code, VatCode = vatCode, Address = address };
    }

    protected static ParsedDocumentItem Item(int index, string code = null, string title = null, string unit = null, decimal? quantity = null,
      decimal? unitPrice = null, decimal? total = null, decimal? totalTax = null, decimal? totalWTax = null, decimal? vatPercent = null)
    {
      return new ParsedDocumentItem
      {
        Index = index,
        Code = code,
        Title = title,
        Unit = unit,
        Quantity = quantity,
        UnitPrice = unitPrice,
        Total = total,
        TotalTax = totalTax,
        TotalWTax = totalWTax,
        VatPercent = vatPercent
      };
    }
  }
}
