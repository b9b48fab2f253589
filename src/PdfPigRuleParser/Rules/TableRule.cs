/*
 * Describes one table region: an id, a page that defaults to 1, four CoordinateRule edges that
 * stay null until set, an algorithm name defaulting to "basic", and a list of column names.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PdfPigRuleParser.Rules
{
    public sealed class TableRule
    {
        public string Id { get; set; }
        public int Page { get; set; } = 1;
        public CoordinateRule Left { get; set; }
        public CoordinateRule Bottom { get; set; }
        public CoordinateRule Right { get; set; }
        public CoordinateRule Top { get; set; }
        public string Algorithm { get; set; } = "basic";
        public List<string> Columns { get; set; } = new List<string>();
        public string Attachment { get; set; }
        public string DataTable { get; set; }
    }
}
