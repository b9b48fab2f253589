/*
 * Settings for one value: a literal, a field name, a pattern, or a table cell found by row, column
 * or patterns, plus number and date parsing options. Nested Args hold further ValueRule objects,
 * so rules can form a tree, and Op defaults to "extract".
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PdfPigRuleParser.Rules
{
    public sealed partial class ValueRule
    {
        public string Value { get; set; }
        public string Field { get; set; }
        public string Pattern { get; set; }
        public int Match { get; set; }
        public string Op { get; set; } = "extract";
        /// <summary>
        /// Starts as an empty list, not null, so nested rules can be enumerated without a null
        /// check.
        /// </summary>
        public List<ValueRule> Args { get; set; } = new List<ValueRule>();
        public TextSelector Source { get; set; } = new TextSelector();
        /// <summary>
        /// Stored as text with a default of "1", unlike the integer Match.
        /// </summary>
        public string Group { get; set; } = "1";
        public string Replacement { get; set; }
        public string Separator { get; set; } = "";
        public string Table { get; set; }
        public int? Row { get; set; }
        public int? Page { get; set; }
        public int Column { get; set; }
        public int RowOffset { get; set; }
        public string RowPattern { get; set; }
        public string ColumnPattern { get; set; }
        public string ColumnName { get; set; }
        public bool LastColumn { get; set; }
        public int? TakeRows { get; set; }
        public string DecimalSeparator { get; set; } = ".";
        public string[] DateFormats { get; set; } = new[] { "yyyy-MM-dd", "yyyy.MM.dd", "dd.MM.yyyy" };
        public string DateCulture { get; set; } = "";
    }
}
