using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Tabula;
using UglyToad.PdfPig;

namespace PdfPigDocumentParser
{
    public static class PdfPigExtensions
    {
        public static Table GetTables(this PdfDocument document)
        {
            return null;
        }

        /// <summary>
        /// Renders every cell as " | text | ", with one line per row, so neighbouring cells show as
        /// "|  |" between them.
        /// </summary>
        public static string GetRawRowsText(this IReadOnlyList<IReadOnlyList<Cell>> list)
        {
            var rawRowText = "";
            foreach (var row in list)
            {
                foreach (var cell in row)
                {
                    rawRowText += " | " + cell.GetTextEx(false) + " | ";
                }

                rawRowText += Environment.NewLine;
            }

            return rawRowText;
        }

        /// <summary>
        /// Horizontal cells are detected by a bounding box wider than it is tall. Only these are
        /// reordered, because chunks in tall, vertical cells have no left-to-right reading order.
        /// </summary>
        public static string GetTextEx(this Cell cell, bool useLineReturns)
        {
            // Text chunks may be returned unordered, so here we order them left to right if the text is horizontal.
            if (cell.TextElements.Count == 0) return "";
            var sb = new StringBuilder();

            if (cell.BoundingBox.Width > cell.BoundingBox.Height)
            {
                // Sorts the cell's own element list in place, so the new order stays on the cell
                // after this call.
                cell.TextElements.Sort((a, b) => a.Left.CompareTo(b.Left));
            }

            foreach (var textElement in cell.TextElements)
            {
                sb.Append(textElement.GetText());
            }

            return sb.ToString().Trim();
        }

        public static decimal? GetDecimal(this Cell cell, bool useRegex = false)
        {
            return PdfPigDocumentParser.Utils.TypeHelper.AsDecimal(cell.GetText(), useRegex);
        }

        public static decimal? GetDecimal(this Cell cell, string pattern, int? group = null)
        {
            return PdfPigDocumentParser.Utils.TypeHelper.AsDecimal(cell.GetText(), pattern, group);
        }

        public static DateTime? GetDate(this Cell cell, string format = "yyyy-MM-dd")
        {
            return PdfPigDocumentParser.Utils.TypeHelper.AsDate(cell.GetText(), format);
        }

        /// <summary>
        /// Returns the first cell whose trimmed text is not empty. It returns null for a null row,
        /// an empty row or a row of blank cells.
        /// </summary>
        public static string GetFirstText(this IReadOnlyList<Cell> row)
        {
            if (row == null || !row.Any()) return null;
            foreach (var cell in row)
            {
                var text = cell.GetText()?.Trim();
                if (!string.IsNullOrEmpty(text)) return text;
            }

            return null;
        }

        /// <summary>
        /// An index out of range yields null. With a pattern, a non-matching text gives an empty
        /// string. A group number beyond the match's groups gives null. The text is trimmed, as
        /// Tabula keeps the space that parts a cell from the next one.
        /// </summary>
        public static string GetTextAt(this IReadOnlyList<Cell> row, int index, string pattern = null, int? group = null)
        {
            if (row == null || !row.Any()) return null;
            var text = row.ElementAtOrDefault(index)?.GetText()?.Trim();
            if (pattern == null || string.IsNullOrEmpty(text)) return text;
            var match = Regex.Match(text, pattern);
            return !group.HasValue ? match.Value : group < match.Groups.Count ? match.Groups[group.Value].Value : null;
        }

        /// <summary>
        /// An index out of range gives null. Otherwise the cell's text parse decides the result;
        /// with treatPercentDecimalAsDecimal a percent sign ("21 %") is dropped before it.
        /// </summary>
        public static decimal? GetDecimalAt(this IReadOnlyList<Cell> row, int index, bool useRegex = false, bool treatPercentDecimalAsDecimal = false)
        {
            if (row == null || !row.Any()) return null;
            var cell = row.ElementAtOrDefault(index);
            if (cell != null && treatPercentDecimalAsDecimal) return PdfPigDocumentParser.Utils.TypeHelper.AsDecimal(cell.GetText().Replace("%", ""), useRegex);
            return cell == null ? (decimal?)null : cell.GetDecimal(useRegex);
        }

        public static decimal? GetDecimalAt(this IReadOnlyList<Cell> row, int index, string pattern, int? group = null)
        {
            if (row == null || !row.Any()) return null;
            var cell = row.ElementAtOrDefault(index);
            return cell == null ? (decimal?)null : cell.GetDecimal(pattern, group);
        }

        public static DateTime? GetDateAt(this IReadOnlyList<Cell> row, int index, string format = "yyyy-MM-dd")
        {
            if (row == null || !row.Any()) return null;
            var cell = row.ElementAtOrDefault(index);
            return cell == null ? (DateTime?)null : cell.GetDate(format);
        }

        /// <summary>
        /// Returns null instead of throwing when the row index is out of range.
        /// </summary>
        public static IReadOnlyList<Cell> Row(this Table table, int index)
        {
            return table.Rows.ElementAtOrDefault(index);
        }
    }
}
