/*
 * Turns an invoice PDF into a ParsedPdfDocument in two stages. First it maps named rectangles on
 * each page, placing them relative to anchor words. Then it reads Tabula tables cut from those
 * rectangles. CanParse counts the layout as a match when the map builds without an exception.
 * Parse builds the map only if the context lacks one, then reads the header, issuer, recipient and
 * items, and finally serials from an optional following PDF. The map lives on the shared context,
 * so every read depends on BuildMap having run, and the serial step replaces that map with one for
 * the following document.
 */
using System;
using System.Collections.Generic;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models;
using PdfPigDocumentParser.Models.Exceptions;
using System.Linq;
using PdfPigDocumentParser.Utils;
using Tabula;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using Tabula.Extractors;

namespace PdfPigDocumentParser.Converters.Evlavia
{
    /// <summary>
    /// Implements IPdfDocumentConverter; the converter keeps no fields of its own, and all parsing
    /// state passes through the PdfConverterContext argument.
    /// </summary>
    public class UniversalMusicConverter : IPdfDocumentConverter
    {
        public ParsedPdfDocumentType AcceptedType => ParsedPdfDocumentType.UniversalMusic;
        public string FollowingFileExt => ".pdf";

        public bool CanParse(PdfConverterContext context)
        {
			// Checked before BuildMap because a document with no pages builds an empty map without
			// throwing, which would otherwise report a match.
			if (context.PdfDocument.NumberOfPages == 0)
				return false;
			try
            {
                // Any exception while mapping, for example from an anchor phrase that is absent,
                // means the layout doesn't fit; on success the map stays on the context and Parse
                // reuses it.
                BuildMap(context);
                return true;
            } catch (Exception)
            {
                return false;
            }
        }

        private void BuildMap(PdfConverterContext context)
        {
			// Words are filtered one by one with an exact, case-sensitive match, so every word of
			// each multi-word anchor used below (such as "Del. way:" or "Customer VAT Nr:") must
			// appear here or FindPhrase cannot assemble it.
			string[] phrases = { "Nummer:", "Date:", "Due", "TOTAL", "VAT", "%", "Customer", "Delivery", "Address", "Cont.", "no", "Del.", "way:", "Nr:", "Ralvibex", "no:", "Exempt", "supply", "of", "goods", "Estimate", "Page", "Exp", "Fee", "fee", "COD" };
			// The map is reset so regions from an earlier build on the same context don't
			// accumulate.
			context.PagedDocumentMap = new List<DocumentMapPage>();
            var isFirstPage = true;
			foreach (var page in context.PdfDocument.GetPages())
			{
                var matchedWords = new List<Word>();
				foreach (var word in page.GetWords())
				{
					if (phrases.Contains(word.Text))
                    {
                        matchedWords.Add(word);
                    }
				}

                // Header regions exist only on the first page; the items, totals and PayUntil
                // regions are added for every page.
                if (isFirstPage)
                {
                    isFirstPage = false;
                    var invoiceNumberStart = MapHelper.FindPhrase(matchedWords, "Nummer:", true);
                    var invoiceNumberEnd = MapHelper.FindPhrase(matchedWords, "Del. way:", true);
                    // Horizontally the region spans from the page centre plus 100 to 115 short of
                    // the right edge, e.g. 397.5 to 480 on a 595-wide page; vertically it runs
                    // from 20 above the bottom of "Nummer:" to 20 below the top of "Del. way:".
                    context.AddPagedMapEntry(page.Number, "InvoiceInfo", new PdfRectangle(page.Width / 2 + 100, invoiceNumberStart[0].BoundingBox.BottomRight.Y + 20, page.Width - 115, invoiceNumberEnd[0].BoundingBox.TopLeft.Y - 20));
                    var testTable = context.ExtractTablesPaged("InvoiceInfo", 1)?.FirstOrDefault();

                    var issuerStart = MapHelper.FindPhrase(matchedWords, "Ralvibex no:", true);
                    var issuerEnd = MapHelper.FindPhrase(matchedWords, "VAT no:", true);
                    // Fixed left edge of 100 to the page centre plus 100, starting 60 above the
                    // bottom of "Ralvibex no:"; ParseIssuer expects the title in row 0 and the VAT
                    // number in row 4 of this table.
                    context.AddPagedMapEntry(page.Number, "IssuerInfo", new PdfRectangle(100, issuerStart[0].BoundingBox.BottomRight.Y + 60, page.Width / 2 + 100, issuerEnd[0].BoundingBox.TopLeft.Y - 20));
                    testTable = context.ExtractTablesPaged("IssuerInfo", 1)?.FirstOrDefault();

                    var recipientStart = MapHelper.FindPhrase(matchedWords, "Customer Delivery Address", true);
                    var recipientEnd = MapHelper.FindPhrase(matchedWords, "Customer VAT Nr:", true);
                    // Spans from one third of the page width to the centre plus 100;
                    // ParseRecipient reads rows 1, 2 and 5 of it.
                    context.AddPagedMapEntry(page.Number, "RecipientInfo", new PdfRectangle(page.Width / 3, recipientStart[0].BoundingBox.BottomRight.Y + 20, page.Width / 2 + 100, recipientEnd[0].BoundingBox.TopLeft.Y - 20));
                    testTable = context.ExtractTablesPaged("RecipientInfo", 1)?.FirstOrDefault();
                }

                // "COD fee" is both the bottom of the items table and the top of the totals table,
                // so it must be found on every page.
                var itemsEnd = MapHelper.FindPhrase(matchedWords, "COD fee", true);
				var totalsEnd = MapHelper.FindPhrase(matchedWords, "Page", true);
				context.AddPagedMapEntry(page.Number, "TotalTable", new PdfRectangle(0, itemsEnd[0].BoundingBox.TopLeft.Y + 10, page.Width, totalsEnd[0].BoundingBox.TopLeft.Y));
				var totalTable = context.ExtractTablesPaged("TotalTable", 1)?.FirstOrDefault();

				// Items region starts 10 below the top of the "Cont. no" header word and ends at
				// the top of "COD fee".
				var itemsStart = MapHelper.FindPhrase(matchedWords, "Cont. no", true);
				context.AddPagedMapEntry(page.Number, "ItemsTable", new PdfRectangle(0, itemsStart[0].BoundingBox.TopLeft.Y - 10, page.Width, itemsEnd[0].BoundingBox.TopLeft.Y));
				var itemsTable = context.ExtractTablesPaged("ItemsTable", 1)?.FirstOrDefault();

				// Same anchors and rectangle as InvoiceInfo, but registered per page under its own
				// key; ParseDocument reads the due date from its row 4.
				var payUntilStart = MapHelper.FindPhrase(matchedWords, "Nummer:", true);
				var payUntilEnd = MapHelper.FindPhrase(matchedWords, "Del. way:", true);
				context.AddPagedMapEntry(page.Number, "PayUntil", new PdfRectangle(page.Width / 2 + 100, payUntilStart[0].BoundingBox.BottomRight.Y + 20, page.Width - 115, payUntilEnd[0].BoundingBox.TopLeft.Y - 20));
				var payUntil = context.ExtractTablesPaged("PayUntil", 1)?.FirstOrDefault();
			}
        }

