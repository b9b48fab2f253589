/*
 * Reads an invoice from the PDF page layout when the context has no structured source data.
 * BuildMap finds labelled phrases among the words of each page and records named rectangles placed
 * relative to them. The invoice, issuer and recipient areas are mapped on the first page only; the
 * totals, items, pay-until and issued-by areas are mapped on every page. Parse reuses a map
 * already built during CanParse, and its steps read table cells out of those named areas by fixed
 * row and column position. A label missing on any page makes BuildMap throw, which CanParse
 * reports as false.
 */
using PdfPigDocumentParser.Converters;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Outline;
using static UglyToad.PdfPig.Core.PdfSubpath;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    /// <summary>
    /// Designed to parse 
    /// Valtalin document with a discount
    /// </summary>
    public class ValtalinWDiscountInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.ValtalinSaleDocument;
        public string FollowingFileExt => ".pdf";


        /// <summary>
        /// Contexts that carry DocumentSourceData are refused here, the reverse of
        /// ValtalinV2InvoiceConverter.CanParse. For the rest, a trial BuildMap decides: any
        /// exception it raises, such as a label not found on some page, becomes false instead of
        /// propagating.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                return false;

            if(context.DocumentSourceData != null)
                return false;

            try
            {
                // A successful BuildMap leaves the map on the context, so Parse does not rebuild
                // it.
                BuildMap(context);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, $"No pages found in the PdfDocument");

            // The map is only built here when no map was stored on this context beforehand.
            if(context.PagedDocumentMap == null)
                BuildMap(context);

            // Set before the parse steps, which read the amounts and the tax percent.
            TypeHelper.SetCentSeparator(".");

            // ParseDocument creates the result object, so it runs first and the later steps fill
            // it in.
            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseItems(document, context);

            return document;
        }

        /// <summary>
        /// Every area is anchored on words found on the page. Rectangle corners are given as (x1,
        /// y1, x2, y2) in PDF units, with y growing upward, so TopLeft.Y - 20 reaches 20 units
        /// below a label. For a label at (300, 700) on a 595-wide page, the InvoiceInfo area spans
        /// x 300 to 595 and y 680 to 700.
        /// </summary>
        private void BuildMap(PdfConverterContext context)
        {
            // Only words whose text exactly matches an entry here are kept, so each phrase
            // searched for below must be made entirely of listed words; "Suma be PVM:" needs
            // "Suma", "be" and "PVM:". Repeated entries do no harm, since the list is only tested
            // for membership.
            string[] keywords = new string[]
            {
                "UAB", "VALTALIN", /*Title*/
                "Adresas: ", /* Issuer info >> Address*/
                "Dok." ,"Nr:", /* Invoice Info >> Number */
                "PVM", "mokėtojo", /* Something above PVM kodas: in Issuer info*/
                "faktūra", /* Invoice info, get info above the table if available */

                "kodas", /* Code*/
                "Telefonas,", "faksas:", /* Rec. info above table */
                "Įmonės", "Sąskaitą", "išrašė:", /* Invoice issued by above table*/
                "kodas:",
                "Data:", /* Recipient info - inv date */

                "Mokėti", "iki:", /* Invoice info - payment late date*/
                
                "Bankas:","Banko", "sąskaitos", "Nr:", /*Invoice info - issuer bank info*/
                "Komentaras:",/*Invoice info - something above file header*/
                "Pristatymo",  "adresas:",
                "Kasos", "aparato", "Nr.",
                "Pirkėjas", "Įmonės", "kodas:",/*Recipient*/
                "Kvito", /* Invoice items - table*/
                "Pavadinimas", "Suma", "su", "nuol.", /* Invoice items - table*/
                
                "Mokėjimo", "suma:",/* Invoice info - info about total value with tax (12 block)*/
                "Suma", "žodžiais:",
                "be", "PVM:", /* Invoice info - info about total value without tax (12 block)*/

                "sąskaita", "Serija",/*Invoice info - table things right below the invoice logo*/

                "0RNơMLPR\u0003VXPD\u001D", "0RNơWL\u0003LNL\u001D", "6ąVNDLWą\u0003LãUDãơ\u001D\u0003\u0003",
            };

            // Replaces any earlier map, so the stored map always comes from one full pass over the
            // pages.
            context.PagedDocumentMap = new List<DocumentMapPage>();

            bool first = true;

            foreach (var page in context.PdfDocument.GetPages())
            {
                List<Word> targetWords = new List<Word>();
                page.GetWords(NearestNeighbourWordExtractor.Instance);

                var pageText = page.Text;

                foreach (var word in page.GetWords())
                {
                    // The match is exact and case-sensitive: a word that carries extra characters
                    // is not kept.
                    if (keywords.Contains(word.Text))
                    {
                        targetWords.Add(word);
                    }
                }

                // The header areas are mapped on the first page only; everything after this block
                // is mapped for each page.
                if (first)
                {
                    first = false;

                    // Element [0] is the first word of the found phrase. If the phrase is not
                    // found, indexing it throws and the map build fails.
                    var startRow = MapHelper.FindPhrase(targetWords, "Dok. Nr:");
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo",
                        new PdfRectangle(startRow[0].BoundingBox.TopLeft.X,
                        startRow[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        startRow[0].BoundingBox.TopLeft.Y - 20));

                    var extractedInvoiceInfo = context.ExtractTablesPaged("InvoiceInfo", 1)?.FirstOrDefault();

                    var startOwnerInfoRow = MapHelper.FindPhrase(targetWords, "Data:");
                    var endOwnerInfoRow = MapHelper.FindPhrase(targetWords, "Banko kodas:");
                    // Issuer area: from the left edge to 50 units left of "Data:", and from 20
                    // units above that label down to the "Banko kodas:" label.
                    context.AddPagedMapEntry(page.Number, "IssuerInfo",
                        new PdfRectangle(0,
                        startOwnerInfoRow[0].BoundingBox.TopLeft.Y + 20,
                        startOwnerInfoRow[0].BoundingBox.TopLeft.X - 50,
                        endOwnerInfoRow[0].BoundingBox.TopLeft.Y));

                    var extractedIssuerInfo = context.ExtractTablesPaged("IssuerInfo", 1)?.FirstOrDefault();

                    var startCustomerInfoRow = MapHelper.FindPhrase(targetWords, "Kvito Nr.");
                    // Recipient area: the left half of the page, from "Kvito Nr." up to 70 units
                    // above it.
                    context.AddPagedMapEntry(page.Number, "RecipientInfo",
                        new PdfRectangle(0,
                        startCustomerInfoRow[0].BoundingBox.TopLeft.Y + 70,
                        page.Width / 2,
                        startCustomerInfoRow[0].BoundingBox.TopLeft.Y));

                    var extractedCustomerInfo = context.ExtractTablesPaged("RecipientInfo", 1)?.FirstOrDefault();
                }

                // Both this label and the footer label must appear on every page, because the
                // totals and items areas are mapped per page.
                var endItemsTableRow = MapHelper.FindPhrase(targetWords, "Suma be PVM:");
                var footerText = MapHelper.FindPhrase(targetWords, "0RNơMLPR\u0003VXPD\u001D");

                // Totals area: from "Suma be PVM:" rightward to the page edge, down to 20 units
                // below the footer label.
                context.AddPagedMapEntry(page.Number, "TotalTable",
                    new PdfRectangle(
                        endItemsTableRow[0].BoundingBox.TopLeft.X,
                        endItemsTableRow[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        footerText[0].BoundingBox.TopLeft.Y - 20));

                var extractedTotalTable = context.ExtractTablesPaged("TotalTable", 1)?.FirstOrDefault();

                var startItemsTableRow = MapHelper.FindPhrase(targetWords, "Kvito Nr.");

                // Items area: the full page width, from 30 units below "Kvito Nr." to 30 units
                // above the footer label.
                context.AddPagedMapEntry(page.Number, "ItemsTable",
                    new PdfRectangle(0,
                    startItemsTableRow[0].BoundingBox.TopLeft.Y-30,
                    page.Width,
                    footerText[0].BoundingBox.TopLeft.Y + 30));

                context.ExtractTablesPaged("ItemsTable", 1);

                var payUntilLabel = MapHelper.FindPhrase(targetWords, "0RNơWL\u0003LNL\u001D");
                // Pay-until area: a strip 10 units high, running from the label to the right edge
                // of the page.
                context.AddPagedMapEntry(page.Number, "PayUntil",
                    new PdfRectangle(
                        payUntilLabel[0].BoundingBox.TopLeft.X,
                        payUntilLabel[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        payUntilLabel[0].BoundingBox.TopLeft.Y - 10));
                var extractedPayUntil = context.ExtractTablesPaged("PayUntil", 1)?.FirstOrDefault();

                var issuedByLabel = MapHelper.FindPhrase(targetWords, "6ąVNDLWą\u0003LãUDãơ\u001D\u0003\u0003");
                // The area key includes the trailing semicolon, and ParseDocument reads the area
                // by the same key, so the two must change together.
                context.AddPagedMapEntry(page.Number, "IssuedBy;",
                    new PdfRectangle(
                        issuedByLabel[0].BoundingBox.TopLeft.X,
                        issuedByLabel[0].BoundingBox.TopLeft.Y,
                        page.Width / 2,
                        issuedByLabel[0].BoundingBox.TopLeft.Y - 10));
                var extractedIssuedByDataTable = context.ExtractTablesPaged("IssuedBy;", 1)?.FirstOrDefault();
            }
        }

        /// <summary>
        /// The invoice info and totals areas are required and throw DocumentDoesntMatchTheType when
        /// they are empty. Pay-until and issued-by are optional and stay null when their areas
        /// yield no rows.
        /// </summary>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument();
                document.Type = AcceptedType;

                var invInfoArea = context.ExtractTablesPaged("InvoiceInfo", 1)?.FirstOrDefault();

                if (invInfoArea == null || invInfoArea.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");

                try
                {
                    // An exception while reading the number is swallowed, which leaves
                    // DocumentNumber null while the rest of the header is still read.
                    document.DocumentNumber = invInfoArea.Row(0)?.GetFirstText()?.Replace("Dok. Nr: ", "");
                }
                catch 
                {
                }

                // Row 1 holds "Data:" followed by the date, which must be in yyyy-MM-dd form.
                var docDate = invInfoArea.Row(1)?.GetFirstText()?.Replace("Data:", "");
                document.DocumentDate = TypeHelper.AsDate(docDate, "yyyy-MM-dd");

                var payUntilTable = context.ExtractTablesPaged("PayUntil", 1)?.FirstOrDefault();

                if (payUntilTable?.RowCount > 0)
                {
                    // Column 0 holds the label and column 1 the date.
                    var payUntilDate = payUntilTable.Row(0).GetTextAt(1);
                    if (!string.IsNullOrEmpty(payUntilDate))
                    {
                        document.PayUntil = TypeHelper.AsDate(payUntilDate, "yyyy-MM-dd");
                    }
                }

                var totalTable = context.ExtractTablesPaged("TotalTable", 1)?.FirstOrDefault();

                if (totalTable == null || totalTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");

                // Totals rows are read by position: row 0 is the net total, row 1 the tax-rate
                // label and row 2 the total with tax, each amount in column 1.
                document.Total = totalTable.Row(0).GetDecimalAt(1);

                // "PVM 21%:" becomes "21" after both replacements.
                var taxPercent = totalTable.Row(1).GetFirstText()?.Replace("PVM ", "")?.Replace("%:", "");
                document.TaxPercent = TypeHelper.AsDecimal(taxPercent);

                document.TotalWTax = totalTable.Row(2).GetDecimalAt(1);

                var issuedByTable = context.ExtractTablesPaged("IssuedBy;", 1)?.FirstOrDefault();

                if (issuedByTable?.RowCount > 0)
                {
                    // The area is one line high: row 0, column 1 holds the name after the label.
                    document.IssuedBy = issuedByTable.Row(0).GetTextAt(1);
                }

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

        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                // Rows are read by fixed position: 0 is the title, 3 the company code and 4 the
                // VAT code. The code and VAT rows are stripped of their label text and trimmed;
                // rows 1 and 2 are not read.
                var issuerArea = context.ExtractTablesPaged("IssuerInfo", 1)?.FirstOrDefault();

                if (issuerArea == null || issuerArea.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");

                return new ParsedCustomer()
                {
                    Title = issuerArea.Row(0).GetFirstText(),
                    Code = issuerArea.Row(3).GetFirstText()?.Replace("ƲPRQơV NRGDV", "")?.Trim(),
                    VatCode = issuerArea.Row(4).GetFirstText()?.Replace("390 PRNơWRMR NRGDV", "")?.Trim()
                };
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, ex.Message, ex);
            }
        }

        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                // Rows 0 to 3 hold the title, company code, VAT code and address, each with its
                // label text removed and the rest trimmed.
                var recipientArea = context.ExtractTablesPaged("RecipientInfo", 1)?.FirstOrDefault();

                if (recipientArea == null || recipientArea.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");

                return new ParsedCustomer()
                {
                    Title = recipientArea.Row(0).GetFirstText()?.Replace("3LUNơMDV", "")?.Trim(),
                    Code = recipientArea.Row(1).GetFirstText()?.Replace("ƲPRQơV NRGDV", "")?.Trim(),
                    VatCode = recipientArea.Row(2).GetFirstText()?.Replace("ƲPRQơV 390 NRGDV", "")?.Trim(),
                    Address = recipientArea.Row(3).GetFirstText()?.Replace("Adresas:", "")?.Trim()
                };
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, ex.Message, ex);
            }
        }

        /// <summary>
        /// Items are read page by page with Tabula's spreadsheet (ruling-line) extractor; a page
        /// without rows is noted in ParseData and skipped.
        /// </summary>
        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            // One extractor instance is shared by every page.
            var spreadsheetExt = new Tabula.Extractors.SpreadsheetExtractionAlgorithm();

            foreach (var page in context.PdfDocument.GetPages())
            {
                // Looks up the ItemsTable area recorded under this page's number, so each page is
                // read only within its own mapped region.
                var table = context.ExtractTablesPaged("ItemsTable", page.Number, null, spreadsheetExt)?.FirstOrDefault();

                if (table == null || table.RowCount == 0)
                {
                    document.ParseData.Add("Failed to find any rows in a page");
                    continue;
                }

                for (int i = 0; i < table.Rows.Count; i++)
                {
                    var row = table.Row(i);

                    var item = new ParsedDocumentItem();

                    var columnData = row.GetTextAt(0);

                    // Blank first cells and the "Nr." header cell are skipped, so only numbered
                    // item rows are kept.
                    if (string.IsNullOrEmpty(columnData) || columnData == "Nr.")
                        continue;

                    // Taking .Value throws when the first cell yields no number, and ParseItems
                    // has no catch, so that exception reaches the caller of Parse.
                    item.Index = (int) row.GetDecimalAt(0).Value;
                    item.Title = row.GetTextAt(1);
                    item.Code = row.GetTextAt(2);
                    item.Unit = row.GetTextAt(3);
                    item.Quantity = row.GetDecimalAt(4);
                    item.UnitPrice = row.GetDecimalAt(5);
                    // Columns 6 and 7 are not read; the line total comes from column 8.
                    item.Total = row.GetDecimalAt(8);

                    document.Items.Add(item);
                }
            }
        }
    }
}
