/*
 * Converts an Also-type invoice PDF into a ParsedPdfDocument in two stages. BuildMap first finds
 * fixed anchor words on each page and records named rectangular regions in the shared context.
 * Extraction steps then read tables from those regions by name and page number. CanParse builds
 * the map as a test and treats any exception as a mismatch, while Parse builds it only if the
 * context has none yet. Parse then fills the document fields, issuer, recipient and line items in
 * that order.
 */
using Newtonsoft.Json;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using Tabula;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PdfPigDocumentParser.Converters.Also
{
    /// <summary>
    /// An invoice converter for the "Also" invoices
    /// </summary>
    public class AlsoInvoiceConverter : IPdfDocumentConverter
    {
        #region [props]
        /// <summary>
        /// ParseDocument stamps this value on every document it creates.
        /// </summary>
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Also;

        public string? FollowingFileExt => null;
        #endregion [props]

        #region [methods]

        /// <summary>
        /// Detection is purely structural: any exception thrown while building the region map makes
        /// this return false. On success the map stays in the context, so a later Parse does not
        /// rebuild it.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0) return false;

            try
            {
                this.BuildMap(context);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(
                    PdfParseError.DocumentIsEmpty,
                    "No pages found in the PdfDocument");

            if (context.PagedDocumentMap == null)
                this.BuildMap(context);

            // Sets a comma as the decimal separator before any amount is read, because
            // ParseDocument and ParseItems both parse decimals from table cells.
            TypeHelper.SetCentSeparator(",");

            var document = this.ParseDocument(context);
            document.Issuer = this.ParseIssuer(context);
            document.Recipient = this.ParseRecipient(context);

            // Items are appended straight into the document created above, so this must run after
            // ParseDocument.
            ParseItems(document, context);

            return document;
        }

        private void BuildMap(PdfConverterContext context)
        {
            // Anchor vocabulary: only page words whose text exactly equals one of these entries
            // are kept, so the phrase searches below see no other text on the page. Every phrase
            // searched is built from these words.
            var validWords = new string[]
            {
                 "PVM", "skaita-fakt!ra",  "Prek\"s",   "kodas",
                 "Apra%ymas", "U&sakymo",   "nr.",  "Paruo%imo",
                 "pristatymo", "i%laidos",  "Net", "Suma",
                "VISO", "SUMA" };

            // Replaces any earlier map; entries are then keyed by page number and region name.
            context.PagedDocumentMap = new List<DocumentMapPage>();
            var doc = context.PdfDocument;
            var firstPage = true;
            foreach (var page in doc.GetPages())
            {
                var onlyValidWords = new List<Word>();
                foreach (var item in page.GetWords())
                    if (validWords.Contains(item.Text))
                        onlyValidWords.Add(item);

                // CompanyInfo and InvoiceInfo are recorded for the first page only. ItemsTable,
                // TransportExpenses and TotalsTable are recorded for every page, so each page
                // needs all of their anchor phrases.
                if (firstPage)
                {
                    firstPage = false;
                    var invoiceTitle = MapHelper.FindPhrase(onlyValidWords, "PVM skaita-fakt!ra", true);
                    var itemsHeader = MapHelper.FindPhrase(onlyValidWords, "Prek\"s kodas Apra%ymas", true);

                    // Runs from the left page edge to 10 units left of the invoice title, and from
                    // 10 units above the title's top edge to the top of the items header.
                    context.AddPagedMapEntry(page.Number, "CompanyInfo", new UglyToad.PdfPig.Core.PdfRectangle(0,
                        invoiceTitle[0].BoundingBox.TopLeft.Y + 10,
                        invoiceTitle[0].BoundingBox.TopLeft.X - 10,
                        itemsHeader[0].BoundingBox.TopLeft.Y
                    ));

                    // Spans from the title's left edge to the page's right edge, between the
                    // title's top and the items header's top.
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new UglyToad.PdfPig.Core.PdfRectangle(
                        invoiceTitle[0].BoundingBox.TopLeft.X,
                        invoiceTitle[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        itemsHeader[0].BoundingBox.TopLeft.Y
                    ));
                }

                var itemsInfoBefore = MapHelper.FindPhrase(onlyValidWords, "U&sakymo nr.", true);
                var itemsInfoAfter = MapHelper.FindPhrase(onlyValidWords, "Paruo%imo pristatymo i%laidos", true);

                // Starts at the bottom of the "U&sakymo nr." phrase, which leaves that header row
                // out, and ends at the top of the "Paruo%imo pristatymo i%laidos" phrase.
                context.AddPagedMapEntry(page.Number, "ItemsTable", new UglyToad.PdfPig.Core.PdfRectangle(0,
                        itemsInfoBefore[0].BoundingBox.BottomRight.Y,
                        page.Width,
                        itemsInfoAfter[0].BoundingBox.TopLeft.Y
                    ));

                var transportExpenses = MapHelper.FindPhrase(onlyValidWords, "Net Suma", true);

                // Begins exactly where ItemsTable ends, so the regions stack without a gap, and
                // ends at the top of "Net Suma".
                context.AddPagedMapEntry(page.Number, "TransportExpenses", new UglyToad.PdfPig.Core.PdfRectangle(0,
                        itemsInfoAfter[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        transportExpenses[0].BoundingBox.TopLeft.Y
                    ));

                var totalsTable = MapHelper.FindPhrase(onlyValidWords, "VISO SUMA PVM", true);
                
                // Continues from the top of "Net Suma" down to the bottom of "VISO SUMA PVM", so
                // that phrase's own row is included.
                context.AddPagedMapEntry(page.Number, "TotalsTable", new UglyToad.PdfPig.Core.PdfRectangle(0,
                        transportExpenses[0].BoundingBox.TopLeft.Y,
                        page.Width,
                        totalsTable[0].BoundingBox.BottomRight.Y
                    ));
            }
        }

        /// <summary>
        /// Reads document-level fields only from page 1 regions.
        /// </summary>
        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument();
                document.Type = AcceptedType;

                var tableInvoiceInfo = context.ExtractTablesPaged("InvoiceInfo", 1)?.FirstOrDefault();
                if (tableInvoiceInfo == null || tableInvoiceInfo.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        "The document info area doesnt have sufficient information for this converter");

                try
                {
                    // Has its own try block, so a failure here leaves DocumentNumber unset instead
                    // of stopping the parse.
                    document.DocumentNumber = tableInvoiceInfo.Rows.FirstOrDefault(x => x.GetTextAt(0)?.StartsWith("Numeris OCR") ?? false)?.GetTextAt(1);
                }
                catch
                {
                }

                // Each field's row is found by a label prefix in column 0. The value comes from
                // column 1 and is read as a two-digit day, a two-digit month and a four-digit year
                // separated by dots.
                document.DocumentDate = tableInvoiceInfo.Rows.FirstOrDefault(x => x.GetTextAt(0)?.StartsWith("Data") ?? false)?.GetDateAt(1, "dd.MM.yyyy");
                document.PayUntil = tableInvoiceInfo.Rows.FirstOrDefault(x => x.GetTextAt(0)?.StartsWith("Mok\"jimo terminas") ?? false)?.GetDateAt(1, "dd.MM.yyyy");

                var tableTransportExpenses = context.ExtractTablesPaged("TransportExpenses", 1)?.FirstOrDefault();
                // Transport expenses are optional: a missing or empty table leaves
                // AdditionalExpenses unset. Otherwise the amount is the last cell of the first
                // row.
                if (tableTransportExpenses != null && tableTransportExpenses.RowCount > 0)
                {
                    document.AdditionalExpenses = tableTransportExpenses.Row(0).LastOrDefault().GetDecimal(false);
                }
                
                var tableTotals = context.ExtractTablesPaged("TotalsTable", 1)?.FirstOrDefault();
                if (tableTotals == null || tableTotals.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        "The document totals area doesnt have sufficient information for this converter");
                // Totals are read by position: the net amount is the last cell of row 0, the tax
                // percent is column 2 of row 1, and the total with tax is the last cell of the
                // last row.
                document.Total = tableTotals.Row(0).LastOrDefault().GetDecimal(false);
                document.TaxPercent = tableTotals.Row(1).GetDecimalAt(2, true);
                document.TotalWTax = tableTotals.Rows.LastOrDefault().LastOrDefault().GetDecimal(false);
                return document;
            }
            catch (PdfConvertException)
            {
                // Keeps the specific error code; any other exception below becomes
                // InternalUnhandledException, with the original exception kept as the inner one.
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException,
                    e.Message,
                    e);
            }
        }

        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var tableCompanyInfo = context.ExtractTablesPaged("CompanyInfo", 1)?.FirstOrDefault();
                if (tableCompanyInfo == null || tableCompanyInfo.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        "The issuer info area doesnt have sufficient information for this converter");

                var issuer = new ParsedCustomer();
                // Fields are read by fixed row position. Row 0 gives the title, and row 2 gives
                // the text captured after "PVM kodas" plus one more character. Row 3 gives the
                // address, made of all its text elements joined with spaces.
                issuer.Title = tableCompanyInfo.Row(0).GetFirstText();
                issuer.VatCode = tableCompanyInfo.Row(2).GetTextAt(0, @"(?:PVM kodas.\s*?)(.+)", 1)?.Trim();
                issuer.Address = string.Join(" ", tableCompanyInfo.Row(3).SelectMany(x => x.TextElements).Select(x => x.GetText()));
                return issuer;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer,
                    e.Message,
                    e);
            }
        }

        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var tableCompanyInfo = context.ExtractTablesPaged("CompanyInfo", 1)?.FirstOrDefault();
                if (tableCompanyInfo == null || tableCompanyInfo.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType,
                        "The recipient info area doesnt have sufficient information for this converter");

                // The recipient title starts on the row after the one whose column 0 begins with
                // the header label. If no row matches, FindIndex returns -1, so the scan starts at
                // row 0.
                var rowIndexOfHeader = tableCompanyInfo.Rows.ToList().FindIndex(x => x.GetTextAt(0).StartsWith("Sskaitos gav\"jas")) + 1;
                var title = "";
                // Skips blank rows until a non-blank title is found; the index is left on the row
                // after the title.
                while(string.IsNullOrWhiteSpace(title) && tableCompanyInfo.RowCount > rowIndexOfHeader)
                {
                    title = string.Join(" ", tableCompanyInfo.Row(rowIndexOfHeader).Select(x => x.GetText()));
                    rowIndexOfHeader++;
                }

                var recipient = new ParsedCustomer();
                recipient.Title = title;

                var address = "";
                // Each following non-blank row is appended to the address until a row starting
                // with "Pristatymo adresas" or the end of the table. The leading space created by
                // the first join is trimmed when the address is stored.
                while(tableCompanyInfo.RowCount > rowIndexOfHeader)
                {
                    var rowText = string.Join(" ", tableCompanyInfo.Row(rowIndexOfHeader).Select(x => x.GetText().Trim())).Trim();

                    if (rowText.StartsWith("Pristatymo adresas"))
                        break;

                    if (!string.IsNullOrWhiteSpace(rowText))
                        address = string.Join(" ", new[] { address, rowText });

                    rowIndexOfHeader++;
                }
                recipient.Address = address.Trim();
                return recipient;
            }
            catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer,
                    e.Message,
                    e);
            }
        }

        /// <summary>
        /// Processes every page's ItemsTable on its own. A row with a code in column 0 starts a new
        /// item. Rows after it, until the next code or a serial-number row, only add a barcode or
        /// the inverted-VAT flag.
        /// </summary>
        private void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            foreach (var page in context.PdfDocument.GetPages())
            {
                var table = context.ExtractTablesPaged("ItemsTable", page.Number)?.FirstOrDefault();

                if (table == null || table.RowCount == 0)
                {
                    // A page without rows is noted in ParseData and skipped, not treated as an
                    // error.
                    document.ParseData.Add($"Failed to find any rows in a page");
                    continue;
                }
                DebugUtils.ConsoleWriteTable(table);

                // Reset on each page, so an open item is never carried across pages; the last item
                // of each page is submitted after its loop.
                ParsedDocumentItem? item = null;
                for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
                {
                    var row = table.Row(rowIndex);
                    // Stays true only when this row created the item, because a new item sets it
                    // to true again. Rows that merely continue an open item therefore never
                    // overwrite its main fields.
                    var takeFirstRow = (item == null);

                    var code = row.GetTextAt(0);
                    if (!string.IsNullOrEmpty(code))
                    {
                        // A serial-number row closes the current item immediately; rows after it
                        // belong to no item until a new code appears in column 0, and further
                        // serial rows go to the item added last.
                        if (code.StartsWith("Serijinis numeris"))
                        {
                            if (item != null)
                                document.Items.Add(item);
                            document.Items.LastOrDefault()?.SerialNumbers.Add(row.GetTextAt(1));
                            item = null;
                            continue;
                        }
                        else
                        {
                            //submit existing item
                            if (item != null)//there might be no items at all
                                document.Items.Add(item);

                            //touch fresh one
                            item = new ParsedDocumentItem();
                            item.IsInvertedVat = false;
                            item.Code = code;
                            // A 1-based position the item will take once added: with two items
                            // already submitted, the new item gets 3.
                            item.Index = document.Items.Count() + 1;
                            takeFirstRow = true;
                        }
                    }

                    if (item != null)
                    {
                        if (takeFirstRow)
                        {
                            // The main fields come from fixed columns: 2 for the title, 6 for
                            // quantity, 7 for unit price and 8 for the total.
                            item.Title= row.GetTextAt(2);
                            item.Quantity= row.GetDecimalAt(6);
                            item.UnitPrice = row.GetDecimalAt(7);
                            item.Total= row.GetDecimalAt(8);
                        }
                        
                        // Checked on every row of the item, the first one included. The text after
                        // "EAN kodas" plus one character becomes the barcode, and a later match
                        // replaces an earlier one.
                        var barcode = row.GetTextAt(2, @"(?:EAN kodas.\s*?)(.+)", 1)?.Trim();
                        if(!string.IsNullOrEmpty(barcode))
                        {
                            item.Barcode = barcode;
                        }

                        // A null cell counts as empty text. Once the flag is set it stays true for
                        // the rest of the item.
                        var invertedVat = row.GetTextAt(1) ?? "";
                        if (invertedVat.StartsWith("Atvirk%tinis apmokestinimas"))
                            item.IsInvertedVat = true;
                    }
                }

                //submit the last item of the page
                if (item != null)
                {
                    // Without this step, the item still open when a page's rows run out would be
                    // lost.
                    document.Items.Add(item);
                }
            }
        }
        #endregion [methods]
    }
}
