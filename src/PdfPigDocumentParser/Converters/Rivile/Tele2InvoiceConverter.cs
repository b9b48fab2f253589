/*
 * Converts a Tele2 invoice PDF into a ParsedPdfDocument by reading text from rectangles placed
 * relative to fixed Lithuanian anchor phrases on the first page. BuildMap locates those phrases
 * and registers regions under the keys "SellerInfo", "BuyerInfo", "InvoiceInfo", "PayUntil" and
 * "ItemsTable" through context.AddPagedMapEntry. The parse helpers then pull tables back out of
 * the context by the same keys and read cells at fixed row and column positions. The context is
 * the only shared state, so BuildMap has to run before any helper that extracts by key. CanParse
 * and Parse each call BuildMap only when the context's paged map is null or empty.
 */
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using System.Text.RegularExpressions;

namespace PdfPigDocumentParser.Converters.Rivile
{
    /// <summary>
    /// Converter for document type of <see cref="ParsedPdfDocumentType.Tele2"/>
    /// </summary>
    public class Tele2InvoiceConverter : IPdfDocumentConverter
    {
        /// <summary>
        /// Document type this convrer accepts - <see cref="ParsedPdfDocumentType.Tele2"/>
        /// </summary>
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Tele2;

        /// <summary>
        /// Not used in this converter
        /// </summary>
        public string FollowingFileExt => null;

        /// <summary>
        /// Decides whether this converter applies by trying to build the region map. Any exception,
        /// such as an anchor phrase that cannot be indexed, turns into false. It is not a pure
        /// check: when the map was empty, BuildMap runs and adds its entries to the context.
        /// </summary>
        public bool CanParse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
            {
                return false;
            }

            // Indexing into an empty result from FindPhrase inside BuildMap throws, which the
            // catch turns into a false result here.
            try
            {
                if (context.PagedDocumentMap == null || context.PagedDocumentMap.Any() == false)
                {
                    BuildMap(context);
                }

                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Build a <see cref="ParsedPdfDocument"/> from a transactional document
        /// </summary>
        /// <param name="context"><see cref="PdfConverterContext"/> of this parsing session</param>
        /// <returns><see cref="ParsedPdfDocument"/></returns>
        /// <exception cref="PdfConvertException"><see cref="PdfConvertException"/></exception>
        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");
            }
            

            // The map is only built when the context has no paged entries, so a context already
            // filled by CanParse is reused rather than remapped.
            if (context.PagedDocumentMap == null || context.PagedDocumentMap.Any() == false)
            {
                context.DocumentMap = BuildMap(context);
            }

            // The comma is set as the cent separator before ParseDocument and ParseDocumentItems
            // read any amounts with GetDecimalAt.
            TypeHelper.SetCentSeparator(",");

            // ParseDocument creates the document and fills its header fields. Issuer, recipient
            // and items are added to that same instance afterward, and any missing region aborts
            // the whole parse with a PdfConvertException.
            var document = ParseDocument(context);

            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);

            ParseDocumentItems(document, context);

