/*
 * Turns one kind of Lithuanian-language invoice PDF into a ParsedPdfDocument in two stages.
 * BuildMap searches each page for fixed keyword phrases and stores named rectangles for that page
 * in context.PagedDocumentMap. The Parse* methods then pull Tabula tables out of those rectangles
 * by name through context.ExtractTablesPaged. CanParse runs the map build as a trial and leaves
 * the map in the context, so a later Parse reuses it. Parse builds the header object first, and
 * then fills in the issuer, the recipient and the item rows.
 */
using PdfPigDocumentParser.Enums;
using System;
using System.Linq;
using System.Collections.Generic;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using Tabula;
using UglyToad.PdfPig.Content;
using Tabula.Extractors;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    /// <summary>
    /// The converter has no fields. Everything it works out between CanParse and Parse is kept in
    /// the PdfConverterContext it receives.
    /// </summary>
    public class EvlaviaInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Evlavia;

        public string FollowingFileExt => null;

        /// <summary>
        /// The map build is the only test of the layout, so any exception from it means false. As a
        /// side effect the map stays stored in the context.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0) return false;

            try
            {
                BuildMap(context);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parse builds the map only if the context does not already hold one from CanParse.
        /// </summary>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty,
                    $"No pages found in the PdfDocument");

            if (context.PagedDocumentMap == null)
                BuildMap(context);

            // This runs before any of the amount parsing below, so comma-separated values such as
            // 12,50 are read as decimals.
            TypeHelper.SetCentSeparator(",");

            var parsedInvoice = ParseDocument(context);
            parsedInvoice.Issuer = ParseIssuer(context);
            parsedInvoice.Recipient = ParseRecipient(context);

            ParseItems(parsedInvoice, context);

            return parsedInvoice;
        }

        private void BuildMap(PdfConverterContext context)
        {
            // Only words whose text equals one of these entries exactly are kept. So each word of
            // every phrase searched below has to be listed, including punctuated forms such as
            // "suma," and "Eur:".
            var keywords = new string[]
            {
                "SĄSKAITA", "FAKTŪRA", "Apmokėti", "sąskaitą", "pavedimu", "Pardavėjas", "Pirkėjas", "Kodas",
                "Pavadinimas", "Mato", "Bendra", "suma", "žodžiais:", "suma,", "Eur:", "Sąskaitą", "išrašė,",
                "Vairuotojas:"
            };

            context.PagedDocumentMap = new List<DocumentMapPage>();

            var isFirstPage = true;

            // Iterating over each page and investigating what kind information we have
            // There can be some pages where the table has been spread out trough another page
            // In such cases currently we cant apply our logic in the same perspective, so skipping those pages out
            foreach (var page in context.PdfDocument.GetPages())
            {
                // The document has different banks for different languages which in in some circumstances can cause
                // bilingual invoices. Looks like they are not shown all in once in the header section so so far to 
                // mitigate the issue we are building our map on all the pages.

                var words = new List<Word>();

                // Filtering words where the text matches the included keywords
                foreach (var word in page.GetWords())
                    if (keywords.Contains(word.Text)) words.Add(word);


                // Trying to find a phrase with these specific markers to get some headings.
                var itemsTableHeadingRow = MapHelper.FindPhrase(words, "Kodas Pavadinimas Mato", true);


                // The header, issuer and recipient regions are mapped only from the first page the
                // loop visits. ParseIssuer and ParseRecipient read them from page 1.
                if (isFirstPage)
                {
                    isFirstPage = false;
                    // If a required phrase is missing, the indexing below fails. The whole map
                    // build fails with it, and CanParse then returns false. PdfPig's Y axis grows
                    // upward, so this band runs from the bottom of the title down to the top of
                    // the payment line.
                    var invoiceInfoStart = MapHelper.FindPhrase(words, "SĄSKAITA FAKTŪRA", true);
                    var invoiceInfoEnd = MapHelper.FindPhrase(words, "Apmokėti sąskaitą pavedimu", true);
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new UglyToad.PdfPig.Core.PdfRectangle(
                        0,
                        invoiceInfoStart[0].BoundingBox.BottomRight.Y,
                        page.Width,
                        invoiceInfoEnd[0].BoundingBox.TopLeft.Y
                    ));

                    // This covers only the height of the first word of the payment line.
                    // ParseDocument expects that line to end with the due date.
                    context.AddPagedMapEntry(page.Number, "PayUntil", new UglyToad.PdfPig.Core.PdfRectangle(
                        0,
                        invoiceInfoEnd[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        invoiceInfoEnd[0].BoundingBox.BottomRight.Y
                    ));

                    // Index 1 is the "Pirkėjas" word, and its X splits the party block. Everything
                    // to its left is the issuer and everything to its right is the recipient. Both
                    // regions run from the top of the header row down to the top of the items
                    // heading.
                    var customerInfoHeader = MapHelper.FindPhrase(words, "Pardavėjas Pirkėjas", true);
                    context.AddPagedMapEntry(page.Number, "IssuerInfo", new UglyToad.PdfPig.Core.PdfRectangle(
                        0,
                        customerInfoHeader[0].BoundingBox.TopLeft.Y,
                        customerInfoHeader[1].BoundingBox.TopLeft.X,
                        itemsTableHeadingRow[0].BoundingBox.TopLeft.Y
                    ));

                    context.AddPagedMapEntry(page.Number, "RecipientInfo", new UglyToad.PdfPig.Core.PdfRectangle(
                        customerInfoHeader[1].BoundingBox.TopLeft.X,
                        customerInfoHeader[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        itemsTableHeadingRow[0].BoundingBox.TopLeft.Y
                    ));
                }

                // These two phrases and the items heading are looked up on every page. A page
                // without any of them therefore makes the whole map build fail.
                var totalsTableStart = MapHelper.FindPhrase(words, "Bendra suma žodžiais:", true);
                // The items area runs from the top of the column heading row down to the top of
                // "Bendra suma žodžiais:" on the same page.
                context.AddPagedMapEntry(page.Number, "ItemsTable", new UglyToad.PdfPig.Core.PdfRectangle(
                    0,
                    itemsTableHeadingRow[0].BoundingBox.TopLeft.Y,
                    page.Width,
                    totalsTableStart[0].BoundingBox.TopLeft.Y
                ));

                var totalsTableEnd = MapHelper.FindPhrase(words, "Bendra suma, Eur:", true);
                // With Y growing upward, the +10 and -10 push the band 10 units above the first
                // totals phrase and 10 units below the second one.
                context.AddPagedMapEntry(page.Number, "TotalTable", new UglyToad.PdfPig.Core.PdfRectangle(
                    0,
                    totalsTableStart[0].BoundingBox.TopLeft.Y + 10,
                    page.Width,
                    totalsTableEnd[0].BoundingBox.BottomRight.Y - 10
                ));

                // This phrase is optional. The false argument goes with a null check here, where
                // the required phrases above are indexed directly.
                var issuedBy = MapHelper.FindPhrase(words, "Sąskaitą išrašė,", false);
                if (issuedBy != null)
                {
                    // The key includes the semicolon. ParseDocument looks it up with exactly the
                    // same string.
                    context.AddPagedMapEntry(page.Number, "IssuedBy;", new UglyToad.PdfPig.Core.PdfRectangle(
                        0,
                        issuedBy[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        issuedBy[0].BoundingBox.BottomRight.Y
                    ));
                }

                // A smaller Y is lower on the page, so only a "Vairuotojas:" word below the totals
                // band counts.
                var comments = words.FirstOrDefault(x =>
                    x.Text == "Vairuotojas:" &&
                    x.BoundingBox.TopLeft.Y < totalsTableEnd[0].BoundingBox.BottomRight.Y);
                if (comments != null)
                {
                    // The comments region runs from the top of that word down to Y = 0, which is
                    // the bottom of the page.
                    context.AddPagedMapEntry(
                        page.Number,
                        "InvoiceComments;",
                        new UglyToad.PdfPig.Core.PdfRectangle(
                            0,
                            comments.BoundingBox.TopLeft.Y,
                            page.Width,
                            0
                            ));
                }
                
            }
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var parsedDocument = new ParsedPdfDocument();
                parsedDocument.Type = AcceptedType;

                //// Document details extracting
                var documentInfoTable = context.ExtractTablesPaged("InvoiceInfo")?.FirstOrDefault();
                // A missing or empty header table is reported as a type mismatch, not as an
                // internal error.
                if (documentInfoTable == null || documentInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        $"The document info area doesnt have sufficient information for this converter");

                try
                {
                    // The number is read from row 1 with the "Nr. " prefix removed. Any exception
                    // here is swallowed, so DocumentNumber just stays unset.
                    parsedDocument.DocumentNumber = documentInfoTable.Row(1)?.GetFirstText()?.Replace("Nr. ", "");
                }
                catch { }

                // Row 2 holds the issue date, read from its first cell with the "lt_long" format.
                parsedDocument.DocumentDate = documentInfoTable.Row(2)?.GetDateAt(0, "lt_long");

                // expecting date that is present in such format: 2022.03.01
                var payUntilTable = context.ExtractTablesPaged("PayUntil")?.FirstOrDefault();
                if (payUntilTable?.RowCount > 0)
                {
                    var dateText = payUntilTable.Row(0).GetFirstText();
                    if (!string.IsNullOrEmpty(dateText))
                    {
                        // if the we have some other text in front of the actual date, just taking the last 10 chars as is always the date part.
                        dateText = dateText.Substring(dateText.Length - 10, 10);

                        parsedDocument.PayUntil = dateText.AsDate("yyyy.MM.dd");
                    }
                }

                // The totals rows are read by fixed position. Row 0 holds the total and row 1 the
                // tax percent and tax amount. Row 2 holds the total with tax, and the amounts sit
                // in column 2.
                var totalsTable = context.ExtractTablesPaged("TotalTable")?.FirstOrDefault();
                if (totalsTable == null || totalsTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        $"The document info area doesnt have sufficient information for this converter");

                // Total
                parsedDocument.Total = totalsTable.Row(0).GetDecimalAt(2, false);

                // Tax
                parsedDocument.TaxPercent = totalsTable.Row(1).GetDecimalAt(1, true);
                parsedDocument.TotalTax = totalsTable.Row(1).GetDecimalAt(2, false);

                parsedDocument.TotalWTax = totalsTable.Row(2).GetDecimalAt(2, false);
                                
                var issuedBy = context.ExtractTablesPaged("IssuedBy;")?.FirstOrDefault();
                if (issuedBy?.RowCount > 0)
                {
                    // Column 1 of the single signer row is taken. Column 0 is presumed to be the
                    // label.
                    parsedDocument.IssuedBy = issuedBy.Row(0)
                        .GetTextAt(1);
                }


                var comments = context.ExtractTablesPaged("InvoiceComments;")?.FirstOrDefault();
                if (comments?.RowCount > 0)
                {
                    foreach (var row in comments.Rows)
                    {
                        // All cells of each row are joined with single spaces, and each row
                        // becomes one AdditionalData entry.
                        var comment = string.Join(" ", row.Select(x => x.GetText()));

                        parsedDocument.AdditionalData.Add(comment);
                    }
                }

                return parsedDocument;
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                // PdfConvertException passes through unchanged so that its specific error code
                // survives. Only other exceptions are wrapped as internal errors.
                throw new PdfConvertException(PdfParseError.InternalUnhandledException,
                    ex.Message, ex);
            }
        }

        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                // Page 1 is passed explicitly because BuildMap records this region only for the
                // first page.
                var issuerInfoTable = context.ExtractTablesPaged("IssuerInfo", 1)?.FirstOrDefault();
                if (issuerInfoTable == null || issuerInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        $"The issuer info area doesnt have sufficient information for this converter");

                var parsedIssuer = new ParsedCustomer()
                {
                    Title = issuerInfoTable.Row(1).GetFirstText()
                };

                // The lazy capture stops at the first comma. For example, "Įm.k.: 123456789, ..."
                // gives "123456789". A line without a comma does not match.
                parsedIssuer.Code = issuerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Įm.k.:") == true)?
                    .GetTextAt(0, "(?:Įm.k.:\\s*?)(.+?)(?=,)", 1)?.Trim();

                // Unlike the other labels, this one is found with Contains, so the VAT label may
                // appear anywhere in the first cell.
                parsedIssuer.VatCode = issuerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.Contains("PVM k.:") == true)?
                    .GetTextAt(0, "(?:PVM k.:\\s*?)(.+)", 1)?.Trim();


                parsedIssuer.Phone = issuerInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Tel.") == true)?
                    .GetTextAt(0, "(?:Tel.\\s*?)(.+)", 1)?.Trim();

                return parsedIssuer;
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                // Unexpected failures are reported with the issuer-specific error code, not as a
                // generic internal error.
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, ex.Message, ex);
            }
        }

        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var recipientInfoTable = context.ExtractTablesPaged("RecipientInfo", 1)?.FirstOrDefault();
                if (recipientInfoTable == null || recipientInfoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        $"The recipient info area doesnt have sufficient information for this converter");

                // The recipient name is taken from row 2, while the issuer name comes from row 1.
                var parsedRecipient = new ParsedCustomer()
                {
                    Title = recipientInfoTable.Row(2).GetFirstText()
                };

                // Each recipient field takes everything after its label in the first matching row.
                // If no row has the label, the field stays null.
                parsedRecipient.Code = recipientInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Įmonės kodas:") == true)?
                    .GetTextAt(0, "(?:Įmonės kodas:\\s*?)(.+)", 1)?.Trim();

                parsedRecipient.VatCode = recipientInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("PVM kodas:") == true)?
                    .GetTextAt(0, "(?:PVM kodas:\\s*?)(.+)", 1)?.Trim();

                parsedRecipient.Address = recipientInfoTable.Rows.FirstOrDefault(x => x.ElementAtOrDefault(0)?.GetText()?.StartsWith("Adresas:") == true)?
                    .GetTextAt(0, "(?:Adresas:\\s*?)(.+)", 1)?.Trim();

                return parsedRecipient;
            }
            catch (PdfConvertException) { throw; }
            catch (Exception ex)
            {
                // Unexpected failures are reported with the recipient-specific error code.
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, ex.Message, ex);
            }
        }

        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            // One spreadsheet (ruling-line) extractor is shared by all pages. The item tables are
            // split into cells by it rather than by the default algorithm.
            var extractor = new SpreadsheetExtractionAlgorithm();

            // Iterating over all the pages with the wierd markers and parsing the items

            foreach (var page in context.PdfDocument.GetPages())
            {
                // Each page is read from its own "ItemsTable" region, which BuildMap creates for
                // every page.
                var itemsTable = context.ExtractTablesPaged("ItemsTable", page.Number, algorithm: extractor)?
                    .FirstOrDefault();
                if (itemsTable == null || itemsTable.RowCount == 0)
                {
                    document.ParseData.Add("Failed to find any rows in a page");
                    // The first page without rows ends the whole loop. Items from earlier pages
                    // stay in the document, and later pages are not read.
                    return;
                }

                for (int i = 0; i < itemsTable.Rows.Count; i++)
                {
                    var row = itemsTable.Row(i);

                    var item = new ParsedDocumentItem();
                    // Columns are taken by position: index, code, title, unit, quantity, unit
                    // price and total. An empty index cell makes .Value throw. ParseItems has no
                    // try block, so such errors leave Parse without being wrapped.
                    item.Index = (int)row.GetDecimalAt(0).Value;
                    item.Code = row.GetTextAt(1);
                    item.Title = row.GetTextAt(2);
                    item.Unit = row.GetTextAt(3);
                    item.Quantity = row.GetDecimalAt(4);
                    item.UnitPrice = row.GetDecimalAt(5);
                    item.Total = row.GetDecimalAt(6);
                    
                    document.Items.Add(item);
                }
            }
        }
    }
}
