/*
 * Console and string helpers for inspecting PdfPig words, Tabula tables and parsed customers.
 * Rectangles print as top-left then bottom-right corner with every coordinate rounded up, so
 * corners (9.2, 19.4) and (29.1, 4.3) give "10;20 30;5".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Tabula;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace PdfPigDocumentParser.Utils
{
    public class DebugUtils
    {
        public static void ConsoleWriteWords(bool printLocation, params Word[] words)
        {
            foreach (var word in words)
            {
                var pos = "";
                if (printLocation)
                {
                    pos = $"({PrintRectangle(word.BoundingBox)})";
                }

                Console.WriteLine($"* {word} {pos}");
            }
        }

        public static void ConsoleWriteTable(Table table)
        {
            foreach (var row in table.Rows)
            {
                // The row's span runs from the first cell whose Right is nonzero to the last such
                // cell; when the row has none, both are null and this prints "0;0 0;0".
                Console.WriteLine($"({PrintRowRectangle(row.FirstOrDefault(x => x.Right != 0)?.BoundingBox, row.LastOrDefault(x => x.Right != 0)?.BoundingBox)})");
                foreach (var cell in row)
                {
                    Console.Write($"{cell.GetText()} | ");
                }
             
                Console.WriteLine("CR");
            }
        }

        public static string PrintRectangle(PdfRectangle rectangle)
        {
            return $"{Math.Ceiling(rectangle.TopLeft.X)};{Math.Ceiling(rectangle.TopLeft.Y)} {Math.Ceiling(rectangle.BottomRight.X)};{Math.Ceiling(rectangle.BottomRight.Y)}";
        }

        public static string PrintRowRectangle(PdfRectangle? startRectangle, PdfRectangle? endRectangle)
        {
            return $"{Math.Ceiling(startRectangle?.TopLeft.X ?? 0)};{Math.Ceiling(startRectangle?.TopLeft.Y ?? 0)} {Math.Ceiling(endRectangle?.BottomRight.X ?? 0)};{Math.Ceiling(endRectangle?.BottomRight.Y ?? 0)}";
        }

        /// <summary>
        /// customer.ToString() comes first, then each AdditionalData entry, one per line.
        /// </summary>
        public static string PrintParsedCustomer(Models.ParsedCustomer customer)
        {
            var all = new List<string>();
            all.Add(customer.ToString());
            return string.Join(Environment.NewLine, all.Concat(customer.AdditionalData));
        }
    }
}
