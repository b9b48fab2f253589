/*
 * Converts an invoice PDF into a ParsedPdfDocument by finding Lithuanian label words on the first
 * page with PdfPig, drawing fixed-offset rectangles around them, and reading the tables extracted
 * from those rectangles. BuildMap has to run first. It registers the named regions on the shared
 * PdfConverterContext, and the parse steps later read them back through ExtractTablesPaged.
 * CanParse counts a map that builds without error as a match. Parse builds the map only when the
 * context has none, then fills header fields, issuer, recipient and items in that order. The
 * header, issuer and recipient steps surface failures as PdfConvertException and wrap any other
 * exception as an internal error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tabula.Detectors;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis;

namespace PdfPigDocumentParser.Converters.Rivile
{
    public class NesteInvoiceConverter : IPdfDocumentConverter
    {
        /// <summary>
        /// Reports the same document type that ParseDocument stamps on its result.
        /// </summary>
        public Enums.ParsedPdfDocumentType AcceptedType => Enums.ParsedPdfDocumentType.Neste;

        public string FollowingFileExt => null;

        /// <summary>
        /// Does no text parsing. A document matches when it has pages and the region map can be
        /// built, or when a map already exists on the context.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages==0)
                return false;

            // Any exception from BuildMap, such as a label lookup failing, turns into a false
            // result instead of propagating.
            try
            {
                if (context.PagedDocumentMap == null || !context.PagedDocumentMap.Any())
                    BuildMap(context);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        public Models.ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new Models.Exceptions.PdfConvertException(Enums.PdfParseError.DocumentIsEmpty,
                    "No pages found in the PdfDocument");

            // Skips the rebuild when CanParse (or an earlier call) has already registered the
            // regions on this context.
            if (context.PagedDocumentMap == null || !context.PagedDocumentMap.Any())
                context.DocumentMap = BuildMap(context);

            // Set before any GetDecimalAt call below, so amounts are read with a dot as the cent
            // separator.
            Utils.TypeHelper.SetCentSeparator(".");

            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseDocumentItems(document, context);


            return document;
        }

        private Dictionary<string, PdfRectangle> BuildMap(PdfConverterContext context)
        {
            // Words are matched by exact text, so each multi-word phrase searched below needs
            // every one of its words listed here. For example, "Apmokėti iki:" needs both
            // "Apmokėti" and "iki:".
            var keywords = new[]
            {
                "Operacijos", "Nr", "Pardavėjas:", "Banko", "rekvizitai", "Įmonės", "kodas", "PVM",
                "mokėtojo", "PIRKIMAI", "LIETUVOJE", "EUR,", "EUR", "IŠ", "VISO:", "Pirkėjas:", "Serija",
                "Apmokėti", "iki:"
            };
            var map = new Dictionary<string, PdfRectangle>();

            var hasHeader = true;
            // Only the first page is mapped. Later pages get no regions, which ParseDocumentItems
            // then records as pages without rows.
            foreach (var page in context.PdfDocument.GetPages().Take(1))
            {
                var keywordWords = new List<Word>();
                foreach (var word in page.GetWords())
                    if (keywords.Contains(word.Text))
                        keywordWords.Add(word);

                if (hasHeader)
                {
                    var seller = Utils.MapHelper.FindPhrase(keywordWords, "Pardavėjas:");
                    var buyer = Utils.MapHelper.FindPhrase(keywordWords, "Pirkėjas:");
                    var invoiceNumber = Utils.MapHelper.FindPhrase(keywordWords, "Serija");
                    var payUntil = Utils.MapHelper.FindPhrase(keywordWords, "Apmokėti iki:");
                    var totalsHeader = Utils.MapHelper.FindPhrase(keywordWords, "IŠ VISO:");

                    // PDF y grows upward, so the second corner lies below the label. For a label
                    // box from (40, 700) to (100, 712), this region runs from (40, 700) to (250,
                    // 592).
                    context.AddPagedMapEntry(page.Number, "SellerInfo", new PdfRectangle(
                        seller[0].BoundingBox.BottomLeft.X,
                        seller[0].BoundingBox.BottomLeft.Y,
                        seller[0].BoundingBox.TopRight.X + 150,
                        seller[0].BoundingBox.TopRight.Y - 120));

                    context.AddPagedMapEntry(page.Number, "BuyerInfo", new PdfRectangle(
                        buyer[0].BoundingBox.BottomLeft.X,
                        buyer[0].BoundingBox.BottomLeft.Y,
                        buyer[0].BoundingBox.TopRight.X + 100,
                        buyer[0].BoundingBox.TopRight.Y - 120));

                    // Unlike the other regions, this one is shifted 20 left and starts 40 above
                    // the label's bottom. A label box from (300, 750) to (340, 760) gives corners
                    // (280, 790) and (490, 730).
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new PdfRectangle(
                        invoiceNumber[0].BoundingBox.BottomLeft.X - 20,
                        invoiceNumber[0].BoundingBox.BottomLeft.Y + 40,
                        invoiceNumber[0].BoundingBox.TopRight.X + 150,
                        invoiceNumber[0].BoundingBox.TopRight.Y - 30));

                    // A thin band 10 below to 10 above the label, stretched 80 to the right of it,
                    // so the due date beside the label falls inside.
                    context.AddPagedMapEntry(page.Number, "PayUntil", new PdfRectangle(
                        payUntil[0].BoundingBox.BottomLeft.X,
                        payUntil[0].BoundingBox.BottomLeft.Y - 10,
                        payUntil[0].BoundingBox.TopRight.X + 80,
                        payUntil[0].BoundingBox.TopRight.Y + 10));

                    // Spans from the label's left edge to the page's right edge, from 50 above the
                    // label's top down to 20 below its bottom.
                    context.AddPagedMapEntry(page.Number, "InvoiceTotals", new PdfRectangle(
                        totalsHeader[0].BoundingBox.TopLeft.X,
                        totalsHeader[0].BoundingBox.TopLeft.Y + 50,
                        page.Width,
                        totalsHeader[0].BoundingBox.BottomRight.Y - 20));
                }

                // Uses the same "IŠ VISO:" label and the same rectangle as InvoiceTotals, so item
                // rows and totals are read from one table area.
                var itemHeader = Utils.MapHelper.FindPhrase(keywordWords, "IŠ VISO:");
                context.AddPagedMapEntry(page.Number, "ItemsTable", new PdfRectangle(
                    itemHeader[0].BoundingBox.TopLeft.X,
                    itemHeader[0].BoundingBox.TopLeft.Y + 50,
                    page.Width,
                    itemHeader[0].BoundingBox.BottomRight.Y - 20));


                context.ExtractFirstTableByKey("InvoiceTotals");
            }

            return map;
        }

        private Models.ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new Models.ParsedPdfDocument
                {
                    Type = Enums.ParsedPdfDocumentType.Neste
                };

                var invoiceNumberTable = context.ExtractTablesPaged("InvoiceInfo")?.ElementAtOrDefault(0);

                if (invoiceNumberTable == null || invoiceNumberTable.RowCount == 0)
                    throw new Models.Exceptions.PdfConvertException(
                        Enums.PdfParseError.DocumentDoesntMatchTheType,
                        "The invoice number area doesnt have sufficient information for this converter");

                try
                {
                    // Row 1 holds a line like "Serija ABC Nr. 12345". IndexOf finds "Nr." at 11,
                    // and Substring(14).Trim() yields "12345".
                    var index = invoiceNumberTable.Row(1).GetTextAt(0).IndexOf("Nr.");
                    if (index >= 0)
                    {
                        // The lazy group captures the serial between "Serija" and "Nr.", here
                        // "ABC", so DocumentNumber becomes "ABC12345" with no separator.
                        var serialMatch =
                            System.Text.RegularExpressions.Regex.Match(
                                invoiceNumberTable.Row(1).GetTextAt(0),
                                @"Serija\s+(.+?)\s+Nr\.");
                        if (serialMatch.Success)
                        {
                            var serial = serialMatch.Groups[1].Value;
                            var number = invoiceNumberTable.Row(1).GetTextAt(0).Substring(index + 3).Trim();
                            document.DocumentNumber = serial + number;
                        }
                    }
                }
                catch
                {
                    // when not successful
                }

                // Row 2 carries the issue date behind a "Data: " prefix and is read with the
                // yyyy.MM.dd pattern.
                document.DocumentDate = Utils.TypeHelper.AsDate(invoiceNumberTable.Row(2)?.GetTextAt(0)?.Replace("Data: ", ""), "yyyy.MM.dd");


                var payUntilTable = context.ExtractTablesPaged("PayUntil")?.ElementAtOrDefault(0);

                if (payUntilTable == null || payUntilTable.RowCount == 0)
                    throw new Models.Exceptions.PdfConvertException(
                        Enums.PdfParseError.DocumentDoesntMatchTheType,
                        "The invoice number area doesnt have sufficient information for this converter");

                // The due date sits in the second cell of the band's first row, beside the label.
                document.PayUntil = payUntilTable.Row(0)?.GetDateAt(1, "yyyy.MM.dd");

                var totalsTable = context.ExtractTablesPaged("InvoiceTotals")?.ElementAtOrDefault(0);

                if (totalsTable == null || totalsTable.RowCount == 0)
                    throw new Models.Exceptions.PdfConvertException(
                        Enums.PdfParseError.DocumentDoesntMatchTheType,
                        "The invoice totals area doesnt have sufficient information for this converter");

                // Row 4 of the totals table holds the summary amounts. Columns 5, 6 and 7 are the
                // net amount, the tax and the amount with tax, the same columns ParseDocumentItems
                // reads per item.
                document.Total = totalsTable.Row(4)?.GetDecimalAt(5);
                document.TotalTax = totalsTable.Row(4)?.GetDecimalAt(6);
                document.TotalWTax = totalsTable.Row(4)?.GetDecimalAt(7);

                return document;
            }
            catch (Models.Exceptions.PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Models.Exceptions.PdfConvertException(Enums.PdfParseError.InternalUnhandledException,
                    e.Message, e);
            }
        }

        private Models.ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var table = context.ExtractTablesPaged("SellerInfo")?.ElementAtOrDefault(0);

                if (table == null || table.RowCount == 0)
                throw new Models.Exceptions.PdfConvertException(
                    Enums.PdfParseError.DocumentDoesntMatchTheType,
                    "The seller info area doesnt have sufficient information for this converter");

                // Fixed row positions: title in row 0, company code in row 3, VAT payer code in
                // row 4. Each code has its label prefix stripped.
                return new Models.ParsedCustomer()
                {
                    Title = table.Row(0).GetTextAt(0),
                    Code = table.Row(3).GetTextAt(0)?.Replace("Įmonės kodas ", ""),
                    VatCode = table.Row(4).GetTextAt(0)?.Replace("PVM mokėtojo kodas ", ""),
                };
            }
            catch (Models.Exceptions.PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Models.Exceptions.PdfConvertException(Enums.PdfParseError.InternalUnhandledException,
                    e.Message, e);
            }
        }

        private Models.ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var table = context.ExtractTablesPaged("BuyerInfo")?.ElementAtOrDefault(0);

                if (table == null || table.RowCount == 0)
                    throw new Models.Exceptions.PdfConvertException(
                        Enums.PdfParseError.DocumentDoesntMatchTheType,
                        "The buyer info area doesnt have sufficient information for this converter");

                // Only the company code is taken. The buyer's label ends with a colon, so the
                // stripped prefix differs from the seller's.
                return new Models.ParsedCustomer
                {
                    Code = table.Row(4).GetTextAt(0)?.Replace("Įmonės kodas: ", "")
                };
            }
            catch (Models.Exceptions.PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new Models.Exceptions.PdfConvertException(Enums.PdfParseError.InternalUnhandledException,
                    e.Message, e);
            }
        }

        private void ParseDocumentItems(Models.ParsedPdfDocument document, PdfConverterContext context)
        {
            // Every item gets this fixed rate, whatever its own tax column holds.
            var vatPercent = 21;

            foreach (var pdfPage in context.PdfDocument.GetPages())
            {
                var itemsTable = context.ExtractTablesPaged("ItemsTable", pdfPage.Number)?.FirstOrDefault();

                // A page without an item table is noted in ParseData and skipped, and the next
                // page is tried.
                if (itemsTable == null || itemsTable.RowCount == 0)
                {
                    document.ParseData.Add(
                        string.Format("Failed to find any rows in a page {0}", pdfPage.Number));
                    continue;
                }

                // Skips the header row and the last row. With 6 rows, rows 1 to 4 are read.
                for (int i = 1; i < itemsTable.Rows.Count - 1; i++)
                {
                    var row = itemsTable.Row(i);
                    var item = new Models.ParsedDocumentItem();

                    // Rows whose quantity cell is not a number, such as wrapped text lines, are
                    // ignored.
                    if (row.GetDecimalAt(1).HasValue)
                    {
                        item.Code = row.GetTextAt(0);
                        // Reaching the totals line ends item parsing for the whole document, not
                        // just this row.
                        if (item.Code == "IŠ VISO:")
                            return;
                        item.Title = row.GetTextAt(0);
                        item.Quantity = row.GetDecimalAt(1);
                        item.Total = row.GetDecimalAt(5);
                        item.VatPercent = vatPercent;
                        item.TotalTax = row.GetDecimalAt(6);
                        item.TotalWTax = row.GetDecimalAt(7);
                        if (!item.Quantity.HasValue)
                            return;
                        document.Items.Add(item);
                    }
                }

                // Stops after the first page that produced a table, so items come from a single
                // page only.
                break;
            }
        }
    }
}
