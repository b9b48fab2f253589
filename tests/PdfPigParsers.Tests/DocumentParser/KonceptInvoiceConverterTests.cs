/*
 * Tests the converter for an invoice layout whose item table runs over two pages, paired with a
 * separate serial-number list. Invoice builds both pages with a repeated table header, items whose
 * title and code run over extra rows, and a totals block on the last page. SerialList builds the
 * list with or without a page footer. The theory parses both documents from files or from bytes,
 * then checks header, parties and items. It also checks that serials are matched by item code and
 * that unmatched ones are kept aside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfPigDocumentParser;
using PdfPigDocumentParser.Enums;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class KonceptInvoiceConverterTests
    {
        /// <summary>
        /// Item columns: position, a numeric code cell, title, quantity with unit, a further
        /// numeric cell, VAT percent, unit price and total.
        /// </summary>
        private static readonly float[] ItemXs = { 30, 45, 110, 290, 340, 390, 430, 500 };
        /// <summary>
        /// Totals columns. The rows under "Termin:" and "Waluta" hold the due date and currency,
        /// and "Razem (Total):" holds net, VAT and gross.
        /// </summary>
        private static readonly float[] TotalXs = { 30, 120, 190, 250, 300, 360, 430, 500 };

        /// <summary>Two pages: items 1 and 2 on the first, item 3 and the totals on the second.</summary>
        private static TestPdf Invoice()
        {
            // Item 1's title is split across rows with no space, "Monitor Full H" + "D 24" giving
            // "Monitor Full HD 24". The row "MON-24 / 5901234567890" supplies the item code and
            // barcode, so the expected code is MON-24 and not the numeric cell 8528.
            return new TestPdf()
                .Lines(30, 800, "Sprzedawca (Seller):", "KONCEPT - L SPÓŁKA AKCYJNA", "ul. Prosta 1, 00-001 Warszawa", "Tel. +48 22 100 20 30", "BDO 000123456", "biuro@koncept.pl")
                .Lines(350, 800, "Faktura/INVOICE", "FV/2024/0315", "Oryginał")
                .Text(350, 764, "Data wystawienia:").Text(470, 764, "05.03.2024")
                .Lines(30, 710, "Nabywca (Buyer):", "ACME Sp. z o.o.", "ul. Długa 5", "00-950 Warszawa", "NIP: 5250001111")
                .Text(30, 630, "Lp.").Text(110, 630, "Nr Katalogowy, Nazwa")
                .Text(30, 618, "(Pos.)").Text(110, 618, "P/N, Kod")
                .Row(ItemXs, 600, "1", "8528", "Monitor Full H", "2 szt.", "0", "23", "100,00", "200,00")
                .Row(ItemXs, 588, "", "", "D 24")
                .Row(ItemXs, 576, "", "", "MON-24 / 5901234567890")
                .Row(ItemXs, 560, "2", "8471", "Klawiatura", "3 szt.", "0", "23", "50,00", "150,00")
                .Row(ItemXs, 548, "", "", "KB-01 / 5901234567891")
                .Text(30, 60, "Strona (Page): 1/2")
                .NewPage()
                .Text(30, 800, "Lp.").Text(110, 800, "Nr Katalogowy, Nazwa")
                .Text(30, 788, "(Pos.)").Text(110, 788, "P/N, Kod")
                .Row(ItemXs, 770, "3", "8471", "Mysz", "1 szt.", "0", "23", "50,00", "50,00")
                .Row(ItemXs, 758, "", "", "MS-02 / 5901234567892")
                .Row(TotalXs, 700, "Forma płatności", "Przelew", "Bank", "", "Stawka", "Netto", "VAT", "Brutto")
                .Row(TotalXs, 688, "Termin:", "", "", "Waluta")
                .Row(TotalXs, 676, "19.03.2024", "", "", "PLN", "23", "400,00", "92,00", "492,00")
                .Row(TotalXs, 664, "Razem (Total):", "", "", "", "", "400,00", "92,00", "492,00")
                .Text(30, 60, "Strona (Page): 2/2");
        }

        /// <summary>
        /// Serial list columns: number within a code group, EAN, a label cell and the serial
        /// itself.
        /// </summary>
        private static readonly float[] SerialXs = { 30, 200, 330, 430 };

        /// <summary>Without the "Page:" footer the table reaches down to a fixed bottom.</summary>
        private static TestPdf SerialList(bool footer)
        {
            // Each one-cell row names an item code, and the numbered rows below it carry that
            // code's serials. XX-99 matches no invoice item.
            var list = new TestPdf()
                .Text(30, 815, "KONCEPT - L SPÓŁKA AKCYJNA").Text(30, 800, "Serial number list")
                .Row(SerialXs, 700, "SN type", "EAN")
                .Row(SerialXs, 685, "MON-24")
                .Row(SerialXs, 673, "1", "5901234567890", "Serial number 1", "SN-M1")
                .Row(SerialXs, 661, "2", "5901234567890", "Serial number 1", "SN-M2")
                .Row(SerialXs, 649, "KB-01")
                .Row(SerialXs, 637, "1", "5901234567891", "Serial number 1", "SN-K1")
                .Row(SerialXs, 625, "XX-99")
                .Row(SerialXs, 613, "1", "5900000000000", "Serial number 1", "SN-X1");
            return footer ? list.Text(30, 60, "Page: 1/1") : list;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Parse_ItemsOverTwoPages_TakeSerialsFromFollowingPdf(bool fromPaths)
        {
            // The file-path case gets the list with its "Page:" footer and the bytes case gets it
            // without one. Running both therefore covers both ways the list table can end.
            using var parser = fromPaths
                ? new PdfDocumentParser(Invoice().Save(), SerialList(true).Save(), null)
                : new PdfDocumentParser(Invoice().Bytes(), SerialList(false).Bytes());

            Assert.Equal(ParsedPdfDocumentType.KonceptInvoice, parser.GetConverterType());
            var document = parser.Parse();

            Assert.Equal("FV/2024/0315", document.DocumentNumber);
            Assert.Equal(new DateTime(2024, 3, 5), document.DocumentDate);
            Assert.Equal(new DateTime(2024, 3, 19), document.PayUntil);
            Assert.Equal("PLN", document.Currency);
            // 400 is 200 + 150 + 50 across both pages; 92 is 23 % of it, and 492 is the sum of the
            // two.
            Assert.Equal((400m, 92m, 492m), (document.Total, document.TotalTax, document.TotalWTax));
            Assert.Equal(("KONCEPT - L SPÓŁKA AKCYJNA", "biuro@koncept.pl"), (document.Issuer.Title, document.Issuer.Email));
            // The recipient code is the digits after "NIP: ", and the address joins the two lines
            // under the title with a space.
            Assert.Equal(("ACME Sp. z o.o.", "5250001111", "ul. Długa 5 00-950 Warszawa"), (document.Recipient.Title, document.Recipient.Code, document.Recipient.Address));
            // Codes come from the "code / barcode" continuation rows, not from the numeric second
            // column.
            Assert.Equal(new[] { "MON-24", "KB-01", "MS-02" }, document.Items.Select(x => x.Code));
            var monitor = document.Items[0];
            // The unit "szt." is split off the quantity cell "2 szt.", leaving 2 as the quantity.
            Assert.Equal(("Monitor Full HD 24", "5901234567890", 2m, "szt.", 23m, 100m, 200m), (monitor.Title, monitor.Barcode, monitor.Quantity, monitor.Unit, monitor.VatPercent, monitor.UnitPrice, monitor.Total));
            // The third item comes from the second page and keeps its printed position, 3.
            Assert.Equal((3, 1m, 50m), (document.Items[2].Index, document.Items[2].Quantity, document.Items[2].Total));
            Assert.Equal(new[] { "SN-M1", "SN-M2" }, monitor.SerialNumbers);
            Assert.Equal(new[] { "SN-K1" }, document.Items[1].SerialNumbers);
            // A serial whose code matches no item is kept here as a code and serial pair instead
            // of going on an item.
            Assert.Equal(new[] { new KeyValuePair<string, string>("XX-99", "SN-X1") }, document.UnknownSerials);
        }
    }
}