        public ParsedPdfDocument Parse(PdfConverterContext context)
        {
            if (context.PdfDocument.NumberOfPages == 0)
                throw new PdfConvertException(PdfParseError.DocumentIsEmpty, "No pages found in the PdfDocument");
            // Reuses the map left by a successful CanParse instead of locating anchors twice.
            if (context.PagedDocumentMap == null)
                BuildMap(context);
            // Must come before any GetDecimalAt call in ParseDocument and ParseItems so amounts
            // are read with "." as the decimal separator.
            TypeHelper.SetCentSeparator(".");
            var document = ParseDocument(context);
            document.Issuer = ParseIssuer(context);
            document.Recipient = ParseRecipient(context);
            ParseItems(document, context);
            // Runs last because it replaces context.PagedDocumentMap, after which the main
            // document's regions are gone.
            ParseFollowingSerial(context, document);
            return document;
        }

        ParsedPdfDocument ParseDocument(PdfConverterContext context)
        {
            try
            {
                var document = new ParsedPdfDocument();
                document.Type = AcceptedType;
				var infoTable = context.ExtractTablesPaged("InvoiceInfo")?.FirstOrDefault();
				if (infoTable == null || infoTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                try
				{
					// A failure here is swallowed and leaves DocumentNumber unset; the label
					// removal needs the exact "Nummer: " text with one space, otherwise the whole
					// cell is kept.
					document.DocumentNumber = infoTable.Row(1)?.GetFirstText()?.Replace("Nummer: ", "");
                }
                catch (Exception) { }
				// If the "Date: " prefix isn't matched, the full cell text goes to AsDate with the
				// dd.MM.yyyy pattern.
				var dateString = infoTable.Row(2)?.GetFirstText()?.Replace("Date: ", "");
                document.DocumentDate = TypeHelper.AsDate(dateString, "dd.MM.yyyy");
                var table = context.ExtractTablesPaged("PayUntil")?.FirstOrDefault();
				// The lifted comparison is false for a null table, so a missing region just leaves
				// PayUntil unset.
				if (table?.RowCount > 0)
				{
                    var dueDateString = table.Row(4)?.GetFirstText()?.Replace("Due Date: ", "");
                    if (!string.IsNullOrEmpty(dueDateString))
                        document.PayUntil = TypeHelper.AsDate(dueDateString, "dd.MM.yyyy");
                }
                var footerTable = context.ExtractTablesPaged("TotalTable")?.FirstOrDefault();
                if (footerTable == null || footerTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The document info area doesnt have sufficient information for this converter");
                // Both totals come from row 1: column 6 is the net total and column 11 the total
                // with tax.
                document.Total = footerTable.Row(1).GetDecimalAt(6, false);
                document.TotalWTax = footerTable.Row(1).GetDecimalAt(11, false);
                var issuedByTable = context.ExtractTablesPaged("IssuedBy;")?.FirstOrDefault();
                if (issuedByTable?.RowCount > 0)
                {
                    document.IssuedBy = issuedByTable.Row(1).GetTextAt(1);
                }
                return document;
            } catch (PdfConvertException)
            {
                throw;
            } catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.InternalUnhandledException, e.Message, e);
            }
        }

