/*
 * Checks the string extensions in TypeHelper that read amounts and dates.
 */
using System;
using PdfPigDocumentParser.Utils;
using Xunit;

namespace PdfPigParsers.Tests.DocumentParser
{
    public class TypeHelperTests
    {
        [Fact]
        public void AsDecimal_KeepsTheMinusSignOfACreditAmount()
        {
            // The separator is set on the type before any amount is read, so ',' is the decimal
            // mark and '.' groups thousands: "1.234,50" gives 1234.50.
            TypeHelper.SetCentSeparator(",");

            Assert.Equal(-1234.50m, "EUR -1.234,50".AsDecimal());
            Assert.Equal(-21.00m, "-21,00 EUR".AsDecimal(true));
            Assert.Equal(1234.50m, "EUR 1.234,50".AsDecimal());
        }

        [Fact]
        public void AsDate_ReadsADashedDateByDefault_AndALongSeptemberDate()
        {
            Assert.Equal(new DateTime(2024, 9, 15), "2024-09-15".AsDate());
            Assert.Equal(new DateTime(2024, 9, 15), "2024 m. rugsėjo 15 d.".AsDate("lt_long"));
            // The two month names share their first letters, so checking both shows the long
            // format tells them apart.
            Assert.Equal(new DateTime(2024, 8, 15), "2024 m. rugpjūčio 15 d.".AsDate("lt_long"));
        }
    }
}
