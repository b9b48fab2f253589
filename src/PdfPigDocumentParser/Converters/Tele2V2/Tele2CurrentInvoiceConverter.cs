/*
 * Reads only the first page of a PDF invoice with fixed Lithuanian-language labels and turns it
 * into a ParsedPdfDocument with header amounts, issuer, recipient and up to two line items.
 * CanParse accepts the document only when four fixed labels all occur in the page's text. Parse
 * runs that check again and groups the page's words into baseline rows. It reads each field from
 * the row that holds a label, taking amounts from the right-hand column on the same baseline.
 * Header totals must be parsed before the items, because the items derive values from them.
 * Validate then rejects incomplete results or item sums that disagree with the header.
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

namespace PdfPigDocumentParser.Converters.Tele2V2
{
    public sealed class Tele2CurrentInvoiceConverter : IPdfDocumentConverter
    {
        /// <summary>
        /// A group of words whose bottoms lie within 3 points of the first word that opened the
        /// group; Y stays at that first word's bottom and is never averaged.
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

            /// <summary>
            /// Words are ordered by left edge here, so label and regex checks read the row left to
            /// right whatever order the words were added in.
            /// </summary>
            public string Text =>
                string.Join(" ", Words.OrderBy(word => word.BoundingBox.Left).Select(word => word.Text));
        }

        public ParsedPdfDocumentType AcceptedType =>
            ParsedPdfDocumentType.Tele2;

        public string FollowingFileExt =>
            ".pdf";

        public bool CanParse(PdfConverterContext context)
        {
            // A null context, a null document or a document with zero pages is rejected before any
            // page is touched.
            if (context?.PdfDocument == null ||
                context.PdfDocument.NumberOfPages == 0)
            {
                return false;
            }

            try
            {
                var first_page_text = string.Join(
                    " ",
                    context.PdfDocument.GetPage(1).GetWords().Select(word => word.Text));

                // The words are joined in extraction order, so a multi-word label matches only if
                // its words come out consecutively; matching ignores case.
                return Contains(first_page_text, "Tele2") &&
                    Contains(first_page_text, "PVM SĄSKAITA FAKTŪRA") &&
                    Contains(first_page_text, "Apmokestinama suma už laikotarpį") &&
                    Contains(first_page_text, "IŠ VISO MOKĖTI SU PVM");
            }
            catch
            {
                // Any failure while reading page 1 counts as "not this layout" rather than an
                // error.
                return false;
            }
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context?.PdfDocument == null ||
                context.PdfDocument.NumberOfPages == 0)
            {
                throw new PdfConvertException(
                    PdfParseError.DocumentIsEmpty,
                    "No pages found in the PdfDocument",
                    null);
            }

            // Running CanParse again means a wrong document fails with DocumentDoesntMatchTheType
            // instead of yielding a half-filled result.
            if (!CanParse(context))
            {
                throw new PdfConvertException(
                    PdfParseError.DocumentDoesntMatchTheType,
                    "The document does not match the current TELE2 invoice layout",
                    null);
            }

            try
            {
                var page = context.PdfDocument.GetPage(1);
                var rows = ReadRows(page);
                // ParseDocument must run before ParseItems, which reads invoice.TotalWTax and
                // invoice.TotalTax, and Validate must come last.
                var invoice = ParseDocument(page, rows);
                invoice.Type = AcceptedType;
                invoice.Issuer = ParseIssuer(page, rows);
                invoice.Recipient = ParseRecipient(page, rows);
                ParseItems(invoice, page, rows);
                Validate(invoice);
                return invoice;
            }
            catch (PdfConvertException)
            {
                // Errors raised by Validate or the checks above pass through unchanged; any other
                // exception is wrapped as InternalUnhandledException with its message.
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(
                    PdfParseError.InternalUnhandledException,
                    e.Message,
                    e);
            }
        }

        private static ParsedPdfDocument ParseDocument(
            Page page,
            IList<PageRow> rows)
        {
            // Rows are sorted top-down, so each FindRow returns the highest matching row; a
            // missing row leaves its field null rather than failing here.
            var document_number_row = FindRow(
                rows,
                row => Contains(row.Text, "Serija") && Contains(row.Text, "Nr."));
            // The series and number are joined with no separator, e.g. "Serija AB Nr. 123" gives
            // "AB123".
            var document_number_match = Regex.Match(
                document_number_row?.Text ?? string.Empty,
                @"Serija\s+(\S+)\s+Nr\.\s*(\S+)",
                RegexOptions.IgnoreCase);

            var date_row = FindRow(rows, row => Contains(row.Text, "Sąskaitos data"));
            var pay_until_row = FindRow(rows, row => Contains(row.Text, "Sumokėti iki"));
            var without_tax_row = FindRow(
                rows,
                row => Contains(row.Text, "Apmokestinama suma už laikotarpį") &&
                    Contains(row.Text, "be PVM"));
            // Matches a tax label with a bracketed rate, e.g. "PVM (21%)" or "PVM ( 21,5 % )".
            var tax_row = FindRow(
                rows,
                row => Regex.IsMatch(row.Text, @"\bPVM\s*\(\s*\d+(?:[.,]\d+)?%\s*\)", RegexOptions.IgnoreCase));
            // A second total label is tried only when the first is absent.
            var total_row = FindRow(rows, row => Contains(row.Text, "IŠ VISO MOKĖTI SU PVM")) ??
                FindRow(
                    rows,
                    row => Contains(row.Text, "Suma už mokėjimo laikotarpį") && Contains(row.Text, "su PVM"));
            var taxed_row = FindRow(
                rows,
                row => Contains(row.Text, "Apmokestinta") && Contains(row.Text, "PVM tarifu"));

            return new ParsedPdfDocument
            {
                DocumentNumber = document_number_match.Success
                    ? document_number_match.Groups[1].Value + document_number_match.Groups[2].Value
                    : null,
                DocumentDate = ParseDate(DateText(date_row?.Text)),
                PayUntil = ParseDate(DateText(pay_until_row?.Text)),
                Currency = page.GetWords().Any(word => word.Text.Contains("€")) ? "EUR" : null,
                Total = AmountNear(page, without_tax_row),
                TotalTax = AmountNear(page, tax_row),
                TotalWTax = AmountNear(page, total_row),
                TaxPercent = PercentValue(taxed_row?.Text)
            };
        }

        private static ParsedCustomer ParseIssuer(
            Page page,
            IList<PageRow> rows)
        {
            // The topmost "Įmonės kodas" and "PVM mok. kodas" rows belong to the issuer;
            // ParseRecipient takes the second-highest ones.
            var code_rows = rows
                .Where(row => Contains(row.Text, "Įmonės kodas"))
                .OrderByDescending(row => row.Y)
                .ToList();
            var vat_code_rows = rows
                .Where(row => Contains(row.Text, "PVM mok. kodas"))
                .OrderByDescending(row => row.Y)
                .ToList();
            var code_row = code_rows.FirstOrDefault();
            var vat_code_row = vat_code_rows.FirstOrDefault();

            // Without both rows an empty customer is returned, and Validate then rejects the
            // document because its Title is null.
            if (code_row == null || vat_code_row == null)
            {
                return new ParsedCustomer();
            }

            // The left edge of the last all-digit word on the code row splits the title row: words
            // before it form the title, words from it onward form the address; without such a word
            // the split is at 72% of page width.
            var code_identifier = code_row.Words.LastOrDefault(word =>
                Regex.IsMatch(word.Text, @"^\d+$"));
            // Picks the nearest row above the code row, since a larger Y is higher on a PDF page.
            var title_row = rows
                .Where(row => row.Y > code_row.Y)
                .OrderBy(row => row.Y - code_row.Y)
                .FirstOrDefault();
            var maximum_title_x = code_identifier == null
                ? page.Width * 0.72
                : code_identifier.BoundingBox.Left;

            return new ParsedCustomer
            {
                Title = TextBetween(title_row, 0, maximum_title_x),
                Address = TextBetween(title_row, maximum_title_x, page.Width),
                Code = LastIdentifier(code_row),
                VatCode = LastIdentifier(vat_code_row)
            };
        }

        private static ParsedCustomer ParseRecipient(
            Page page,
            IList<PageRow> rows)
        {
            // Only words centred in the left 45% of the page count towards the recipient title.
            const double left_limit = 0.45;
            var invoice_header = FindRow(
                rows,
                row => Contains(row.Text, "PVM SĄSKAITA FAKTŪRA"));
            // Takes the closest row above the invoice header line that has any word in the left
            // column.
            var title_row = invoice_header == null
                ? null
                : rows
                    .Where(row => row.Y > invoice_header.Y && row.Words.Any(word => WordCenter(word) < page.Width * left_limit))
                    .OrderBy(row => row.Y)
                    .FirstOrDefault();

            var code_rows = rows
                .Where(row => Contains(row.Text, "Įmonės kodas"))
                .OrderByDescending(row => row.Y)
                .ToList();
            var vat_code_rows = rows
                .Where(row => Contains(row.Text, "PVM mok. kodas"))
                .OrderByDescending(row => row.Y)
                .ToList();
            var address_row = FindRow(rows, row => Contains(row.Text, "Reg. adresas"));

            return new ParsedCustomer
            {
                Title = TextBetween(title_row, 0, page.Width * left_limit),
                Code = LastIdentifier(code_rows.Skip(1).FirstOrDefault()),
                VatCode = LastIdentifier(vat_code_rows.Skip(1).FirstOrDefault()),
                Address = RecipientAddress(page, rows, address_row)
            };
        }

        private static void ParseItems(
            ParsedPdfDocument invoice,
            Page page,
            IList<PageRow> rows)
        {
            // Each item is a single unit whose unit price equals its total.
            const decimal quantity = 1;
            var non_vat_row = FindRow(
                rows,
                row => Contains(row.Text, "neapmokestinami") && Contains(row.Text, "PVM tarifu"));
            var with_vat_row = FindRow(
                rows,
                row => Contains(row.Text, "Apmokestinta") && Contains(row.Text, "PVM tarifu"));
            var non_vat_total = AmountNear(page, non_vat_row);
            var vat_total = AmountNear(page, with_vat_row);
            var index = 1;

            // A missing or zero non-VAT amount adds no item, and the VAT item then takes Index 1.
            if (non_vat_total != null && non_vat_total.Value != 0)
            {
                invoice.Items.Add(new ParsedDocumentItem
                {
                    Index = index++,
                    Code = "tele2_non_vat",
                    Title = RowLabel(page, non_vat_row),
                    Quantity = quantity,
                    UnitPrice = non_vat_total,
                    Total = non_vat_total,
                    TotalTax = 0,
                    TotalWTax = non_vat_total,
                    VatPercent = 0
                });
            }

            if (vat_total != null && vat_total.Value != 0)
            {
                // With TotalWTax 30.00 and a non-VAT amount of 5.00, the VAT item gets 25.00;
                // without TotalWTax it is vat_total + TotalTax, e.g. 20.66 + 4.34 = 25.00, and
                // null if TotalTax is also null.
                var total_with_vat = invoice.TotalWTax.HasValue
                    ? invoice.TotalWTax - non_vat_total.GetValueOrDefault()
                    : vat_total + invoice.TotalTax;

                invoice.Items.Add(new ParsedDocumentItem
                {
                    Index = index,
                    Code = "tele2_with_vat",
                    Title = RowLabel(page, with_vat_row),
                    Quantity = quantity,
                    UnitPrice = vat_total,
                    Total = vat_total,
                    TotalTax = invoice.TotalTax,
                    TotalWTax = total_with_vat,
                    VatPercent = PercentValue(with_vat_row.Text)
                });
            }
        }

        private static void Validate(ParsedPdfDocument invoice)
        {
            // Checks run in order: identity, then parties, then totals and items; the first
            // failure raises.
            if (string.IsNullOrWhiteSpace(invoice.DocumentNumber) || !invoice.DocumentDate.HasValue)
            {
                throw new PdfConvertException(
                    PdfParseError.DocumentDoesntMatchTheType,
                    "Failed to parse the TELE2 invoice identity",
                    null);
            }

            if (string.IsNullOrWhiteSpace(invoice.Issuer?.Title) ||
                string.IsNullOrWhiteSpace(invoice.Recipient?.Title))
            {
                throw new PdfConvertException(
                    PdfParseError.DocumentDoesntMatchTheType,
                    "Failed to parse the TELE2 invoice parties",
                    null);
            }

            if (!invoice.Total.HasValue ||
                !invoice.TotalTax.HasValue ||
                !invoice.TotalWTax.HasValue ||
                invoice.Items.Count == 0)
            {
                throw new PdfConvertException(
                    PdfParseError.DocumentDoesntMatchTheType,
                    "Failed to parse the TELE2 invoice totals or items",
                    null);
            }

            // Null item amounts count as 0. Because the VAT item's TotalWTax is derived from the
            // header total and its tax is the header tax, the effective check is that the non-VAT
            // and VAT net amounts sum to Total, e.g. 5.00 + 20.66 = 25.66.
            var total = invoice.Items.Sum(item => item.Total.GetValueOrDefault());
            var total_tax = invoice.Items.Sum(item => item.TotalTax.GetValueOrDefault());
            var total_with_tax = invoice.Items.Sum(item => item.TotalWTax.GetValueOrDefault());
            // A tolerance of 0.00001 means two-decimal amounts must match exactly.
            if (Math.Abs(total - invoice.Total.Value) > 0.00001m ||
                Math.Abs(total_tax - invoice.TotalTax.Value) > 0.00001m ||
                Math.Abs(total_with_tax - invoice.TotalWTax.Value) > 0.00001m)
            {
                throw new PdfConvertException(
                    PdfParseError.DocumentDoesntMatchTheType,
                    "Parsed TELE2 item totals do not match the document totals",
                    null);
            }
        }

        private static List<PageRow> ReadRows(Page page)
        {
            var rows = new List<PageRow>();
            // Words are taken top-down and then left to right, so each row is opened by its
            // highest, leftmost word.
            foreach (var word in page.GetWords().OrderByDescending(value => value.BoundingBox.Bottom).ThenBy(value => value.BoundingBox.Left))
            {
                // A word joins the first row whose Y is within 3 points of its bottom; otherwise
                // it opens a new row at its own bottom.
                var row = rows.FirstOrDefault(value => Math.Abs(value.Y - word.BoundingBox.Bottom) <= 3);
                if (row == null)
                {
                    row = new PageRow(word.BoundingBox.Bottom);
                    rows.Add(row);
                }

                row.Words.Add(word);
            }

            return rows.OrderByDescending(row => row.Y).ToList();
        }

        private static PageRow FindRow(IEnumerable<PageRow> rows, Func<PageRow, bool> predicate) =>
            rows.FirstOrDefault(predicate);

        /// <summary>
        /// Rescans every word on the page rather than the row's words, taking those centred right
        /// of 78% of page width with a bottom within 5 points of the label row. This allows a
        /// looser baseline than the 3-point row grouping.
        /// </summary>
        private static decimal? AmountNear(
            Page page,
            PageRow label_row)
        {
            if (label_row == null)
            {
                return null;
            }

            // ParseDecimal keeps only the first number, e.g. "1 234,56 €" becomes 1234.56.
            return ParseDecimal(string.Join(
                " ",
                page
                    .GetWords()
                    .Where(word =>
                        WordCenter(word) >= page.Width * 0.78 &&
                        Math.Abs(word.BoundingBox.Bottom - label_row.Y) <= 5)
                    .OrderBy(word => word.BoundingBox.Left)
                    .Select(word => word.Text)));
        }

        private static string RowLabel(
            Page page,
            PageRow row)
        {
            if (row == null)
            {
                return null;
            }

            // Keeps the label text left of the amount column and drops leading numbering, e.g. "2.
            // Apmokestinta ..." loses "2. ".
            return Regex.Replace(
                TextBetween(row, 0, page.Width * 0.78) ?? string.Empty,
                @"^\s*\d+\.\s*",
                string.Empty).Trim();
        }

        private static string RecipientAddress(
            Page page,
            IList<PageRow> rows,
            PageRow address_row)
        {
            if (address_row == null)
            {
                return null;
            }

            // The address starts after the rightmost word centred left of 72% of page width; if
            // there is no such word, it starts at 72% itself.
            var label_end = address_row.Words
                .Where(word => WordCenter(word) < page.Width * 0.72)
                .Select(word => word.BoundingBox.Right)
                .DefaultIfEmpty(page.Width * 0.72)
                .Max();
            var inline_address = TextBetween(address_row, label_end, page.Width);
            // A continuation line is the nearest non-empty row at most 12 points below the label
            // row, read from the same start position.
            var wrapped_address = rows
                .Where(row => row.Y < address_row.Y && address_row.Y - row.Y <= 12)
                .OrderByDescending(row => row.Y)
                .Select(row => TextBetween(row, label_end, page.Width))
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

            // Inline and wrapped parts are joined with ", "; if both are blank, the result is an
            // empty string, not null.
            return string.Join(", ", new[] { inline_address, wrapped_address }
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        private static string TextBetween(
            PageRow row,
            double min_x,
            double max_x)
        {
            if (row == null)
            {
                return null;
            }

            var text = string.Join(
                " ",
                row.Words
                    .Where(word => word.BoundingBox.Left >= min_x && WordCenter(word) < max_x)
                    .OrderBy(word => word.BoundingBox.Left)
                    .Select(word => word.Text));
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>
        /// Returns the rightmost word made only of letters A-Z and digits, so words with
        /// punctuation or spaces, such as "LT-1", are skipped.
        /// </summary>
        private static string LastIdentifier(PageRow row) =>
            row?.Words
                .OrderBy(word => word.BoundingBox.Left)
                .Select(word => word.Text.Trim())
                .LastOrDefault(value => Regex.IsMatch(value, @"^[A-Z0-9]+$", RegexOptions.IgnoreCase));

        private static string DateText(string value)
        {
            // Takes the first yyyy-MM-dd date in the text; ParseDate then returns null for null or
            // impossible dates.
            var match = Regex.Match(value ?? string.Empty, @"\b\d{4}-\d{2}-\d{2}\b");
            return match.Success ? match.Value : null;
        }

        private static DateTime? ParseDate(string value)
        {
            return DateTime.TryParseExact(
                value,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var result)
                    ? result
                    : (DateTime?)null;
        }

        private static decimal? PercentValue(string value)
        {
            // Reads the first percentage in the text, e.g. "21,5 %" gives 21.5.
            var match = Regex.Match(value ?? string.Empty, @"(\d+(?:[.,]\d+)?)\s*%");
            return match.Success ? ParseDecimal(match.Groups[1].Value) : null;
        }

        private static decimal? ParseDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var number_match = Regex.Match(
                value.Replace(" ", string.Empty).Replace("\u00A0", string.Empty),
                @"-?\d+(?:[.,]\d+)?");
            return number_match.Success && decimal.TryParse(
                number_match.Value.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var result)
                    ? result
                    : (decimal?)null;
        }

        private static double WordCenter(Word word) =>
            (word.BoundingBox.Left + word.BoundingBox.Right) / 2;

        private static bool Contains(string value, string expected) =>
            (value ?? string.Empty).IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