        ParsedCustomer ParseIssuer(PdfConverterContext context)
        {
            try
            {
				var issuerTable = context.ExtractTablesPaged("IssuerInfo")?.FirstOrDefault();
				if (issuerTable == null || issuerTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The issuer info area doesnt have sufficient information for this converter");
                return new ParsedCustomer()
                {
					Title = issuerTable.Row(0).GetFirstText(),
					VatCode = issuerTable.Row(4).GetTextAt(1)?.Replace("VAT no: ", "")
                };
            } catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Unexpected errors here are reported as FailedToParseTheIssuer rather than as a
                // generic failure.
                throw new PdfConvertException(PdfParseError.FailedToParseTheIssuer, e.Message, e);
            }
        }

        ParsedCustomer ParseRecipient(PdfConverterContext context)
        {
            try
            {
				var recipientTable = context.ExtractTablesPaged("RecipientInfo")?.FirstOrDefault();
				if (recipientTable == null || recipientTable.RowCount == 0)
                    throw new PdfConvertException(PdfParseError.DocumentDoesntMatchTheType, "The recipient info area doesnt have sufficient information for this converter");
                return new ParsedCustomer()
				{
					Title = recipientTable.Row(1).GetFirstText(),
					VatCode = recipientTable.Row(5).GetFirstText()?.Replace("Customer VAT Nr: ", "")?.Trim(),
					Address = recipientTable.Row(2).GetFirstText()
				};
            } catch (PdfConvertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new PdfConvertException(PdfParseError.FailedToParseTheRecipient, e.Message, e);
            }
        }

		void ParseItems(ParsedPdfDocument document, PdfConverterContext context)
		{
			// Tabula's lattice-style spreadsheet extractor builds cells from ruling lines; one
			// instance is reused for every page.
			var sheetExtractor = new SpreadsheetExtractionAlgorithm();
			foreach (var page in context.PdfDocument.GetPages())
	        {
				var itemsTable = context.ExtractTablesPaged("ItemsTable", page.Number, algorithm: sheetExtractor)?.FirstOrDefault();
				// A page without item rows stops processing of all later pages, keeping items
				// already added and noting the reason in ParseData.
				if (itemsTable == null || itemsTable.RowCount == 0)
				{
					document.ParseData.Add("Failed to find any rows in a page");
					return;
				}
				for (int r = 0; r < itemsTable.Rows.Count; r++)
				{
					var row = itemsTable.Row(r);
					var item = new ParsedDocumentItem();
					item.Code = row.GetTextAt(4);
					// An empty code cell ends the current page's table, so any rows below it are
					// ignored.
					if (string.IsNullOrEmpty(item.Code))
						break;
					item.Title = row.GetTextAt(5);
					item.Quantity = row.GetDecimalAt(7, false);
					item.UnitPrice = row.GetDecimalAt(11, false);
					// Fallback for rows shifted one column left: if column 7 or 11 doesn't read as
					// a number, quantity, price, code and title come from columns 6, 10, 3 and 4
					// instead.
					if (!item.Quantity.HasValue || !item.UnitPrice.HasValue)
					{
						item.Quantity = row.GetDecimalAt(6, false);
						item.UnitPrice = row.GetDecimalAt(10, false);
						item.Code = row.GetTextAt(3);
						item.Title = row.GetTextAt(4);
					}
					// Spaces inside the code are removed, e.g. "AB 12" becomes "AB12".
					item.Code = item.Code?.Replace(" ", "");
					document.Items.Add(item);
				}
			}
        }

