/*
 * Reads rule-defined tables as rows of cell strings, either from an XML attachment embedded in the
 * PDF or from a rectangular page region using Tabula. Pages lists which page numbers a table
 * should be read from, and Read returns one page's rows, caching by table id and page so a
 * repeated read returns the same list object. For page regions, each rectangle edge comes from
 * Coordinate, which takes a fixed value, a page edge, or the position of a word found by a regex
 * anchor, then applies scale and offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using Tabula;
using Tabula.Extractors;

namespace PdfPigRuleParser.Parsing
{
    internal sealed class TableReader
    {
        private readonly PdfInput _input;
        private readonly List<Rules.TableRule> _definitions;
        private readonly Dictionary<string, List<List<string>>> _cache = new Dictionary<string, List<List<string>>>();
        public TableReader(PdfInput input, List<Rules.TableRule> definitions) { _input = input; _definitions = definitions; }
        public IEnumerable<int> Pages(string id)
        {
            // Single throws unless exactly one definition has this id. Embedded XML is always read
            // once as page 1, a fixed page yields just that page, and page 0 yields every page of
            // the input.
            Rules.TableRule definition = _definitions.Single(t => t.Id == id);
            if (definition.Algorithm == "embeddedXml") return new[] { 1 };
            if (definition.Page != 0) return new[] { definition.Page };
            return _input.Pages.Select(p => p.Number);
        }
        public List<List<string>> Read(string id, int? pageNumber = null)
        {
            Rules.TableRule definition = _definitions.Single(t => t.Id == id);
            // Without an explicit page, a definition page of 0 is read as page 1 here, unlike
            // Pages, which returns every page in that case.
            int number = pageNumber ?? (definition.Page == 0 ? 1 : definition.Page);
            string key = id + ":" + number;
            List<List<string>> cached;
            if (_cache.TryGetValue(key, out cached)) return cached;
            List<List<string>> result;
            if (definition.Algorithm == "embeddedXml")
            {
                byte[] bytes = _input.Attachment(definition.Attachment);
                if (bytes == null) throw new InvalidDataException("Missing PDF attachment: " + definition.Attachment);
                using (MemoryStream stream = new MemoryStream(bytes))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16 * 1024 * 1024 }))
                {
                    // Each element whose local name is DataTable and that has at least one child
                    // named in Columns becomes a row; cells follow Columns order, and a missing
                    // child gives a null cell. Namespaces are ignored because only local names are
                    // compared.
                    result = XDocument.Load(reader).Descendants().Where(e => e.Name.LocalName == definition.DataTable && e.Elements().Any(c => definition.Columns.Contains(c.Name.LocalName))).Select(e => definition.Columns.Select(column => e.Elements().FirstOrDefault(c => c.Name.LocalName == column)?.Value).ToList()).ToList();
                }
                _cache.Add(key, result);
                return result;
            }
            PdfPage page = _input.Pages.SingleOrDefault(p => p.Number == number);
            if (page == null) throw new InvalidDataException("Missing table page: " + number);
            PdfRectangle region = new PdfRectangle(Coordinate(definition.Left, page), Coordinate(definition.Bottom, page), Coordinate(definition.Right, page), Coordinate(definition.Top, page));
            // The source bytes are reopened with the password for every uncached page read.
            using (PdfDocument document = PdfDocument.Open(_input.SourceBytes, new ParsingOptions { Password = _input.Password, ClipPaths = true }))
            {
                PageArea area = ObjectExtractor.Extract(document, number).GetArea(region);
                // Only the first table found in the area is used; "spreadsheet" selects Tabula's
                // ruling-line algorithm, any other value the basic one. No table gives an empty
                // list.
                Table table = (definition.Algorithm == "spreadsheet" ? new SpreadsheetExtractionAlgorithm().Extract(area) : new BasicExtractionAlgorithm().Extract(area)).FirstOrDefault();
                result = table == null ? new List<List<string>>() : table.Rows.Select(row => row.Select(cell => cell.GetText()).ToList()).ToList();
            }
            _cache.Add(key, result);
            return result;
        }
        private static double Coordinate(Rules.CoordinateRule rule, PdfPage page)
        {
            // A fixed value takes precedence over both pattern and edge.
            if (rule.Value.HasValue) return rule.Value.Value * rule.Scale + rule.Offset;
            // Without a pattern, edge "right" uses the page width, "top" the page height, and any
            // other edge 0.
            if (rule.Pattern == null) return (rule.Edge == "right" ? page.Width : rule.Edge == "top" ? page.Height : 0) * rule.Scale + rule.Offset;
            var rows = new List<List<PdfWord>>();
            // Words are grouped into lines top-down: a word joins the first line whose first
            // word's bottom is within 1.5 units of its own.
            foreach (PdfWord word in page.Words.OrderByDescending(w => w.Bottom).ThenBy(w => w.Left))
            {
                var row = rows.FirstOrDefault(r => Math.Abs(r[0].Bottom - word.Bottom) <= 1.5);
                if (row == null) { row = new List<PdfWord>(); rows.Add(row); }
                row.Add(word);
            }
            var matches = new List<PdfWord>();
            foreach (var line in rows)
            {
                var text = new StringBuilder();
                var offsets = new List<KeyValuePair<int, PdfWord>>();
                foreach (PdfWord word in line.OrderBy(w => w.Left))
                {
                    if (text.Length > 0) text.Append(' ');
                    // Each word's start offset in the joined line text is recorded so a regex
                    // match can be mapped back to a word.
                    offsets.Add(new KeyValuePair<int, PdfWord>(text.Length, word));
                    text.Append(word.Text);
                }
                foreach (Match match in Rules.RuleJson.Regex(rule.Pattern).Matches(text.ToString()))
                    matches.Add(offsets.First(o => o.Key + o.Value.Text.Length > match.Index).Value);
            }
            // Match -1 picks the last match, counting across all lines from top to bottom.
            int index = rule.Match == -1 ? matches.Count - 1 : rule.Match;
            if (index < 0 || matches.Count <= index)
            {
                // The fallback is returned as is, without scale or offset.
                if (rule.Fallback.HasValue) return rule.Fallback.Value;
                throw new InvalidDataException("Table anchor not found: " + rule.Pattern);
            }
            PdfWord anchor = matches[index];
            // An anchor edge other than left, right or bottom uses the word's top.
            return (rule.Edge == "left" ? anchor.Left : rule.Edge == "right" ? anchor.Right : rule.Edge == "bottom" ? anchor.Bottom : anchor.Top) * rule.Scale + rule.Offset;
        }
    }
}
