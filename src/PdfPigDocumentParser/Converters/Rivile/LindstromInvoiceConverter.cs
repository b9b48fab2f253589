/*
 * Converts a one-item invoice PDF into a ParsedPdfDocument by finding fixed anchor phrases on the
 * first page and reading values from tables extracted out of rectangles placed relative to them.
 * BuildMap records four named areas in the shared context, and the later parse steps pull tables
 * from those areas by name and read cells at fixed row and column positions. CanParse and Parse
 * build the areas only when the context holds no paged entries, so a successful CanParse leaves
 * them ready for Parse. Parse fills header data first, then the issuer, the recipient and a single
 * line item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Tabula;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;

namespace PdfPigDocumentParser.Converters.Rivile
{
    public class LindstromInvoiceConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Lindstrom;

        public string FollowingFileExt => null;

        /// <summary>
        /// The acceptance test is whether the anchor areas can be laid out. Any exception while
        /// building them, such as an anchor lookup that yields nothing to index, makes the result
        /// false instead of propagating.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            // A document with no pages has nothing to anchor on, so it is rejected before any map
            // work.
            if (context.PdfDocument.NumberOfPages == 0)
            {
                return false;
            }
            try
            {
                if (context.PagedDocumentMap == null || !context.PagedDocumentMap.Any())
                {
                    BuildMap(context);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The steps run in a fixed order: ParseDocument creates the result object that the later
        /// steps fill. Each step raises PdfConvertException when its area yields no usable table.
        /// </summary>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, $"No pages found in the PdfDocument", null);
            }

            if (context.PagedDocumentMap == null || !context.PagedDocumentMap.Any())
            {
                context.DocumentMap = BuildMap(context);
            }
            // This is set before any amount is read, so the decimal reads in ParseDocument and
            // ParseDocumentItems run with the comma separator in effect.
            TypeHelper.SetCentSeparator(",");

            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseDocumentItems(document, context);
            return document;
        }

        /// <summary>
        /// Places the named areas on the first page only. Words are first filtered to those whose
        /// whole text equals one of the anchor tokens. Phrases are then matched within that reduced
        /// list, so every token of a searched phrase must appear in the key list.
        /// </summary>
        private Dictionary<string, PdfRectangle> BuildMap(PdfConverterContext context)
        {
            var invoiceMetaKeys = new string[] {
                "LINDSTROM",
				"-",
				"sąskaita",
                "PVM",
                "SĄSKAITA",
                "faktūra",
                "UAB",
                "Puslapis",
                "vieta:"
            };
            var map = new Dictionary<string, PdfRectangle>();

            bool first = true;
            foreach (var page in context.PdfDocument.GetPages().Take(1))
            {
                var potentialWords = new List<Word>();
                foreach (var word in page.GetWords())
                {
                    // Matching is exact and case-sensitive, which is why both capitalisations of
                    // the same word appear in the list.
                    if (invoiceMetaKeys.Contains(word.Text))
                    {
                        potentialWords.Add(word);
                    }
                }

                if (first)
                {
                    var sellerInfoP1 = MapHelper.FindPhrase(potentialWords, "LINDSTROM UAB", true);
                    var buyerInfoP1 = MapHelper.FindPhrase(potentialWords, "PVM sąskaita - faktūra", true);
                    var invoiceInfoP1 = MapHelper.FindPhrase(potentialWords, "Puslapis", true);

                    // PDF coordinates grow upward, so subtracting 200 from the phrase's top puts
                    // the lower edge below it. The seller area runs from 20 units left of the
                    // phrase to 250 past its right edge, and from the phrase's bottom down to 200
                    // under its top. Indexing [0] assumes the phrase was found, and an exception
                    // here ends the build.
                    var sellerInfoRec = new PdfRectangle(
                        sellerInfoP1[0].BoundingBox.BottomLeft.X - 20,
                        sellerInfoP1[0].BoundingBox.BottomLeft.Y,
                        sellerInfoP1[0].BoundingBox.TopRight.X + 250,
                        sellerInfoP1[0].BoundingBox.TopRight.Y - 200
                    );
                    context.AddPagedMapEntry(page.Number, "SellerInfo", sellerInfoRec);

                    var sellerInfo = context.ExtractFirstTableByKey("SellerInfo")?.ElementAtOrDefault(0);

                    // The buyer area reaches from 20 units below the phrase's bottom down to 140
                    // under its top, and from 20 left of it to 140 past its right edge.
                    var buyerInfoRec = new PdfRectangle(
                        buyerInfoP1[0].BoundingBox.BottomLeft.X - 20,
                        buyerInfoP1[0].BoundingBox.BottomLeft.Y - 20,
                        buyerInfoP1[0].BoundingBox.TopRight.X + 140,
                        buyerInfoP1[0].BoundingBox.TopRight.Y - 140
                    );
                    context.AddPagedMapEntry(page.Number, "BuyerInfo", buyerInfoRec);

                    var buyerInfo = context.ExtractFirstTableByKey("BuyerInfo")?.ElementAtOrDefault(0);

                    // The invoice area has the same width as the seller area, anchored on
                    // "Puslapis", and extends down to 100 units under that word's top.
                    var invoiceInfoRec = new PdfRectangle(
                        invoiceInfoP1[0].BoundingBox.BottomLeft.X - 20,
                        invoiceInfoP1[0].BoundingBox.BottomLeft.Y,
                        invoiceInfoP1[0].BoundingBox.TopRight.X + 250,
                        invoiceInfoP1[0].BoundingBox.TopRight.Y - 100
                    );
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", invoiceInfoRec);

                    var invoiceInfo = context.ExtractFirstTableByKey("InvoiceInfo")?.ElementAtOrDefault(0);
                }

                // The items area hangs off the "vieta:" label. It runs from 40 units left of the
                // label to the page's right edge, and from 30 below the label's top to 100 below
                // its bottom, which takes in the item row and the totals rows read later.
                var totalWordsP1 = MapHelper.FindPhrase(potentialWords, "vieta:", true);
                var itemsTableRec = new PdfRectangle(
                    totalWordsP1[0].BoundingBox.TopLeft.X - 40,
                    totalWordsP1[0].BoundingBox.TopLeft.Y - 30,
                    page.Width,
                    totalWordsP1[0].BoundingBox.BottomRight.Y - 100
                );
                context.AddPagedMapEntry(page.Number, "ItemsTable", itemsTableRec);
                var itemsTable = context.ExtractFirstTableByKey("ItemsTable")?.ElementAtOrDefault(0);
            }

            return map;
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument();
                document.Type = ParsedPdfDocumentType.Lindstrom;

                var invoiceTable = context.ExtractTablesPaged("InvoiceInfo", 1, null, null)?.ElementAtOrDefault(0);

                if (invoiceTable == null || invoiceTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The invoice number area doesnt have sufficient information for this converter", null);
                }

                // Any failure while reading the number is swallowed, leaving DocumentNumber unset
                // instead of failing the whole parse. A missing "Nr." or an unmatched series has
                // the same effect.
                try
                {
                    // Row 0, column 1 holds text such as "Serija AB Nr. 12345". The series
                    // captured between "Serija" and "Nr." is joined with the trimmed text after
                    // "Nr.", giving AB12345.
                    int nrIndex = invoiceTable.Row(0).GetTextAt(1).IndexOf("Nr.");
                    if (nrIndex >= 0)
                    {
                        Match serijaMatch = Regex.Match(invoiceTable.Row(0).GetTextAt(1), @"Serija\s+(.+?)\s+Nr\.");
                        if (serijaMatch.Success)
                        {
                            string serijaNumber = serijaMatch.Groups[1].Value;
                            string nrNumber = invoiceTable.Row(0).GetTextAt(1).Substring(nrIndex + 3).Trim();
                            document.DocumentNumber = serijaNumber + nrNumber;
                        }
                    }
                }
                catch
                {
                }

                // Dates sit in column 1 at fixed rows: row 1 for the issue date and row 6 for the
                // due date, both in day.month.year form.
                document.DocumentDate = invoiceTable.Row(1).GetDateAt(1, "dd.MM.yyyy");
                document.PayUntil = invoiceTable.Row(6).GetDateAt(1, "dd.MM.yyyy");

                var totalsTable = context.ExtractFirstTableByKey("ItemsTable")?.ElementAtOrDefault(0);

                if (totalsTable == null || totalsTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The ItemsTable area doesnt have sufficient information for this converter", null);
                }

                // Column 7 of rows 2, 3 and 4 of the items area carries the net total, the tax and
                // the gross total. The null-conditional guards only a null row; the read itself
                // may still give null.
                document.Total = totalsTable.Row(2)?.GetDecimalAt(7, true);
                document.TotalTax = totalsTable.Row(3)?.GetDecimalAt(7, true);
                document.TotalWTax = totalsTable.Row(4)?.GetDecimalAt(7, true);
                // The tax rate is inferred from gross over net: 121,00 / 100,00 gives 1.21, minus
                // 1, times 100, rounded to 21. A null amount makes .Value throw, and a zero net
                // total divides by zero. Both cases are wrapped below as
                // InternalUnhandledException.
                document.TaxPercent = decimal.Round(((document.TotalWTax.Value / document.Total.Value) - 1) * 100, 0);
                return document;
            }
            catch (PdfConvertException)
            {
                // Converter errors already carry a specific reason, so they pass through
                // unchanged, and only other exceptions are wrapped.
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
                var sellerTable = context.ExtractTablesPaged("SellerInfo", 1, null, null)?.ElementAtOrDefault(0);

                if (sellerTable == null || sellerTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The seller info area doesnt have sufficient information for this converter", null);
                }

                // The title is fixed. The company code and the VAT code come from rows 7 and 6 of
                // the seller area with their label text removed, so "Įmonės kodas 123" becomes
                // 123. A row without that label is returned as read.
                return new ParsedCustomer
                {
                    Title = "LINDSTROM UAB",
                    Code = sellerTable.Row(7).GetTextAt(0)?.Replace("Įmonės kodas ", ""),
                    VatCode = sellerTable.Row(6).GetTextAt(0)?.Replace("PVM mokėtojo kodas ", ""),
                };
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
        private ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
                var buyerTable = context.ExtractTablesPaged("BuyerInfo", 1, null, null)?.ElementAtOrDefault(0);

                if (buyerTable == null || buyerTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The buyerTable area doesnt have sufficient information for this converter", null);
                }

                // The name and address are the first two rows of the buyer area. The buyer's codes
                // are read from rows 2 and 3, column 1, of the invoice area, which is extracted
                // again here.
                var recipient = new ParsedCustomer
                {
                    Title = buyerTable.Row(0).GetTextAt(0),
                    Address = buyerTable.Row(1).GetTextAt(0),
                };

                var invoiceTable = context.ExtractTablesPaged("InvoiceInfo", 1, null, null)?.ElementAtOrDefault(0);

                if (invoiceTable == null || invoiceTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The invoiceTable area doesnt have sufficient information for this converter", null);
                }

                recipient.Code = invoiceTable.Row(2).GetTextAt(1);
                recipient.VatCode = invoiceTable.Row(3).GetTextAt(1);

                return recipient;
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
        /// Builds one line item from row 0 of the items area and reuses the same totals rows that
        /// ParseDocument reads. Only that first row is taken as an item.
        /// </summary>
        private void ParseDocumentItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            // The VAT percent is a fixed 21 and is not taken from the TaxPercent computed in
            // ParseDocument.
            var vatPercent = 21;

            var itemsTable = context.ExtractFirstTableByKey("ItemsTable")?.ElementAtOrDefault(0);

            if (itemsTable == null || itemsTable.RowCount == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, $"The ItemsTable area doesnt have sufficient information for this converter", null);
            }

            var totalWTax = itemsTable.Row(4)?.GetDecimalAt(7, true);
            var total = itemsTable.Row(2)?.GetDecimalAt(7, true);
            // The unit price comes from column 5 of the item row, while the amounts come from
            // column 7 of the totals rows.
            var unitPrice = itemsTable.Row(0)?.GetDecimalAt(5, true);
            var totalTax = itemsTable.Row(3)?.GetDecimalAt(7, true);

            var item = new ParsedDocumentItem
            {
                Code = itemsTable.Row(0).GetTextAt(0),
                VatPercent = vatPercent,
                TotalTax = totalTax,
                Total = total,
                UnitPrice = unitPrice,
            };
            // Quantity is derived as line total divided by unit price, rounded to a whole number:
            // 50,00 / 12,50 gives 4. If either value is null, or the unit price is zero, the
            // division yields null and GetValueOrDefault makes the quantity 0.
            item.Quantity = decimal.Round((item.UnitPrice == 0 ? null : item.Total / item.UnitPrice).GetValueOrDefault(), 0);
            item.TotalWTax = totalWTax;

            document.Items.Add(item);
        }
    }
}