        void ParseFollowingSerial(PdfConverterContext context, ParsedPdfDocument document)
        {
            try
            {
                // A file path takes precedence over raw bytes; with neither set, nothing happens.
                if (context.FollowingFilePath != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (var pdf = PdfDocument.Open(context.FollowingFilePath, new ParsingOptions { ClipPaths = true }))
                    {
                        BuildFollowingSerialDocumentMap(context, pdf, document);
						ParseSerials(context, pdf, document);
                    }
                } else if (context.FollowingFileBytes != null)
                {
                    context.PagedDocumentMap = new List<DocumentMapPage>();
                    using (var pdf = PdfDocument.Open(context.FollowingFileBytes, new ParsingOptions { ClipPaths = true }))
                    {
                        BuildFollowingSerialDocumentMap(context, pdf, document);
						ParseSerials(context, pdf, document);
                    }
                }
            } catch (Exception)
            {
                document.ParseData.Add("Failed to parse the following document");
            }
        }

		void BuildFollowingSerialDocumentMap(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
				foreach (var page in pdf.GetPages())
				{
					string[] phrases = { "Packing", "List", "Exporter:", "No:", "PALLET", "TOTAL" };
					var matchedWords = new List<Word>();
					foreach (var word in page.GetWords())
					{
						if (phrases.Contains(word.Text))
						{
							matchedWords.Add(word);
						}
					}

					// Each page's region runs from the bottom of "PALLET No:" to the bottom of
					// "TOTAL", so both must be on every page.
					var tableStart = MapHelper.FindPhrase(matchedWords, "PALLET No:", true);
					var tableEnd = MapHelper.FindPhrase(matchedWords, "TOTAL", true);
					context.AddPagedMapEntry(page.Number, "FirstPageTable", new PdfRectangle(0, tableStart[0].BoundingBox.BottomRight.Y, page.Width, tableEnd[0].BoundingBox.BottomRight.Y));
					// Passing pdf makes the extraction read from the following document rather
					// than context.PdfDocument.
					var serialTable = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();
				}
            }
            catch (Exception)
            {
				// The note is recorded before rethrowing, so ParseData ends up with this message
				// plus the caller's.
				parsed.ParseData.Add("Failed to build the folowing document map");
                throw;
            }
        }

		void ParseSerials(PdfConverterContext context, PdfDocument pdf, ParsedPdfDocument parsed)
        {
            try
            {
				// The buffer is kept across pages, so a product that runs across a page break
				// keeps the part from the earlier page.
				var buffer = "";
				foreach (var page in pdf.GetPages())
				{
					// A page with no table ends the whole serial pass, keeping serials already
					// added.
					var firstPageTable = context.ExtractTablesPaged("FirstPageTable", page.Number, pdf)?.FirstOrDefault();
					if (firstPageTable == null || firstPageTable.RowCount == 0)
					{
						parsed.ParseData.Add("Failed to find any following document rows");
						return;
					}
					for (int r = 0; r < firstPageTable.Rows.Count; r++)
					{
						var row = firstPageTable.Row(r);
						var label = row.GetTextAt(0);
						var countValue = row.GetTextAt(1);
						var textValue = row.GetTextAt(2);
						// A row with only the text column is a continuation line and is appended
						// to the pending product text.
						if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(countValue) && !string.IsNullOrEmpty(textValue))
						{
							buffer += textValue;
						}
						// A row with a count closes the pending entry: its text is appended and
						// the buffer is split into product code and serials.
						if (!string.IsNullOrEmpty(countValue))
						{
							buffer += textValue;
							var snPosition = buffer.IndexOf("SN:");
							// The product code is the buffered text up to the character before
							// "SN:"; a buffer without "SN:" has no serials and is skipped.
							if (snPosition < 0)
							{
								buffer = "";
								continue;
							}
							// Math.Max keeps the length at zero when "SN:" starts the buffer; for
							// "Widget X SN: A1, B2)" the code becomes "Widget X".
							var productCode = buffer.Substring(0, Math.Max(snPosition - 1, 0))?.Replace("  ", " ")?.Trim();
							// Everything after "SN:" loses all ")" characters and spaces, then
							// splits on commas, so " A1, B2)" yields "A1" and "B2".
							var serials = buffer.Substring(snPosition + 3).Replace(")", "").Replace(" ", "").Split(',');
							foreach (var serial in serials)
							{
								// Each serial is paired with the same product code, so one product
								// can add several entries.
								parsed.UnknownSerials.Add(new KeyValuePair<string, string>(productCode, serial));
							}
							buffer = "";
						}
					}
				}
            }
            catch (Exception)
            {
				parsed.ParseData.Add("Failed to parse following document serials");
                throw;
            }
        }
	}
}
