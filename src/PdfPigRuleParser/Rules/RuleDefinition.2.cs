using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace PdfPigRuleParser.Rules
{
    // Declarative tenant rule. Rules are data (JSON), checked by RuleJson.Validate before use.
    public sealed class RuleDefinition
    {
        /// <summary>
        /// Validate accepts only 1, so any other value makes the whole rule fail to load.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public string Id { get; set; }
        public string Name { get; set; }
        // Vertical tolerance in PDF points used to group items into one visual row.
        public double RowTolerance { get; set; } = 3;
        public bool RemoveDiacritics { get; set; }
        public bool RepairFontEncoding { get; set; }
        public List<DetectionRule> Detection { get; set; }
        public Dictionary<string, ValueRule> Fields { get; set; }
        public List<ItemRule> Items { get; set; }
        public List<TableRule> Tables { get; set; } = new List<TableRule>();
        public List<BalanceRule> Balances { get; set; } = new List<BalanceRule>();
        public FollowingDocumentRule FollowingDocument { get; set; }
        public ValidationRule Validation { get; set; }
    }

    public sealed class DetectionRule
    {
        public TextSelector Source { get; set; } = TextSelector.All();
        public string Pattern { get; set; }
        public bool Exclude { get; set; }
        /// <summary>
        /// Left at -1 unless set; the reading of -1 belongs to the detection code, not to this
        /// class.
        /// </summary>
        public int Page { get; set; } = -1;
    }

    public sealed class ValueRule
    {
        public string Op { get; set; }
        public TextSelector Source { get; set; } = TextSelector.All();
        public string Pattern { get; set; }
        public string Group { get; set; }
        /// <summary>
        /// Validate allows -1 or any non-negative index; anything below -1 is rejected.
        /// </summary>
        public int Match { get; set; }
        public string Field { get; set; }
        public object Value { get; set; }
        public string Replacement { get; set; }
        /// <summary>
        /// Validate accepts only ".", "," or "auto" here.
        /// </summary>
        public string DecimalSeparator { get; set; } = ".";
        public string DateCulture { get; set; } = "lt-LT";
        /// <summary>
        /// Validate rejects a null or empty array and any blank format string.
        /// </summary>
        public string[] DateFormats { get; set; } = { "yyyy-MM-dd", "yyyy.MM.dd", "yyyy/MM/dd" };
        public List<ValueRule> Args { get; set; } = new List<ValueRule>();
        // "cell", "tableText" and "blockText" read from the table named by Table.
        public string Table { get; set; }
        public int? Page { get; set; }
        public int? TakeRows { get; set; }
        public string ColumnPattern { get; set; }
        public int? Row { get; set; }
        /// <summary>
        /// -1 is the smallest value Validate accepts for cell, tableText and blockText.
        /// </summary>
        public int Column { get; set; } = -1;
        public string ColumnName { get; set; }
        public bool SplitRows { get; set; }
        public bool SplitTexts { get; set; }
        public int? Roles { get; set; }
        public bool Optional { get; set; }
        public string RowPattern { get; set; }
    }

    public sealed class ItemRule
    {
        /// <summary>
        /// The negative lookahead drops rows mentioning totals, tax or shipping, so summary lines
        /// are not read as items.
        /// </summary>
        public TextSelector Source { get; set; } = new TextSelector { AnchorPattern = "(?i)^(?!.*(Total|TVM|Tax|Taxes|Incl\\.|Excl\\.|Sum|Totaal|BTW:|Btw:|Verzendkosten))" };
        /// <summary>
        /// Validate rejects an item pattern that matches empty text, so this default requires a
        /// leading number.
        /// </summary>
        public string Pattern { get; set; } = "^(?<Index>\\d+[\\.,]?)\\s*";
        public Dictionary<string, ValueRule> Fields { get; set; }
        public string Table { get; set; }
        public int StartRow { get; set; } = 1;
        public int EndRows { get; set; } = 0;
        public int? TakeRows { get; set; }
        public string StopPattern { get; set; }
        public string BlockStartPattern { get; set; }
        /// <summary>
        /// Only matters when BlockStartPattern is set; that in turn needs Table and no WholeText.
        /// </summary>
        public int BlockOffset { get; set; } = -1;
        public string BlockRowMergeType { get; set; } = "LineMerge";
        public double BlockLineTolerance { get; set; } = 4.5;
        public int RequireAdjacentTable { get; set; } = -1;
        public bool WholeText { get; set; }
        public bool ExclusionZone { get; set; }
        /// <summary>
        /// Following-document items must set this to false, or ValidateFollowing rejects them.
        /// </summary>
        public bool SkipZeroTotal { get; set; } = true;
        public List<string> MergeNegativeFields { get; set; } = new List<string>();
    }

    public sealed class TableRule
    {
        public string Id { get; set; }
        /// <summary>
        /// Zero-based here, while ValueRule.Page must be at least 1 when it is set.
        /// </summary>
        public int Page { get; set; } = 0;
        /// <summary>
        /// Validate accepts only "basic", "spreadsheet" or "embeddedXml".
        /// </summary>
        public string Algorithm { get; set; } = "basic";
        /// <summary>
        /// The four defaults give ratios spanning the whole page, from 0 to 1 on each axis.
        /// </summary>
        public CoordinateRule Left { get; set; } = CoordinateRule.Ratio("left", 0);
        public CoordinateRule Bottom { get; set; } = CoordinateRule.Ratio("bottom", 0);
        public CoordinateRule Right { get; set; } = CoordinateRule.Ratio("right", 1);
        public CoordinateRule Top { get; set; } = CoordinateRule.Ratio("top", 1);
        public string Attachment { get; set; }
        public string DataTable { get; set; }
        /// <summary>
        /// Needed only for embeddedXml tables: it must be non-empty, hold at most 100 unique names
        /// and contain no blanks.
        /// </summary>
        public List<string> Columns { get; set; }
    }

    public sealed class CoordinateRule
    {
        public string Edge { get; set; }
        public double? Value { get; set; }
        public string Pattern { get; set; }
        public int Match { get; set; } = 0;
        public double Offset { get; set; } = 0;
        public double Scale { get; set; } = 1;
        public double? Fallback { get; set; }
        public static CoordinateRule Ratio(string edge, double value)
        {
            return new CoordinateRule { Edge = edge, Value = value };
        }
    }

    public sealed class BalanceRule
    {
        public string DocumentField { get; set; }
        public string ItemField { get; set; }
        public string BaseField { get; set; }
        public string TotalField { get; set; }
        /// <summary>
        /// Validate limits this to 0..1; all three item fields must be distinct numeric item
        /// fields.
        /// </summary>
        public decimal MaxDifference { get; set; } = 0.01m;
    }

    public sealed class FollowingDocumentRule
    {
        public TextSelector Source { get; set; } = TextSelector.All();
        public List<DetectionRule> Detection { get; set; }
        public double RowTolerance { get; set; } = 3;
        public bool RemoveDiacritics { get; set; }
        public bool RepairFontEncoding { get; set; }
        // Columns identifying this document's item lines: Code, Barcode and/or Index.
        public List<string> MatchBy { get; set; }
        // Only the DocumentNumber reference to the source invoice.
        public Dictionary<string, ValueRule> Fields { get; set; }
        public List<TableRule> Tables { get; set; } = new List<TableRule>();
        public List<ItemRule> Items { get; set; }
    }

    public sealed class ValidationRule
    {
        public List<string> Required { get; set; }
        /// <summary>
        /// Validate limits this to 0..1.
        /// </summary>
        public decimal Tolerance { get; set; } = 0.01m;
    }
}
