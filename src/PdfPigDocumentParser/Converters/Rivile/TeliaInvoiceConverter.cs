/*
 * Turns one fixed-layout invoice PDF into a ParsedPdfDocument by reading text from rectangles
 * placed relative to anchor phrases on the first page. CanParse builds the map of named rectangles
 * and stores it on the context. A successful build counts as acceptance. Parse reuses that map, or
 * builds it if it is missing, then fills the header, issuer and recipient in that order. Last, it
 * adds one summary item copied from the totals, so the totals must be parsed before the items.
 * Each region is read through context.ExtractTables with the same key the map uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using PdfPigDocumentParser.Utils;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace PdfPigDocumentParser.Converters.Rivile
{
    /// <summary>
    /// Converter for a single document type; it handles layout only and does no rendering.
    /// </summary>
    public class TeliaInvoiceConverter : IPdfDocumentConverter
    { 

        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.Telia;

        public string FollowingFileExt => null;

        public bool CanParse(PdfConverterContext context)
        {
            // An empty document is rejected at once, before any map building is tried.
            if (context.PdfDocument.NumberOfPages == 0) return false;

            try
            {
                // The map is cached on the context, so a later Parse call skips rebuilding it.
                context.DocumentMap = BuildMap(context.PdfDocument, context);
                return true;
            }
            catch (Exception)
            {
                // Any exception thrown while building the map gives false instead of propagating,
                // so a document missing an anchor phrase is just not accepted.
                return false;
            }
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty,
                    "No pages found in the PdfDocument");

            // Covers callers that invoke Parse without CanParse first.
            if (context.DocumentMap == null)
                context.DocumentMap = BuildMap(context.PdfDocument, context);
            
            // Runs before any field is read, so the separator setting is in place for every value
            // read that follows.
            TypeHelper.SetCentSeparator(",");

            var pdfDocument = ParseDocument(context);

            pdfDocument.Issuer = ParseIssuer(context);
            pdfDocument.Recipient = ParseRecipient(context);
            ParseDocumentItems(context, pdfDocument);

            return pdfDocument;
        }

        /// <summary>
        /// Each rectangle is in PDF user space, where y grows upward. So subtracting from a Y value
        /// moves an edge down and adding moves it up. The rectangle arguments are left, bottom,
        /// right and top.
        /// </summary>
        private Dictionary<string, PdfRectangle> BuildMap(PdfDocument document, PdfConverterContext context)
        {
            // Only the single words that make up the anchor phrases are listed; phrase matching
            // then runs over this reduced word set.
            var terms = new[] { "Įmonės", "Serija", "Išrašymo", "data", "Visa", "suma", "žodžiais","Ið", "viso", "mokëti", "Telia", "Lietuva,", "AB,", "Delspinigiai", "PVM", "mokėtojo", "kodas", "Paslaugø", "gavëjo", "nr.", "Iðraðymo", "iki", "be" };
            var newMap = new Dictionary<string, PdfRectangle>();

            var isFirstPage = true;

            foreach (var page in document.GetPages().Take(1))
            {
                var targetWords = new List<Word>();
                foreach (var word in page.GetWords())
                {
                    // The match is exact and case-sensitive on the whole word text, so punctuation
                    // such as the trailing commas must match too.
                    if (terms.Contains(word.Text))
                        targetWords.Add(word);
                }

                if (isFirstPage)
                {
                    var seller = MapHelper.FindPhrase(targetWords, "Telia Lietuva, AB,");
                    var invoiceInfo = MapHelper.FindPhrase(targetWords, "Paslaugø gavëjo nr.");

                    // Seller region: starts at the phrase's first word, reaches 20 units below it
                    // and 150 units past that word's right edge.
                    newMap.Add("SellerInfo", new PdfRectangle(seller[0].BoundingBox.BottomLeft.X,
                                                                            seller[0].BoundingBox.BottomLeft.Y - 20,
                                                                            seller[0].BoundingBox.TopRight.X + 150,
                                                                            seller[0].BoundingBox.TopRight.Y));

                    // Buyer region: from 10 units left of the anchor to the page's right edge,
                    // spanning 40 units below the anchor up to its top.
                    newMap.Add("BuyerInfo", new PdfRectangle(invoiceInfo[0].BoundingBox.BottomLeft.X - 10,
                                                                                        invoiceInfo[0].BoundingBox.BottomLeft.Y - 40,
                                                                                        page.Width,
                                                                                        invoiceInfo[0].BoundingBox.TopRight.Y));

                    // Invoice header region lies above the anchor: its bottom is 10 units above
                    // the anchor's bottom and its top is 30 units above the anchor's top.
                    newMap.Add("InvoiceInfo", new PdfRectangle(invoiceInfo[0].BoundingBox.BottomLeft.X - 10,
                                                                                        invoiceInfo[0].BoundingBox.BottomLeft.Y +10,
                                                                                        page.Width,
                                                                                        invoiceInfo[0].BoundingBox.TopRight.Y + 30));



                    var paymentPhrase = MapHelper.FindPhrase(targetWords, "Ið viso mokëti iki");
                    // The right edge extends 80 units past the last word of the phrase, leaving
                    // room for the date printed after it.
                    newMap.Add("PayUntil", new PdfRectangle(paymentPhrase[0].BoundingBox.BottomLeft.X,
                                                paymentPhrase[0].BoundingBox.BottomLeft.Y - 10,
                                                paymentPhrase.Last().BoundingBox.TopRight.X + 80, 
                                                paymentPhrase[0].BoundingBox.TopRight.Y + 10));
                    if (context.DocumentMap != null)
                    {
                        var payDateArea = context.ExtractTables("PayUntil")?.ElementAtOrDefault(0);
                    }

                    var totalPhrase = MapHelper.FindPhrase(targetWords, "Ið viso be PVM");
                    // Totals region starts 200 units right of the phrase and runs from the
                    // phrase's top down to 30 units below its bottom, so it covers the amount
                    // lines underneath.
                    newMap.Add("InvoiceTotals", new PdfRectangle(totalPhrase[0].BoundingBox.TopLeft.X + 200,
                                                totalPhrase[0].BoundingBox.TopLeft.Y,
                                                page.Width, totalPhrase[0].BoundingBox.BottomRight.Y - 30));

                    if (context.DocumentMap != null)
                    {
                        var totalsAreaTable = context.ExtractTables("InvoiceTotals")?.ElementAtOrDefault(0);
                    }
                }


            }

            return newMap;
        }

        private ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var pdfDocument = new ParsedPdfDocument();
                pdfDocument.Type = ParsedPdfDocumentType.Telia;

                // Only the first table found in each region is used.
                var invoiceInfoArea = context.ExtractTables("InvoiceInfo")?.ElementAtOrDefault(0);

                if (invoiceInfoArea == null || invoiceInfoArea.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice number area doesnt have sufficient information for this converter");
                }


                try
                {
                    // Non-greedy capture of the series text between the series label and "nr." in
                    // cell 0. For example, "Serija XY nr." with cell 1 holding "123" gives the
                    // document number "XY123".
                    var numberMatch = Regex.Match(invoiceInfoArea.Row(0).GetTextAt(0), "Serija\\s+(.+?)\\s+nr\\.");
                    if (numberMatch.Success)
                    {
                        var series = numberMatch.Groups[1].Value;
                        var number = invoiceInfoArea.Row(0).GetTextAt(1);

                        pdfDocument.DocumentNumber = series + number;
                    }
                }
                catch
                {

                }
                // The issue date comes from row 1, cell 1, in year-month-day form.
                pdfDocument.DocumentDate = invoiceInfoArea.Row(1)?.GetDateAt(1, "yyyy-MM-dd");


                var paymentAreaTable = context.ExtractTables("PayUntil")?.ElementAtOrDefault(0);

                if (paymentAreaTable == null || paymentAreaTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice number area doesnt have sufficient information for this converter");
                }

                // Removing the label leaves just the date text. If the cell is missing, dateText
                // is null and DateTime.Parse throws; that exception is wrapped below.
                var dateText = paymentAreaTable.Row(0)?.GetTextAt(0)?.Replace("Ið viso mokëti iki ", "");
                pdfDocument.PayUntil = DateTime.Parse(dateText);

                var totalsAreaTable = context.ExtractTables("InvoiceTotals")?.ElementAtOrDefault(0);

                if (totalsAreaTable == null || totalsAreaTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The invoice totals area doesnt have sufficient information for this converter");
                }


                // The rows are read by position: row 0 is the amount without tax, row 1 the tax
                // and row 2 the amount with tax.
                pdfDocument.Total = totalsAreaTable.Row(0)?.GetDecimalAt(0);
                pdfDocument.TotalTax = totalsAreaTable.Row(1)?.GetDecimalAt(0);
                pdfDocument.TotalWTax = totalsAreaTable.Row(2)?.GetDecimalAt(0);

                // Derived rate: for Total 100 and TotalWTax 121, the result is (121/100 - 1) * 100
                // = 21.00. A null amount or a zero Total throws here and is reported as an
                // internal error.
                pdfDocument.TaxPercent = decimal.Round(((pdfDocument.TotalWTax.Value / pdfDocument.Total.Value) - 1) * 100, 2);

                return pdfDocument;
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
                var sellerTable = context.ExtractTables("SellerInfo")?.ElementAtOrDefault(0);

                if (sellerTable == null || sellerTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The seller info area doesnt have sufficient information for this converter");
                }

                // The issuer title is fixed; only the codes are read from the page.
                return new ParsedCustomer()
                {
                    Title = "Telia Lietuva, AB",
                    Code = sellerTable
                        .Row(1)
                        .GetTextAt(0, "(?:Ámonës kodas\\s*?)(.+)", 1)
                        ?.Split(',')
                        .FirstOrDefault()?.Trim(),
                    VatCode = sellerTable.Row(1).GetTextAt(0, "(?:PVM mokëtojo kodas\\s*?)(.+)", 1)?.Trim()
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
                // The buyer table is expected to have its labels in column 0 and its values in
                // column 1.
                var buyerTable = context.ExtractTables("BuyerInfo")?.ElementAtOrDefault(0);
                if (buyerTable == null || buyerTable.RowCount == 0)
                {
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The buyer info area doesnt have sufficient information for this converter");
                }

                return new ParsedCustomer()
                {
                    Code = buyerTable.Row(1).GetTextAt(1),
                    VatCode = buyerTable.Row(2).GetTextAt(1),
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

        /// <summary>
        /// Adds exactly one line item with a fixed code and title. It mirrors the document totals
        /// and tax rate, so it must run after ParseDocument has set them.
        /// </summary>
        private void ParseDocumentItems(PdfConverterContext context, ParsedPdfDocument pdfDocument)
        {
            var quantity = 1;

            pdfDocument.Items.Add(new ParsedDocumentItem()
            {
                Code = "telia_paslaugos",
                Title = "Telia paslaugos",
                Total = pdfDocument.Total,
                TotalTax = pdfDocument.TotalTax,
                TotalWTax = pdfDocument.TotalWTax,
                VatPercent = pdfDocument.TaxPercent,
                Quantity = quantity,
            });

        }
    }
}
