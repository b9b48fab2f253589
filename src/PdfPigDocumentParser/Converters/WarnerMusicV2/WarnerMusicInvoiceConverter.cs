/*
 * Turns a Finnish-language Warner Music invoice PDF into a ParsedPdfDocument by reading words at
 * fixed fractions of the page width. Words are first grouped into horizontal rows by their bottom
 * edge, and every field is then read from the text whose centres fall inside a given x-range.
 * Parse checks the layout with CanParse and reads the header, issuer and recipient from page one.
 * It then collects item rows from every page, fills totals from the page with the "Net Value"
 * label or falls back to item sums, and ends with Validate. Row Y values are PDF coordinates, so a
 * larger Y is higher on the page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using UglyToad.PdfPig.Content;

namespace PdfPigDocumentParser.Converters.WarnerMusicV2
{
    /// <summary>
    /// Stateless: every helper is static and works only on the page passed in, so one instance can
    /// serve any number of documents.
    /// </summary>
    public class WarnerMusicInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.WarnerMusic;
        public string FollowingFileExt => ".pdf";

        /// <summary>
        /// The first page must contain each marker word as a whole word (case-insensitive), and
        /// some page must contain both "Net" and "Value". A document with fewer than two pages is
        /// rejected outright.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context?.PdfDocument == null || context.PdfDocument.NumberOfPages < 2) return false;

            // Any exception from PdfPig while reading pages counts as "not this layout" rather
            // than a failure.
            try
            {
                var first = context.PdfDocument.GetPage(1);
                var words = first.GetWords().Select(x => x.Text).ToList();
                return words.Any(x => EqualsText(x, "Tuotenro"))
                      && words.Any(x => EqualsText(x, "Listahinta"))
                      && words.Any(x => EqualsText(x, "Toimitusosoite"))
                      && words.Any(x => EqualsText(x, "Warner"))
                      && words.Any(x => EqualsText(x, "Music"))
                      && context.PdfDocument.GetPages().Any(page =>
                      {
                          var pageWords = page.GetWords().Select(x => x.Text).ToList();
                          return pageWords.Any(x => EqualsText(x, "Net"))
                                && pageWords.Any(x => EqualsText(x, "Value"));
                      });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The order matters: ParseDocument creates the result object that the later steps fill in,
        /// and ParseTotals relies on the items already collected for its fallbacks. Because
        /// CanParse needs two pages, a one-page file gets DocumentDoesntMatchTheType here rather
        /// than DocumentIsEmpty.
        /// </summary>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context?.PdfDocument == null || context.PdfDocument.NumberOfPages == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");
            }

            if (!CanParse(context))
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document does not match the Warner Music invoice layout");
            }

            try
            {
                var firstPage = context.PdfDocument.GetPage(1);
                var document = ParseDocument(firstPage);

                document.Type = AcceptedType;
                document.Issuer = ParseIssuer(firstPage);
                document.Recipient = ParseRecipient(firstPage);

                foreach (var page in context.PdfDocument.GetPages())
                {
                    ParseItems(document, page);
                }

                ParseTotals(document, context.PdfDocument.GetPages());
                Validate(document);

                return document;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads only the rightmost 20% of the first page, where the invoice number, dates and
        /// currency sit, joined one row per line.
        /// </summary>
        private static ParsedPdfDocument ParseDocument(Page page)
        {
            var rows = ReadRows(page)
                      .Select(row => TextBetween(row, page.Width * 0.8, page.Width))
                      .Where(text => !string.IsNullOrWhiteSpace(text))
                      .ToList();
            var headerText = string.Join("\n", rows);
            // Dates are taken in top-to-bottom order, so the first dd.MM.yyyy value becomes the
            // document date and the second the due date. For example, "01.03.2024" followed by
            // "31.03.2024" fills DocumentDate and then PayUntil, and any later dates are ignored.
            var dates = Regex.Matches(headerText, @"\b\d{2}\.\d{2}\.\d{4}\b")
                            .Cast<Match>()
                            .Select(match => ParseDate(match.Value))
                            .Where(date => date.HasValue)
                            .Select(date => date.Value)
                            .ToList();
            // The currency is the last standalone three-letter token on the first row mentioning
            // "Valuutta". MatchValue matches case-insensitively, so the letters need not be upper
            // case.
            var currencyHeader = rows.FirstOrDefault(text => text.IndexOf("Valuutta", StringComparison.OrdinalIgnoreCase) >= 0);

            return new ParsedPdfDocument
            {
                DocumentNumber = MatchValue(headerText, @"Nro\.?\s*:\s*([^\s]+)"),
                DocumentDate = dates.Count > 0 ? dates[0] : (DateTime?)null,
                PayUntil = dates.Count > 1 ? dates[1] : (DateTime?)null,
                Currency = MatchValue(currencyHeader, @"\b([A-Z]{3})\b", true)
            };
        }

        /// <summary>
        /// The recipient block lies in the column between 20% and 40% of the page width, above the
        /// item table header. The row reading exactly "Lasku" is its label, and the next row is the
        /// recipient's name.
        /// </summary>
        private static ParsedCustomer ParseRecipient(Page page)
        {
            var tableHeader = ReadRows(page).FirstOrDefault(row =>
                ContainsText(TextBetween(row, 0, page.Width), "Tuotenro")
                && ContainsText(TextBetween(row, 0, page.Width), "Pos."));
            // Without a table header, headerY is 0 and every row on the page is a candidate.
            var headerY = tableHeader == null ? 0 : tableHeader.Y;
            var rows = ReadColumnRows(page, page.Width * 0.2, page.Width * 0.4)
                      .Where(row => row.Y > headerY)
                      .ToList();
            var labelIndex = rows.FindIndex(row => string.Equals(row.Text.Trim(), "Lasku", StringComparison.OrdinalIgnoreCase));

            if (labelIndex < 0 || labelIndex + 1 >= rows.Count)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, "Failed to locate the invoice recipient block");
            }

            // The first row after the label is the title; the rows after it up to the customer
            // number or VAT label form the address. For example, rows "Lasku", "Shop Oy", "Street
            // 1", "00100 Helsinki", "Asiakasnumero 123" give the address "Street 1, 00100
            // Helsinki".
            var recipientRows = rows.Skip(labelIndex + 1).ToList();
            var companyRows = recipientRows
                                  .Skip(1)
                                  .TakeWhile(row => !ContainsText(row.Text, "Asiakasnumero")
                                                   && !ContainsText(row.Text, "ALV-rek./VAT"))
                                  .Select(row => row.Text)
                                  .ToList();
            var title = recipientRows.FirstOrDefault()?.Text;

            return new ParsedCustomer
            {
                Title = Clean(title),
                Code = ValueAfterLabel(page, page.Width * 0.2, page.Width * 0.4, "Asiakasnumero"),
                VatCode = ValueAfterLabel(page, page.Width * 0.2, page.Width * 0.4, "ALV-rek./VAT"),
                Address = JoinAddress(companyRows)
            };
        }

        /// <summary>
        /// The issuer name and address are read from the narrow left column (2%–17% of the width),
        /// while its business ID and VAT code come from the column at 21%–32%.
        /// </summary>
        private static ParsedCustomer ParseIssuer(Page page)
        {
            var rows = ReadColumnRows(page, page.Width * 0.02, page.Width * 0.17);
            var labelIndex = rows.FindIndex(row => ContainsText(row.Text, "Postiosoite"));
            // Takes the three rows after the "Postiosoite" label: the name first, then two address
            // lines.
            var issuerRows = labelIndex >= 0
                ? rows.Skip(labelIndex + 1).Take(3).ToList()
                : new List<ColumnRow>();

            // Without a postal address label, use the first three column rows above the "Tuotenro" table header.
            if (issuerRows.Count == 0)
            {
                var tableHeader = ReadRows(page).FirstOrDefault(row =>
                    ContainsText(TextBetween(row, 0, page.Width), "Tuotenro"));
                issuerRows = rows
                    .Where(row => tableHeader == null || row.Y > tableHeader.Y)
                    .Take(3)
                    .ToList();
            }

            return new ParsedCustomer
            {
                Title = issuerRows.Count > 0 ? Clean(issuerRows[0].Text) : null,
                Address = issuerRows.Count > 1 ? JoinAddress(issuerRows.Skip(1).Select(x => x.Text)) : null,
                Code = ValueAfterLabel(page, page.Width * 0.21, page.Width * 0.32, "Y-tunnus"),
                VatCode = ValueAfterLabel(page, page.Width * 0.21, page.Width * 0.32, "ALV-rek./VAT", true)
            };
        }

        /// <summary>
        /// Adds an item for each row lying between the table header and the "Postiosoite" footer
        /// below it. Each page is handled on its own, and a page with no header adds nothing.
        /// </summary>
        private static void ParseItems(ParsedPdfDocument document, Page page)
        {
            var rows = ReadRows(page);
            var header = rows.FirstOrDefault(row =>
                ContainsText(TextBetween(row, 0, page.Width), "Tuotenro")
                && ContainsText(TextBetween(row, 0, page.Width), "Pos."));

            if (header == null) return;

            var footer = rows.FirstOrDefault(row => row.Y < header.Y && ContainsText(TextBetween(row, 0, page.Width * 0.17), "Postiosoite"));
            // Without a footer the bound is 0, the bottom of the page, so every row below the
            // header is scanned.
            var footerY = footer == null ? 0 : footer.Y;

            // The 2-unit margins keep the header and footer rows themselves out of the scan.
            foreach (var row in rows.Where(row => row.Y < header.Y - 2 && row.Y > footerY + 2))
            {
                var positionText = TextBetween(row, 0, page.Width * 0.052).Trim();
                // Only rows whose leftmost cell (first 5.2% of the width) holds an integer
                // position number are items, so wrapped title lines and notes are skipped.
                if (!int.TryParse(positionText, out var positionNo))
                {
                    continue;
                }
                var quantity = ParseDecimal(TextBetween(row, page.Width * 0.65, page.Width * 0.697));
                // The quantity is looked for first in one column and then in the column just to
                // its left.
                if (quantity == null) quantity = ParseDecimal(TextBetween(row, page.Width * 0.606, page.Width * 0.65));
                var unitPrice = ParseDecimal(TextBetween(row, page.Width * 0.831, page.Width * 0.897));
                var total = ParseDecimal(TextBetween(row, page.Width * 0.897, page.Width * 0.962));
                var vatPercent = ParseDecimal(TextBetween(row, page.Width * 0.962, page.Width));
                // A row missing its quantity, unit price or total is dropped, while a missing VAT
                // percent only leaves the tax fields empty.
                if (quantity == null || unitPrice == null || total == null) continue;

                // Example: a total of 20.00 at 24% gives TotalTax 4.80 and TotalWTax 24.80.
                // Without a VAT percent, TotalWTax equals the net total.
                var totalTax = !vatPercent.HasValue ? (decimal?)null : total * vatPercent / 100;

                document.Items.Add(new ParsedDocumentItem
                {
                    Index = positionNo,
                    Code = Clean(TextBetween(row, page.Width * 0.166, page.Width * 0.266)),
                    Title = Clean(TextBetween(row, page.Width * 0.266, page.Width * 0.525)),
                    Quantity = quantity,
                    UnitPrice = unitPrice,
                    Total = total,
                    VatPercent = vatPercent,
                    TotalTax = totalTax,
                    TotalWTax = totalTax == null ? total : total + totalTax
                });
            }
        }

        /// <summary>
        /// Totals are read from the first page whose joined text contains "Net" and "Value" as
        /// substrings, each from its own column below its label.
        /// </summary>
        private static void ParseTotals(ParsedPdfDocument document, IEnumerable<Page> pages)
        {
            var totalsPage = pages.FirstOrDefault(page =>
            {
                var rowsText = string.Join(" ", page.GetWords().Select(x => x.Text));
                return ContainsText(rowsText, "Net") && ContainsText(rowsText, "Value");
            });

            if (totalsPage != null)
            {
                document.Total = FindValueBelow(totalsPage, 0.42, 0.55, "Net Value");
                document.TotalTax = FindValueBelow(totalsPage, 0.56, 0.69, "ALV");
                document.TotalWTax = FindValueBelow(totalsPage, 0.82, 0.96, "Yhteensä");
            }

            // A figure missing from the totals block is rebuilt from the items. Sum over no items
            // gives 0, so Total and TotalTax are never null after these two lines.
            if (document.Total == null) document.Total = document.Items.Where(item => item.Total.HasValue).Sum(item => item.Total.Value);
            if (document.TotalTax == null) document.TotalTax = document.Items.Where(item => item.TotalTax.HasValue).Sum(item => item.TotalTax.Value);
            if (document.TotalWTax == null && document.Total != null && document.TotalTax != null)
            {
                document.TotalWTax = document.Total + document.TotalTax;
            }

            var vatRates = document.Items.Where(item => item.VatPercent.HasValue).Select(item => item.VatPercent.Value).Distinct().ToList();
            // TaxPercent is set only when every item with a VAT percent uses the same rate. Mixed
            // rates, or no rates at all, leave it null.
            document.TaxPercent = vatRates.Count == 1 ? vatRates[0] : (decimal?)null;
        }

        /// <summary>
        /// Finds the topmost row whose text inside the x-range contains the label, then returns the
        /// first number in that range on a following row. Rows are ordered top to bottom, so these
        /// are the rows below the label.
        /// </summary>
        private static decimal? FindValueBelow(Page page, double minFraction, double maxFraction, string label)
        {
            var rows = ReadRows(page);
            var minX = page.Width * minFraction;
            var maxX = page.Width * maxFraction;
            var labelIndex = rows.FindIndex(row => ContainsText(TextBetween(row, minX, maxX), label));
            if (labelIndex < 0) return null;

            for (var i = labelIndex + 1; i < rows.Count; i++)
            {
                // The search stops once a row is more than 35 units below the label, so an
                // unrelated number further down is not taken.
                if (rows[labelIndex].Y - rows[i].Y > 35) break;
                var value = ParseDecimal(TextBetween(rows[i], minX, maxX));
                if (value != null) return value;
            }

            return null;
        }

        /// <summary>
        /// Enforces the minimum result: invoice number, invoice date, at least one item and a gross
        /// total. Each check throws DocumentDoesntMatchTheType with its own message.
        /// </summary>
        private static void Validate(ParsedPdfDocument document)
        {
            if (string.IsNullOrWhiteSpace(document.DocumentNumber))
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "Failed to parse the invoice number");
            }

            if (document.DocumentDate == null)
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "Failed to parse the invoice date");
            }

            if (document.Items.Count == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "Failed to parse invoice items");
            }

            if (document.TotalWTax == null)
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "Failed to parse the invoice total");
            }
        }

        /// <summary>
        /// Groups words into rows by scanning them from top to bottom and left to right. A word
        /// joins the first row whose Y lies within 1.5 units of its bottom edge, otherwise it
        /// starts a new row. A row keeps the Y of its first word, so the tolerance is measured from
        /// that word and not from the row's average.
        /// </summary>
        private static List<PageRow> ReadRows(Page page)
        {
            var rows = new List<PageRow>();
            foreach (var word in page.GetWords().OrderByDescending(x => x.BoundingBox.Bottom).ThenBy(x => x.BoundingBox.Left))
            {
                var row = rows.FirstOrDefault(x => Math.Abs(x.Y - word.BoundingBox.Bottom) <= 1.5);
                if (row == null)
                {
                    row = new PageRow(word.BoundingBox.Bottom);
                    rows.Add(row);
                }

                row.Words.Add(word);
            }

            return rows.OrderByDescending(x => x.Y).ToList();
        }

        /// <summary>
        /// Builds rows restricted to one column and drops rows that have no text inside it, so
        /// index-based lookups such as FindIndex count only the non-empty rows of that column.
        /// </summary>
        private static List<ColumnRow> ReadColumnRows(Page page, double minX, double maxX)
        {
            return ReadRows(page)
                  .Select(row => new ColumnRow(row.Y, TextBetween(row, minX, maxX), row.Words
                                         .Where(word => WordCenter(word) >= minX && WordCenter(word) < maxX)
                                         .OrderBy(word => word.BoundingBox.Left)
                                         .ToList()))
                  .Where(row => !string.IsNullOrWhiteSpace(row.Text))
                  .ToList();
        }

        /// <summary>
        /// A word belongs to a range by its horizontal centre, with the lower bound included and
        /// the upper excluded, so a word never falls into two adjacent ranges. Words are joined
        /// with single spaces in left-to-right order.
        /// </summary>
        private static string TextBetween(PageRow row, double minX, double maxX)
        {
            return string.Join(" ", row.Words
                                      .Where(word => WordCenter(word) >= minX && WordCenter(word) < maxX)
                                      .OrderBy(word => word.BoundingBox.Left)
                                      .Select(word => word.Text));
        }

        private static double WordCenter(Word word)
        {
            return (word.BoundingBox.Left + word.BoundingBox.Right) / 2;
        }

        /// <summary>
        /// Spaces are removed first so digit groups join up, then the first signed number with at
        /// most one decimal part is taken, and a comma is treated as the decimal point. Example: "1
        /// 234,50 €" becomes "1234,50€", then "1234,50", then 1234.50.
        /// </summary>
        private static decimal? ParseDecimal(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var normalized = text.Replace(" ", string.Empty);
            var number = Regex.Match(normalized, @"-?\d+(?:[.,]\d+)?").Value;
            if (string.IsNullOrWhiteSpace(number)) return null;

            number = number.Replace(',', '.');
            return decimal.TryParse(number,
                                    NumberStyles.Number,
                                    CultureInfo.InvariantCulture,
                                    out var value) ? value : (decimal?)null;
        }

        /// <summary>
        /// Only the exact dd.MM.yyyy form is accepted; an impossible date such as 31.02.2024
        /// returns null.
        /// </summary>
        private static DateTime? ParseDate(string text)
        {
            return DateTime.TryParseExact(text,
                                          "dd.MM.yyyy",
                                          CultureInfo.InvariantCulture,
                                          DateTimeStyles.None,
                                          out var value) ? value : (DateTime?)null;
        }

        /// <summary>
        /// Returns the first capture group of the first match, or of the last match when lastMatch
        /// is set, trimmed. Null text is searched as an empty string and yields null.
        /// </summary>
        private static string MatchValue(string text, string pattern, bool lastMatch = false)
        {
            var matches = Regex.Matches(text ?? string.Empty, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (matches.Count == 0) return null;

            var match = lastMatch ? matches[matches.Count - 1] : matches[0];
            return match.Groups.Count > 1 ? Clean(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// Finds a label word inside the x-range, choosing the topmost by default or the bottommost
        /// when preferBottomMost is set. It returns the nearest word to its right whose bottom is
        /// within 3 units. A "No" or "No." token (with any trailing colons removed) is skipped, so
        /// a label followed by "No." still yields the value after it. Only words inside the same
        /// x-range are considered.
        /// </summary>
        private static string ValueAfterLabel(Page page, double minX, double maxX, string label, bool preferBottomMost = false)
        {
            var words = page.GetWords().Where(word => WordCenter(word) >= minX && WordCenter(word) < maxX).ToList();
            var candidates = words.Where(word => ContainsText(word.Text, label));
            var labelWord = preferBottomMost
                ? candidates.OrderBy(word => word.BoundingBox.Bottom).FirstOrDefault()
                : candidates.OrderByDescending(word => word.BoundingBox.Bottom).FirstOrDefault();

            if (labelWord == null) return null;

            return words
                       .Where(word => word.BoundingBox.Left > labelWord.BoundingBox.Right
                                      && Math.Abs(word.BoundingBox.Bottom - labelWord.BoundingBox.Bottom) <= 3
                                      && !string.Equals(word.Text.TrimEnd(':'), "No.", StringComparison.OrdinalIgnoreCase)
                                      && !string.Equals(word.Text.TrimEnd(':'), "No", StringComparison.OrdinalIgnoreCase))
                       .OrderBy(word => word.BoundingBox.Left)
                       .Select(word => Clean(word.Text))
                       .FirstOrDefault();
        }

        /// <summary>
        /// Trims each line, drops blank ones and joins the rest with ", ". Returns null when
        /// nothing is left.
        /// </summary>
        private static string JoinAddress(IEnumerable<string> rows)
        {
            var parts = rows.Select(Clean).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            return parts.Count == 0 ? null : string.Join(", ", parts);
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null, so empty fields are stored as null rather
        /// than as empty strings.
        /// </summary>
        private static string Clean(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// A case-insensitive substring test in which null is treated as empty; the label checks
        /// rely on it to match labels with trailing punctuation.
        /// </summary>
        private static bool ContainsText(string value, string expected)
        {
            return (value ?? string.Empty).IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool EqualsText(string value, string expected)
        {
            return string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A text line of the page: Y is the bottom edge of the word that started it, and Words
        /// fills in top-to-bottom, left-to-right scan order.
        /// </summary>
        private sealed class PageRow
        {
            public PageRow(double y)
            {
                Y = y;
                Words = new List<Word>();
            }

            public double Y { get; }

            public List<Word> Words { get; }
        }

        /// <summary>
        /// One page row cut down to a single column, holding the row's Y, the joined column text
        /// and the column's words in left-to-right order.
        /// </summary>
        private sealed class ColumnRow
        {
            public ColumnRow(double y, string text, List<Word> words)
            {
                Y = y;
                Text = text;
                Words = words;
            }

            public double Y { get; }

            public string Text { get; }

            public List<Word> Words { get; }
        }
    }
}
