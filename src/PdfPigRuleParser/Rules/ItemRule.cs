/*
 * Settings that combine a pattern, a text selector, row limits, block start and stop patterns and
 * a map of named ValueRule entries; the collections and the selector start as empty objects rather
 * than null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PdfPigRuleParser.Rules
{
    public sealed partial class ItemRule
    {
        public string Pattern { get; set; }
        public TextSelector Source { get; set; } = new TextSelector();
        public List<string> MergeNegativeFields { get; set; } = new List<string>();
        public bool WholeText { get; set; }
        public bool SkipZeroTotal { get; set; }
        public string Table { get; set; }
        public int StartRow { get; set; }
        public int EndRows { get; set; }
        /// <summary>
        /// Nullable, unlike StartRow and EndRows, so an unset row count stays distinct from zero.
        /// </summary>
        public int? TakeRows { get; set; }
        public string BlockStartPattern { get; set; }
        public string StopPattern { get; set; }
        public bool SerialsMustMatchQuantity { get; set; }
        public Dictionary<string, ValueRule> Fields { get; set; } = new Dictionary<string, ValueRule>();
    }
}