            return document;
        }

        private Dictionary<string, PdfRectangle> BuildMap(PdfConverterContext context)
        {
            // Only words whose text exactly matches an entry here are kept, so FindPhrase searches
            // a reduced word list. Every anchor phrase below is built only from these tokens.
            var checkWords = new string[] { "SĄSKAITA", "UŽ:", "Atsisk.", "sąskaita", "PVM", "SĄSKAITA", "FAKTŪRA", "PVM", "Mokėtojo", "kodas:", "Apmokestinama", "suma", "už", "(be", "PVM)", "laikotarpį" };

            var map = new Dictionary<string, PdfRectangle>();
            var firstPage = true;
            // Take(1) limits mapping to the first page, so firstPage is true on the only iteration
            // and the items region also comes from page one.
            foreach (var page in context.PdfDocument.GetPages().Take(1))
            {
                var wordList = new List<Word>();
                foreach (var word in page.GetWords())
                {
                    if (checkWords.Contains(word.Text))
                    {
                        wordList.Add(word);
                    }
                }

                if (firstPage) 
                {
                    // The code below reads element [0] of each phrase result without checking it,
                    // so a phrase that is missing from the page makes BuildMap throw.
                    var billPhrase = MapHelper.FindPhrase(wordList, "Atsisk. sąskaita");
                    var forPeriodPhrase = MapHelper.FindPhrase(wordList, "SĄSKAITA UŽ:");
                    var numberPhrase = MapHelper.FindPhrase(wordList, "PVM SĄSKAITA FAKTŪRA");
                    var payUntilPhrase = MapHelper.FindPhrase(wordList, "Mokėtojo kodas:");
                    
                    // For example, a phrase box from x 50..120 and y 700..710 gives corners (50,
                    // 740) and (270, 630). That region reaches 80 units below the phrase top and
                    // 40 above its bottom, and extends 150 units right of the phrase.
                    context.AddPagedMapEntry(page.Number, "SellerInfo", new PdfRectangle(billPhrase[0].BoundingBox.BottomLeft.X, 
                                                                                                  billPhrase[0].BoundingBox.BottomLeft.Y+40,
                                                                                                  billPhrase[0].BoundingBox.TopRight.X+150, // Random width
                                                                                                  billPhrase[0].BoundingBox.TopRight.Y-80));

                    var sellerInfoTables = context.ExtractFirstTableByKey("SellerInfo");
                    var sellerInfoTable = sellerInfoTables?.ElementAtOrDefault(0);

                    // The buyer region starts 20 units left of the phrase and adds 130 units to
                    // the phrase top's Y, which in PDF coordinates extends it upward.
                    context.AddPagedMapEntry(page.Number, "BuyerInfo", new PdfRectangle(forPeriodPhrase[0].BoundingBox.BottomLeft.X-20,
                                                                                                  forPeriodPhrase[0].BoundingBox.BottomLeft.Y,
                                                                                                  forPeriodPhrase[0].BoundingBox.TopRight.X+80,
                                                                                                  forPeriodPhrase[0].BoundingBox.TopRight.Y+130));

                    var pageHeadTables = context.ExtractFirstTableByKey("BuyerInfo");
                    var pageHeadTable = pageHeadTables?.ElementAtOrDefault(0);

                    // The InvoiceInfo region feeds both ParseDocument, for the number and date,
                    // and ParseRecipient, for the payer code at row 4.
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new PdfRectangle(numberPhrase[0].BoundingBox.BottomLeft.X-20,
                                                                      numberPhrase[0].BoundingBox.BottomLeft.Y,
                                                                      numberPhrase[0].BoundingBox.TopRight.X+150, // Random width
                                                                      numberPhrase[0].BoundingBox.TopRight.Y-80));

                    var billNumberTables = context.ExtractFirstTableByKey("InvoiceInfo");
                    var billNumberTable = billNumberTables?.ElementAtOrDefault(0);

                    // The PayUntil region is anchored on "Mokėtojo kodas:" and spans only 20 units
                    // below the phrase top, so it holds about one line of text after the phrase.
                    context.AddPagedMapEntry(page.Number, "PayUntil", new PdfRectangle(payUntilPhrase[0].BoundingBox.BottomLeft.X-20,
                                                                  payUntilPhrase[0].BoundingBox.BottomLeft.Y,
                                                                  payUntilPhrase[0].BoundingBox.TopRight.X+150, // Random width
                                                                  payUntilPhrase[0].BoundingBox.TopRight.Y-20));

                    var payUntilTables = context.ExtractFirstTableByKey("PayUntil");
                    var payUntilTable = payUntilTables?.ElementAtOrDefault(0);
                }

                var itemsPhrase = MapHelper.FindPhrase(wordList, "Apmokestinama suma už laikotarpį (be PVM)");
                                   
                // The items region runs from the phrase's left edge to the full page width.
                // Vertically it spans from 50 units above the phrase top to 150 units below its
                // bottom.
                context.AddPagedMapEntry(page.Number, "ItemsTable", new PdfRectangle(itemsPhrase[0].BoundingBox.TopLeft.X,
                                                                                              itemsPhrase[0].BoundingBox.TopLeft.Y+50,
                                                                                              page.Width,
                                                                                              itemsPhrase[0].BoundingBox.BottomRight.Y-150));

                var itemsTables = context.ExtractFirstTableByKey("ItemsTable");
                var itemsTable = itemsTables?.ElementAtOrDefault(0);
            }
            
            return map;
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument();
                document.Type = ParsedPdfDocumentType.Tele2;

                // The InvoiceInfo table must contain at least one row, otherwise the document is
                // rejected as not matching the Tele2 layout.
                var billNumberExtractedTable = context.ExtractTablesPaged("InvoiceInfo", 1);
                var billNumberTable = billNumberExtractedTable?.ElementAtOrDefault(0);
                if (billNumberTable == null || billNumberTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice number area doesnt have sufficient information for this converter");
                }

                try
                {
                    // The lazy group captures the text between "Serija" and "Nr.", and the number
                    // comes from the next cell. For example, "Serija AB Nr." with "123" gives
                    // "AB123", joined with no separator. Any failure here is swallowed, leaving
                    // DocumentNumber unset.
                    var fullInvoiceMatch = Regex.Match(billNumberTable.Row(1).GetTextAt(0), @"Serija\s+(.+?)\s+Nr\.");
                    if (fullInvoiceMatch.Success)
                    {
                        var seriesPart = fullInvoiceMatch.Groups[1].Value;
                        var numberPart = billNumberTable.Row(1).GetTextAt(1);
                        document.DocumentNumber = seriesPart + numberPart;
                    }
                }
                catch
                {

                }

                // The SellerInfo table is only checked for presence here; its cells are read later
                // in ParseIssuer.
                var sellerTitleExtractedTable = context.ExtractTablesPaged("SellerInfo", 1);
                var sellerTitleTable = sellerTitleExtractedTable?.ElementAtOrDefault(0);
                if (sellerTitleTable == null || sellerTitleTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The seller info area doesnt have sufficient information for this converter");
                }

                // The issue date comes from row 2, column 1 of the InvoiceInfo table and uses the
                // yyyy-MM-dd format.
                document.DocumentDate = billNumberTable.Row(2).GetDateAt(1, "yyyy-MM-dd");

                var payUntilExtractedTable = context.ExtractTablesPaged("PayUntil", 1);
                var payUntilTable = payUntilExtractedTable?.ElementAtOrDefault(0);
                if (payUntilTable == null || payUntilTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice number area doesnt have sufficient information for this converter");
                }

                // The "Sumokėti iki " prefix is stripped so that only the yyyy-MM-dd date remains.
                // A missing row or cell passes null on through the null-conditional chain.
                document.PayUntil = TypeHelper.AsDate(payUntilTable.Row(1)?.GetTextAt(0)?.Replace("Sumokėti iki ", ""), "yyyy-MM-dd");

                var itemsExtractedTable = context.ExtractFirstTableByKey("ItemsTable");
                var itemsTable = itemsExtractedTable?.ElementAtOrDefault(0);
                if (itemsTable == null || itemsTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The ItemsTable area doesnt have sufficient information for this converter");
                }

                // The ItemsTable rows are read by fixed position: row 1 gives the total, row 4 the
                // tax, and row 7 the total with tax, each from column 1.
                document.Total = itemsTable.Row(1)?.GetDecimalAt(1, true);
                document.TotalTax = itemsTable.Row(4)?.GetDecimalAt(1, true);

                document.TotalWTax = itemsTable.Row(7)?.GetDecimalAt(1, true);

                return document;
            }
            catch (PdfConvertException)
            {
                // Conversion errors raised above are rethrown unchanged so that their specific
                // PdfParseError code reaches the caller.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, such as a row index outside the table, is wrapped as
                // InternalUnhandledException and keeps the original as the inner exception.
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, ex.Message, ex);
            }
        }

        

        private ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
                var sellerExtractedTable = context.ExtractTablesPaged("SellerInfo", 1);
                var sellerTable = sellerExtractedTable?.ElementAtOrDefault(0);
                if (sellerTable == null || sellerTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The seller info area doesnt have sufficient information for this converter");
                }

                // The seller title comes from the first cell of row 0. The company code and VAT
                // code come from column 1 of rows 1 and 2.
                return new ParsedCustomer()
                {
                    Title = sellerTable.Row(0).GetTextAt(0),
                    Code = sellerTable.Row(1).GetTextAt(1),
                    VatCode = sellerTable.Row(2).GetTextAt(1)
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
                var billNumberExtractedTable = context.ExtractTablesPaged("InvoiceInfo", 1);
                var billNumberTable = billNumberExtractedTable?.ElementAtOrDefault(0);
                if (billNumberTable == null || billNumberTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice number area doesnt have sufficient information for this converter");
                }

                // Only the recipient code is filled, taken from row 4, column 1 of the InvoiceInfo
                // table.
                return new ParsedCustomer()
                {
                    Code = billNumberTable.Row(4).GetTextAt(1)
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

        private void ParseDocumentItems(ParsedPdfDocument document, PdfConverterContext context)
        {
            // Every invoice becomes exactly two lines with quantity 1 each, and the taxed line
            // always gets a 21 percent rate regardless of what the PDF shows. Unlike the other
            // helpers, this method has no try block, so its non-conversion exceptions propagate
            // unwrapped.
            int quantity = 1;
            int vatPercent = 21;

            var itemsExtractedTable = context.ExtractFirstTableByKey("ItemsTable");
            var itemsTable = itemsExtractedTable?.ElementAtOrDefault(0);
            if (itemsTable == null || itemsTable.RowCount == 0)
            {
                throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The ItemsTable area doesnt have sufficient information for this converter");
            }

            // Rows 2, 3 and 4 of the same ItemsTable hold the untaxed amount, the taxed amount
            // before VAT and the VAT amount.
            var withVatTotal = itemsTable.Row(3)?.GetDecimalAt(1, true);
            var nonVatTotal = itemsTable.Row(2)?.GetDecimalAt(1, true);
            var vatTotal = itemsTable.Row(4)?.GetDecimalAt(1, true);

            // The untaxed line carries zero tax, so its total with tax equals its total.
            var nonVatItem = new ParsedDocumentItem()
            {
                Code = "tele2_non_vat",
                VatPercent = 0,
                TotalTax = 0,

                Quantity = quantity,
                Total = nonVatTotal,
                TotalWTax = nonVatTotal
            };

            document.Items.Add(nonVatItem);

            // TotalWTax adds the VAT to the taxed base, so 100 and 21 give 121. If either value is
            // null, the nullable sum is null.
            var withVatItem = new ParsedDocumentItem()
            {
                Code = "tele2_with_vat",
                VatPercent = vatPercent,
                TotalTax = vatTotal,

                Quantity = quantity,
                Total = withVatTotal,
                TotalWTax = vatTotal + withVatTotal,
            };

            document.Items.Add(withVatItem);
        }
    }
}
