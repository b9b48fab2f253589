/*
 * Applies JSON-defined extraction rules to PDF text and tables and builds a JSON document with an
 * Items array. Matches and Detect decide which rule fits a PDF. Parse and ExtractFollowing hand
 * the chosen rule to a private Execution object. Execution first scans item rows and evaluates
 * item fields for each regex match, then resolves document-level fields, applies rounding balances
 * and, for invoices, checks totals. Field values come from a recursive ValueRule expression tree.
 * Execution's item cursor fields are shared between ParseItems and Evaluate, so row-relative
 * operations only work while items are being parsed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfPigRuleParser.Rules;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace PdfPigRuleParser.Parsing
{
    public sealed class RuleEngine
    {
        /// <summary>
        /// Every detection condition must hold, so an empty Detection list accepts any input. A
        /// condition's raw result is whether the named attachment exists, or otherwise whether its
        /// pattern matches the selected text. Comparing that result with Exclude inverts it for
        /// exclusion conditions: a matching pattern with Exclude=true gives true != true, which is
        /// false, and the rule is rejected. When RepairFontEncoding is set, the text is read from
        /// input.ForLearning() instead.
        /// </summary>
        public bool Matches(RuleDefinition rule, PdfInput input)
        {
            if (rule.RepairFontEncoding)
            {
                input = input.ForLearning();
            }
            return rule.Detection.All(d => (d.Attachment != null ? input.Attachment(d.Attachment) != null
                    : RuleJson.Regex(d.Pattern).IsMatch(input.Text(d.Source, rule.RowTolerance, rule.RemoveDiacritics))) != d.Exclude);
        }

        /// <summary>
        /// Every rule is tested and the matches are sorted by descending Priority; none matching
        /// gives null. For example, matches with priorities 5 and 3 return the priority-5 rule,
        /// while 5, 5 and 3 throw with the two tied rule ids.
        /// </summary>
        public RuleDefinition Detect(IEnumerable<RuleDefinition> rules, PdfInput input)
        {
            var matches = rules.Where(r => Matches(r, input)).OrderByDescending(r => r.Priority).ToList();
            if (matches.Count == 0) return null;
            // matches[0] holds the highest priority after the descending sort, so this keeps every
            // rule tied for the top.
            var best = matches.Where(r => r.Priority == matches[0].Priority).ToList();
            if (best.Count > 1) throw new InvalidDataException("PDF atitinka kelias vienodo prioriteto taisykles: " + string.Join(", ", best.Select(r => r.Id)) + ". Patikslinkite atpažinimo sąlygas.");
            return best[0];
        }

        public ParseResult Parse(RuleDefinition rule, PdfInput input)
        {
            return Parse(rule, input, null);
        }

        /// <summary>
        /// Validates the rule and re-checks detection, so a rule not picked by Detect still fails
        /// with a per-condition diagnostic instead of producing partial data. The following
        /// document, when one is given, is parsed after the main run and receives the finished main
        /// document as context.
        /// </summary>
        public ParseResult Parse(RuleDefinition rule, PdfInput input, PdfInput followingInput)
        {
            RuleJson.Validate(rule);
            if (rule.RepairFontEncoding)
            {
                input = input.ForLearning();
            }
            if (!Matches(rule, input))
            {
                // Re-runs the same test Matches uses for each condition and keeps a message only
                // for the conditions that failed. The selected text is JSON-quoted and cut to its
                // first 350 characters so the exception stays readable. The sequence is lazy, so
                // it is evaluated inside string.Join.
                var failures = rule.Detection.Select((condition, index) =>
                {
                    string selectedText = input.Text(condition.Source, rule.RowTolerance, rule.RemoveDiacritics);
                    bool actual = condition.Attachment != null ? input.Attachment(condition.Attachment) != null : RuleJson.Regex(condition.Pattern).IsMatch(selectedText);
                    if (actual != condition.Exclude) return null;
                    return "Condition " + (index + 1) + ": pattern=" + JsonConvert.SerializeObject(condition.Pattern)
                        + ", exclude=" + condition.Exclude + ", actual selected text="
                        + JsonConvert.SerializeObject(selectedText.Length > 350 ? selectedText.Substring(0, 350) : selectedText);
                }).Where(message => message != null);
                throw new InvalidDataException("PDF neatitinka taisykles atpazinimo salygu: " + rule.Id + ". " + string.Join("; ", failures));
            }
            var result = new Execution(rule, input).Run();
            if (followingInput != null)
            {
                result.FollowingDocument = new FollowingDocumentParser().Apply(rule.FollowingDocument, followingInput, result.Document);
            }
            return result;
        }

        /// <summary>
        /// A following-document rule is turned into an ordinary RuleDefinition and run with
        /// invoice=false. That skips automatic Index numbering and final validation, and only the
        /// JSON document is returned.
        /// </summary>
        internal JObject ExtractFollowing(FollowingDocumentRule following, PdfInput input)
        {
            RuleJson.ValidateFollowing(following);
            if (following.RepairFontEncoding)
            {
                input = input.ForLearning();
            }
            return new Execution(RuleJson.FollowingExtraction(following), input, false).Run().Document;
        }

        /// <summary>
        /// Holds all state for one parse. _document and _items only accumulate, so each run needs a
        /// new instance.
        /// </summary>
        private sealed class Execution
        {
            private readonly RuleDefinition _rule;
            private readonly PdfInput _input;
            private readonly JObject _document = new JObject();
            private readonly JArray _items = new JArray();
            /// <summary>
            /// Keys of the fields currently being evaluated. The "document:" and "item:" prefixes
            /// let the same name be resolved at both levels without a false cycle report.
            /// </summary>
            private readonly HashSet<string> _resolving = new HashSet<string>();
            /// <summary>
            /// Stays false during item parsing and becomes true before document fields are
            /// resolved. firstItem, singleItemValue and sumItems check it.
            /// </summary>
            private bool _itemsComplete;
            /// <summary>
            /// Rows of the item rule in progress. Run sets it to null afterwards, which makes
            /// rowText and itemText throw for document-level fields.
            /// </summary>
            private List<TextRow> _itemRows;
            private int _itemRow;
            private string _itemTable;
            /// <summary>
            /// Mirrors _itemRow so the cell and blockText operations know the current table row.
            /// </summary>
            private int _tableRow;
            private int? _itemTablePage;
            /// <summary>
            /// Exclusive end row of the current item block. Without BlockStartPattern it is just
            /// the next row.
            /// </summary>
            private int _blockEnd;
            private readonly TableReader _tables;
            /// <summary>
            /// False only for following-document extraction.
            /// </summary>
            private readonly bool _invoice;
            public Execution(RuleDefinition rule, PdfInput input, bool invoice = true)
            {
                _rule = rule; _input = input;
                _invoice = invoice;
                _tables = new TableReader(input, rule.Tables);
            }
            /// <summary>
            /// Each item rule without a table runs once over its text selection, and each
            /// table-based rule runs once per page the table reader reports. Document fields are
            /// then resolved in dictionary order. Resolve recursion handles dependencies between
            /// them whatever the order.
            /// </summary>
            public ParseResult Run()
            {
                foreach (var itemRule in _rule.Items)
                {
                    if (itemRule.Table == null)
                    {
                        ParseItems(itemRule, null);
                    }
                    else foreach (var page in _tables.Pages(itemRule.Table)) ParseItems(itemRule, page);
                }
                // Clears the item cursor so document-level operations do not use a stale row,
                // table or page.
                _itemRows = null; _itemTable = null; _itemTablePage = null; _itemsComplete = true;
                foreach (var field in _rule.Fields.Keys) Resolve(field, _rule.Fields, _document, null);
                // Spreads a small rounding difference onto the last item. For example, a document
                // amount of 100.00 and items of 33.33 × 3 give delta 0.01. If MaxDifference is at
                // least 0.01, the last item becomes 33.34, and when it has a BaseField, TotalField
                // is recomputed as base plus the adjusted amount. The balance is skipped when
                // there are no items or the document amount is null, and it throws when any item
                // amount is missing.
                foreach (var balance in _rule.Balances)
                {
                    if (_items.Count == 0 || _document[balance.DocumentField] == null || _document[balance.DocumentField].Type == JTokenType.Null) continue;
                    if (_items.Any(i => i[balance.ItemField] == null || i[balance.ItemField].Type == JTokenType.Null))
                        throw new InvalidDataException("Cannot balance missing item amounts.");
                    decimal delta = (decimal)_document[balance.DocumentField] - _items.Sum(i => (decimal)i[balance.ItemField]);
                    if (Math.Abs(delta) > balance.MaxDifference) throw new InvalidDataException("Item rounding adjustment exceeds its limit.");
                    if (delta == 0) continue;
                    var last = _items.Last;
                    last[balance.ItemField] = (decimal)last[balance.ItemField] + delta;
                    if (last[balance.BaseField] != null && last[balance.BaseField].Type != JTokenType.Null)
                        last[balance.TotalField] = (decimal)last[balance.BaseField] + (decimal)last[balance.ItemField];
                }
                // Assigned after balancing so that the adjusted item amounts are the ones stored.
                _document["Items"] = _items;
                if (_invoice)
                {
                    ValidateResult();
                }
                return new ParseResult { RuleId = _rule.Id, RuleName = _rule.Name, Document = _document };
            }
            /// <summary>
            /// Rows come either from the text selection or from the table matrix. For a table, each
            /// row becomes a TextRow whose cells are joined by tabs, with Y equal to the row index
            /// and Page defaulting to 1. StartRow and EndRows trim only table rows, TakeRows caps
            /// the range, and StopPattern ends it at the first matching row. For example, 20 table
            /// rows with StartRow 2, EndRows 3 and TakeRows 10 give the range 2..11, and a stop
            /// match on row 7 shortens it to 2..6.
            /// </summary>
            private void ParseItems(ItemRule itemRule, int? page)
            {
                _itemTable = itemRule.Table; _itemTablePage = page;
                var matrix = itemRule.Table == null ? null : _tables.Read(itemRule.Table, page);
                _itemRows = matrix == null
                    ? _input.Select(itemRule.Source, _rule.RowTolerance, _rule.RemoveDiacritics)
                    : matrix.Select((r, i) => new TextRow { Page = page ?? 1, Y = i, Text = string.Join("\t", r) }).ToList();
                int start = matrix == null ? 0 : itemRule.StartRow;
                int end = _itemRows.Count - (matrix == null ? 0 : itemRule.EndRows);
                if (itemRule.TakeRows.HasValue) end = Math.Min(end, start + itemRule.TakeRows.Value);
                if (itemRule.StopPattern != null)
                    for (int i = start; i < end; i++)
                        if (RuleJson.Regex(itemRule.StopPattern).IsMatch(_itemRows[i].Text)) { end = i; break; }
                // The loop variable is the _itemRow field so that Evaluate can see the current
                // row.
                for (_itemRow = start; _itemRow < end; _itemRow++)
                {
                    _tableRow = _itemRow;
                    _blockEnd = _itemRow + 1;
                    // With BlockStartPattern, only matching rows start an item block. The block
                    // then extends to just before the next matching row or to the end of the
                    // range.
                    if (itemRule.BlockStartPattern != null && !RuleJson.Regex(itemRule.BlockStartPattern).IsMatch(_itemRows[_itemRow].Text)) continue;
                    if (itemRule.BlockStartPattern != null)
                        while (_blockEnd < end && !RuleJson.Regex(itemRule.BlockStartPattern).IsMatch(_itemRows[_blockEnd].Text)) _blockEnd++;
                    // WholeText runs the pattern once over every row in _itemRows joined by
                    // newlines, and the loop breaks after that pass.
                    string line = itemRule.WholeText ? string.Join("\n", _itemRows.Select(r => r.Text)) : _itemRows[_itemRow].Text;
                    foreach (Match match in RuleJson.Regex(itemRule.Pattern).Matches(line))
                    {
                        // Caps the output at 10000 items.
                        if (_items.Count >= 10000) throw new InvalidDataException("Too many item rows.");
                        var item = new JObject();
                        // The automatic Index is one-based and taken from the count of kept items,
                        // so skipped or merged matches do not use up numbers.
                        if (_invoice && !itemRule.Fields.ContainsKey("Index")) item["Index"] = _items.Count + 1;
                        foreach (string field in itemRule.Fields.Keys) Resolve(field, itemRule.Fields, item, match);
                        // A serial list whose length differs from Quantity, including a null
                        // Quantity, is replaced by an empty list rather than rejected.
                        if (itemRule.SerialsMustMatchQuantity && item["SerialNumbers"] is JArray serials && (decimal?)item["Quantity"] != serials.Count)
                            item["SerialNumbers"] = new JArray();
                        // Only a Total of exactly zero is skipped; a null Total is kept.
                        if (itemRule.SkipZeroTotal && item["Total"] != null && item["Total"].Type != JTokenType.Null && (decimal)item["Total"] == 0) continue;
                        // A row with a negative value in any merge field is folded into the
                        // previous item. Each listed field is added, with null counted as 0, and
                        // the row itself is dropped. For example, a previous Total of 50 and a
                        // discount row with Total -5 leave the previous item at 45. A negative
                        // first item is kept as is.
                        if (_items.Count > 0 && itemRule.MergeNegativeFields.Any(f => item[f] != null && item[f].Type != JTokenType.Null && (decimal)item[f] < 0))
                        {
                            foreach (var field in itemRule.MergeNegativeFields) _items.Last[field] = ((decimal?)_items.Last[field] ?? 0m) + ((decimal?)item[field] ?? 0m);
                            continue;
                        }
                        _items.Add(item);
                    }
                    if (itemRule.WholeText) break;
                    // Jumps to the last row of the block so that the loop increment lands on the
                    // next block start. For example, with block starts at rows 3 and 6 and end 9,
                    // the blocks are 3..5 and 6..8.
                    if (itemRule.BlockStartPattern != null) _itemRow = _blockEnd - 1;
                }
            }
            /// <summary>
            /// Evaluates fields lazily and stores each one. A token already present at the dotted
            /// path is returned, so a field is computed at most once per target, and a name with no
            /// definition gives JSON null without storing anything. A key that is already in
            /// _resolving means the field depends on itself. The finally block removes the key even
            /// when evaluation throws.
            /// </summary>
            private JToken Resolve(string field, Dictionary<string, ValueRule> fields, JObject target, Match match)
            {
                JToken existing = target.SelectToken(field);
                if (existing != null) return existing;
                if (!fields.TryGetValue(field, out ValueRule value)) return JValue.CreateNull();
                string key = (target == _document ? "document:" : "item:") + field;
                if (!_resolving.Add(key)) throw new InvalidDataException("Ciklinė lauko priklausomybė: " + field);
                try
                {
                    JToken token = ConvertField(field, Evaluate(value, fields, target, match), value);
                    string[] parts = field.Split('.');
                    JObject parent = target;
                    // Creates intermediate objects for dotted names, so "Buyer.Name" builds
                    // target["Buyer"] and then sets Name inside it. The cast throws if an
                    // intermediate segment already holds a non-object value.
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        if (parent[parts[i]] == null) parent[parts[i]] = new JObject();
                        parent = (JObject)parent[parts[i]];
                    }
                    parent[parts[parts.Length - 1]] = token;
                    return token;
                }
                finally { _resolving.Remove(key); }
            }
            /// <summary>
            /// Recursively evaluates a ValueRule, with Args as child expressions. It returns plain
            /// values such as strings, decimals, booleans or null rather than JSON tokens, and null
            /// usually means "missing" and propagates. Any operation not handled in the first
            /// switch falls through to the numeric operations below.
            /// </summary>
            private object Evaluate(ValueRule value, Dictionary<string, ValueRule> fields, JObject target, Match match)
            {
                switch (value.Op)
                {
                    // Tries the exact DateFormats first and then a general parse in DateCulture.
                    // The result is a yyyy-MM-dd string with the time and offset dropped, or null
                    // when neither parse succeeds.
                    case "date":
                        string dateText = Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture);
                        if (DateTimeOffset.TryParseExact(dateText, value.DateFormats, CultureInfo.GetCultureInfo(value.DateCulture), DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset parsedDateTime) ||
                            DateTimeOffset.TryParse(dateText, CultureInfo.GetCultureInfo(value.DateCulture), DateTimeStyles.AllowWhiteSpaces, out parsedDateTime))
                            return parsedDateTime.DateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        return null;
                    // Only the chosen branch is evaluated: Args[1] when the pattern matches the
                    // test text, with null treated as empty, and Args[2] otherwise.
                    case "ifMatch":
                        string testValue = Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture);
                        return Evaluate(value.Args[RuleJson.Regex(value.Pattern).IsMatch(testValue ?? "") ? 1 : 2], fields, target, match);
                    case "isMatch":
                        return RuleJson.Regex(value.Pattern).IsMatch(Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture) ?? "");
                    // The base date must match DateFormats exactly. The day count is parsed with
                    // "." as the decimal separator, and either failure gives null.
                    case "addDays":
                        if (!DateTime.TryParseExact(Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture),
                            value.DateFormats, CultureInfo.GetCultureInfo(value.DateCulture), DateTimeStyles.AllowWhiteSpaces, out DateTime baseDate))
                            return null;
                        var days = Number(Evaluate(value.Args[1], fields, target, match), ".");
                        return days == null ? null : baseDate.AddDays((double)days.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    // Tokens are split on whitespace, commas and semicolons, and digit-dash-digit
                    // tokens are expanded. A leading zero on the first bound keeps its width, so
                    // "0098-0101" gives 0098, 0099, 0100 and 0101, while "7-9" gives 7, 8 and 9. A
                    // range spanning 10000 or more numbers, or a reversed range, throws. The
                    // result is newline-joined for ConvertField to split.
                    case "serialRanges":
                        string text = Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture);
                        var list = new List<string>();
                        foreach (string token in Regex.Split(text ?? "", "[\\s,;]+").Where(s => s.Length > 0))
                        {
                            if (list.Count >= 10000) throw new InvalidDataException("Too many serial numbers.");
                            Match range = RuleJson.Regex(@"^(\d+)-(\d+)$").Match(token);
                            if (!range.Success) { list.Add(token); continue; }
                            if (!long.TryParse(range.Groups[1].Value, out long first) || !long.TryParse(range.Groups[2].Value, out long last)
                                || last < first || last - first >= 10000)
                                throw new InvalidDataException("Invalid serial number range.");
                            int padding = range.Groups[1].Value.StartsWith("0", StringComparison.Ordinal) ? range.Groups[1].Length : 0;
                            for (long n = 0; n <= last - first; n++) list.Add((first + n).ToString(padding > 0 ? "D" + padding : "D", CultureInfo.InvariantCulture));
                            if (list.Count > 10000) throw new InvalidDataException("Too many serial numbers.");
                        }
                        return string.Join("\n", list);
                    // Collects every row of value.Source on the current item's page whose Y is
                    // within RowTolerance of the item row. For example, with tolerance 2 and
                    // current Y 100, rows at 99 and 102 are included but a row at 103 is not. Only
                    // text-based items are allowed here.
                    case "rowText":
                        if (_itemRows == null || _itemTable != null) throw new InvalidDataException("rowText requires text items.");
                        var current = _itemRows[_itemRow];
                        string rowText = string.Join(" ", _input.Select(value.Source, _rule.RowTolerance, _rule.RemoveDiacritics)
                            .Where(r => r.Page == current.Page && Math.Abs(r.Y - current.Y) <= _rule.RowTolerance).Select(r => r.Text));
                        return value.Pattern == null ? rowText : MatchText(value, rowText);
                    // The page defaults to the current item page when the same table is being
                    // read. The start row is the explicit Row, or the current row for blockText
                    // and 0 for tableText, and a negative Row counts from the end. For example,
                    // blockText at row 4 with _blockEnd 7 and RowOffset 1 skips 5 rows and takes
                    // 2, giving rows 5 and 6. Column -1 joins the non-blank cells with spaces.
                    case "tableText":
                    case "blockText":
                        var rows = _tables.Read(value.Table, value.Page ?? (_itemTable == value.Table ? _itemTablePage : null));
                        int startRow = value.Row ?? (value.Op == "blockText" ? _tableRow : 0);
                        if (startRow < 0) startRow += rows.Count;
                        int rowsToTake = value.TakeRows ?? (value.Op == "blockText" ? _blockEnd - startRow - value.RowOffset : rows.Count - startRow - value.RowOffset);
                        string tableText = string.Join("\n", rows.Skip(Math.Max(0, startRow + value.RowOffset)).Take(Math.Max(0, rowsToTake))
                            .Select(r => value.Column == -1 ? string.Join(" ", r.Where(t => !string.IsNullOrWhiteSpace(t)))
                                : r.ElementAtOrDefault(value.Column)));
                        return value.Pattern == null ? tableText : MatchText(value, tableText);
                    case "upper":
                        var upper = Evaluate(value.Args[0], fields, target, match);
                        return upper == null ? null : Convert.ToString(upper, CultureInfo.InvariantCulture).ToUpperInvariant();
                    // The pattern is joined raw into a regex, so a label containing regex
                    // characters is treated as regex. On the first matching line, the text after
                    // the label and an optional colon is returned, so "No: AB12" gives "AB12".
                    // When nothing follows the label, the next line is returned trimmed, or null
                    // if the label is on the last line.
                    case "label":
                        string[] lines = Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture).Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                            Match m = RuleJson.Regex(value.Pattern + @"\s*:?[ \t]*(.*)$").Match(lines[i].TrimEnd('\r'));
                            if (!m.Success) continue;
                            string same = m.Groups[1].Value.Trim();
                            if (!string.IsNullOrWhiteSpace(same)) return same;
                            return i + 1 >= lines.Length ? null : lines[i + 1].Trim();
                        }
                        return null;
                    case "regex": return MatchText(value, Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture));
                    // The replacement text supports regex substitutions such as $1, and the result
                    // is trimmed.
                    case "replace":
                        var input = Evaluate(value.Args[0], fields, target, match);
                        return input == null ? null : RuleJson.Regex(value.Pattern).Replace(Convert.ToString(input, CultureInfo.InvariantCulture), value.Replacement).Trim();
                    // Blank lines are dropped, and each line is trimmed and loses trailing commas.
                    // For example, "Street 1,\n City" becomes "Street 1, City" with the default ",
                    // " separator.
                    case "joinLines":
                        var joinInput = Evaluate(value.Args[0], fields, target, match);
                        if (joinInput == null) return null;
                        return string.Join(string.IsNullOrEmpty(value.Separator) ? ", " : value.Separator,
                            Convert.ToString(joinInput, CultureInfo.InvariantCulture).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                .Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim().TrimEnd(',').Trim()));
                    // Lines are compared whole against the anchor text after removing carriage
                    // returns. removeLine drops every equal line, and afterLine returns the lines
                    // after the first equal line, or null when there is none.
                    case "afterLine":
                    case "removeLine":
                        string lineInput = Convert.ToString(Evaluate(value.Args[0], fields, target, match), CultureInfo.InvariantCulture);
                        string anchorText = Convert.ToString(Evaluate(value.Args[1], fields, target, match), CultureInfo.InvariantCulture);
                        var allLines = lineInput.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                        if (value.Op == "removeLine") return string.Join("\n", allLines.Where(l => l != anchorText));
                        int anchorLine = allLines.FindIndex(l => l == anchorText);
                        return anchorLine < 0 ? null : string.Join("\n", allLines.Skip(anchorLine + 1));
                    case "excludeLines":
                        var lineExclusionInput = Evaluate(value.Args[0], fields, target, match);
                        return lineExclusionInput == null ? null : string.Join("\n",
                            Convert.ToString(lineExclusionInput, CultureInfo.InvariantCulture).Split('\n')
                                .Where(l => !RuleJson.Regex(value.Pattern).IsMatch(l)));
                    // Both arguments are evaluated. The extra value is appended with Separator
                    // only when it matches Pattern; otherwise the base value is returned unchanged
                    // with its original type.
                    case "appendIfMatch":
                        var appendBase = Evaluate(value.Args[0], fields, target, match);
                        var appendExtra = Evaluate(value.Args[1], fields, target, match);
                        if (appendBase == null) return null;
                        return appendExtra != null && RuleJson.Regex(value.Pattern).IsMatch(Convert.ToString(appendExtra, CultureInfo.InvariantCulture))
                            ? Convert.ToString(appendBase, CultureInfo.InvariantCulture) + value.Separator + Convert.ToString(appendExtra, CultureInfo.InvariantCulture)
                            : appendBase;
                    // Like number, but a parse failure gives null instead of an exception.
                    case "tryNumber":
                        var raw = Evaluate(value.Args[0], fields, target, match);
                        try { return Number(raw, value.DecimalSeparator); }
                        catch (InvalidDataException) { return null; }
                    case "number": return Number(Evaluate(value.Args[0], fields, target, match), value.DecimalSeparator);
                    // Collects the distinct non-null values of Field across all items. For
                    // example, VatPercent values 21, 21 and 9 give 21 from firstItem and null from
                    // singleItemValue, which needs exactly one distinct value.
                    case "firstItem":
                    case "singleItemValue":
                        if (!_itemsComplete) throw new InvalidDataException("firstItem is only available after parsing items.");
                        var itemValues = _items.Select(i => i[value.Field]).Where(v => v != null && v.Type != JTokenType.Null).Distinct(new JTokenEqualityComparer()).ToList();
                        return value.Op == "singleItemValue" && itemValues.Count != 1 ? null : Unwrap(itemValues.FirstOrDefault());
                    // Reads the row at the current index plus RowOffset, and returns null outside
                    // the row list.
                    case "itemText":
                        if (_itemRows == null) throw new InvalidDataException("itemText is only available in item fields.");
                        return _itemRows.ElementAtOrDefault(_itemRow + value.RowOffset)?.Text;
                    // The row index is Row, else the current row for the item's own table, else 0,
                    // plus RowOffset; a negative index counts from the end, so Row -1 on a 10-row
                    // table gives row 9. RowPattern instead picks the first row whose joined cells
                    // match, plus the offset. ColumnName looks up the column in the table
                    // definition, and ColumnPattern searches the first row. LastColumn takes the
                    // last cell, -1 takes the first non-blank cell, and other negative columns
                    // give null.
                    case "cell":
                        var cellRows = _tables.Read(value.Table, value.Page ?? (_itemTable == value.Table ? _itemTablePage : null));
                        int rowIndex = (value.Row ?? (_itemTable == value.Table ? _tableRow : 0)) + value.RowOffset;
                        if (value.RowPattern != null)
                        {
                            rowIndex = cellRows.FindIndex(row => RuleJson.Regex(value.RowPattern).IsMatch(string.Join(" ", row)));
                            if (rowIndex < 0) return null;
                            rowIndex += value.RowOffset;
                        }
                        else if (rowIndex < 0) rowIndex += cellRows.Count;
                        var cellRow = cellRows.ElementAtOrDefault(rowIndex);
                        int column = value.Column;
                        if (value.ColumnName != null) column = _rule.Tables.Single(t => t.Id == value.Table).Columns.IndexOf(value.ColumnName);
                        if (value.ColumnPattern != null)
                        {
                            column = cellRows.FirstOrDefault()?.FindIndex(c => RuleJson.Regex(value.ColumnPattern).IsMatch(c ?? "")) ?? -2;
                            if (column < 0) return null;
                        }
                        string cell = cellRow == null ? null : value.LastColumn
                            ? cellRow.LastOrDefault()
                            : column == -1
                                ? cellRow.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t))?.Trim()
                                : column < 0
                                    ? null
                                    : cellRow.ElementAtOrDefault(column);
                        return value.Pattern == null ? cell : MatchText(value, cell);
                    case "literal": return value.Value;
                    // A "document." prefix, a dotted name or evaluation at document level all
                    // resolve against the document fields. Otherwise the name is resolved within
                    // the current item, so an item can trigger evaluation of a document field
                    // during item parsing.
                    case "field":
                        bool explicitDocument = value.Field.StartsWith("document.", StringComparison.Ordinal);
                        string name = explicitDocument ? value.Field.Substring(9) : value.Field;
                        bool root = explicitDocument || name.Contains(".") || target == _document;
                        return Unwrap(Resolve(name, root ? _rule.Fields : fields, root ? _document : target, match));
                    // Returns the trimmed group from the current item match, or null when the
                    // group did not take part. It throws outside item rows.
                    case "group":
                        if (match == null) throw new InvalidDataException("group operacija galima tik prekės eilutėje.");
                        return match.Groups[value.Group].Success ? match.Groups[value.Group].Value.Trim() : null;
                    // Reads the whole text of Source. Without a pattern it returns that text, or
                    // null when it is blank; with one it selects a match and group the same way
                    // MatchText does.
                    case "extract":
                        string source = _input.Text(value.Source, _rule.RowTolerance, _rule.RemoveDiacritics);
                        if (value.Pattern == null) return !string.IsNullOrWhiteSpace(source) ? source : null;
                        var found = RuleJson.Regex(value.Pattern).Matches(source);
                        int index = value.Match == -1 ? found.Count - 1 : value.Match;
                        if (index < 0 || index >= found.Count) return null;
                        var selected = found[index];
                        return value.Replacement == null
                            ? (selected.Groups[value.Group].Success ? selected.Groups[value.Group].Value.Trim() : null)
                            : selected.Result(value.Replacement).Trim();
                    // Returns null when there are no items or any item lacks the field. Otherwise
                    // each value is parsed with this rule's DecimalSeparator and summed.
                    case "sumItems":
                        if (!_itemsComplete) throw new InvalidDataException("sumItems negalima naudoti skaičiuojant prekių eilutes.");
                        return _items.Count == 0 || _items.Any(i => i[value.Field] == null || i[value.Field].Type == JTokenType.Null) ? null : (object)_items.Sum(i => Number(Unwrap(i[value.Field]), value.DecimalSeparator).Value);
                    // Returns the first argument that is neither null nor blank, and does not
                    // evaluate the remaining arguments.
                    case "coalesce":
                        foreach (var arg in value.Args)
                        {
                            var item = Evaluate(arg, fields, target, match);
                            if (item != null && !string.IsNullOrWhiteSpace(Convert.ToString(item, CultureInfo.InvariantCulture))) return item;
                        }
                        return null;
                    // Every argument is evaluated, and a single null makes the whole result null.
                    case "concat":
                        var parts = value.Args.Select(a => Evaluate(a, fields, target, match)).ToList();
                        return parts.Any(p => p == null) ? null : (object)string.Join(value.Separator, parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)));
                }
                // Each argument is parsed with its own DecimalSeparator. For example, "1 234,5"
                // with "," and "10" with "." give add = 1244.5.
                var numbers = value.Args.Select(a => Number(Evaluate(a, fields, target, match), a.DecimalSeparator)).ToList();
                if (numbers.Any(n => n == null)) return null;
                switch (value.Op)
                {
                    case "add": return numbers.Sum(n => n.Value);
                    case "subtract": return numbers[0] - numbers[1];
                    case "multiply": return numbers[0] * numbers[1];
                    case "divide": if (numbers[1] == 0) throw new InvalidDataException("Dalyba iš nulio taisyklėje."); return numbers[0] / numbers[1];
                    // The precision must be an integer from 0 to 10. Rounding is away from zero,
                    // so 2.345 to 2 places gives 2.35 rather than the banker's 2.34.
                    case "round":
                        if (numbers[1] < 0 || numbers[1] > 10 || numbers[1] != (int)numbers[1]) throw new InvalidDataException("round tikslumas turi būti sveikas skaičius 0..10.");
                        return Math.Round(numbers[0].Value, (int)numbers[1].Value, MidpointRounding.AwayFromZero);
                    default: throw new InvalidDataException("Nežinoma operacija: " + value.Op);
                }
            }
            /// <summary>
            /// Null or empty text gives null. Match -1 selects the last match, so pattern "(\d+)"
            /// with group 1 on "a1 b22" gives "22". When Replacement is set, it is expanded with
            /// Match.Result, for example "$2/$1", instead of returning a group.
            /// </summary>
            private static object MatchText(ValueRule rule, string text)
            {
                if (string.IsNullOrEmpty(text)) return null;
                var found = RuleJson.Regex(rule.Pattern).Matches(text);
                int index = rule.Match == -1 ? found.Count - 1 : rule.Match;
                if (index < 0 || index >= found.Count) return null;
                var m = found[index];
                return rule.Replacement == null
                    ? (m.Groups[rule.Group].Success ? m.Groups[rule.Group].Value.Trim() : null)
                    : m.Result(rule.Replacement).Trim();
            }
            /// <summary>
            /// A JSON value becomes its underlying value, and an array becomes newline-joined text
            /// so list fields can feed text operations. Objects throw.
            /// </summary>
            private static object Unwrap(JToken token)
            {
                if (token == null || token.Type == JTokenType.Null) return null;
                var value = token as JValue;
                if (value != null) return value.Value;
                if (token is JArray) return string.Join("\n", token.Select(v => v.ToString()));
                throw new InvalidDataException("A field reference must be a scalar or a list of strings.");
            }
            /// <summary>
            /// The type is chosen by the last segment of the field path; blank values become null.
            /// Index must be an integer from 0 to 10000. Amount names go through Number, so "1
            /// 234,50" with "," becomes 1234.50. Date names must parse exactly with DateFormats,
            /// even when the date operation produced them. IsInvertedVat accepts 1, 0, true or
            /// false. List names split on newlines or semicolons, and everything else becomes
            /// trimmed text.
            /// </summary>
            private static JToken ConvertField(string field, object value, ValueRule expression)
            {
                const int maximumItemIndex = 10000;
                if (value == null || string.IsNullOrWhiteSpace(Convert.ToString(value, CultureInfo.InvariantCulture)))
                    return JValue.CreateNull();
                string last = field.Split('.').Last();
                if (last == "Index")
                {
                    decimal? index = Number(value, expression.DecimalSeparator);
                    if (!index.HasValue || index < 0 || index > maximumItemIndex || index % 1 != 0)
                        throw new InvalidDataException("Invalid item index.");
                    return new JValue((int)index.Value);
                }
                if (new[] { "Total", "TotalTax", "TotalWTax", "TaxPercent", "AdditionalExpenses", "AdditionalExpensesTaxPercent", "Quantity", "UnitPrice", "VatPercent" }.Contains(last))
                    return new JValue(Number(value, expression.DecimalSeparator));
                if (new[] { "DocumentDate", "DeliveryDate", "PayUntil" }.Contains(last))
                {
                    if (!DateTime.TryParseExact(Convert.ToString(value, CultureInfo.InvariantCulture), expression.DateFormats, CultureInfo.GetCultureInfo(expression.DateCulture), DateTimeStyles.AllowWhiteSpaces, out DateTime parsed))
                        throw new InvalidDataException("Netinkama data lauke " + field + ": " + value);
                    return new JValue(parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                }
                if (last == "IsInvertedVat")
                {
                    if (Convert.ToString(value, CultureInfo.InvariantCulture) == "1") return new JValue(true);
                    if (Convert.ToString(value, CultureInfo.InvariantCulture) == "0") return new JValue(false);
                    bool inverted;
                    if (!bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out inverted))
                        throw new InvalidDataException("Netinkama loginė reikšmė: " + field);
                    return new JValue(inverted);
                }
                if (last == "SerialNumbers" || last == "AdditionalData" || last == "ParseData")
                    return new JArray(Convert.ToString(value, CultureInfo.InvariantCulture).Split(new[] { '\n', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                return new JValue(Convert.ToString(value, CultureInfo.InvariantCulture).Trim());
            }
            /// <summary>
            /// Decimals pass through unchanged; other values are converted to text and lose spaces,
            /// no-break spaces and narrow no-break spaces. With "auto", text containing both marks
            /// throws, text with a comma uses ",", and anything else uses ".". Thousands grouping
            /// must use the other mark in groups of three. For example, "1.234,56" with "," gives
            /// 1234.56, "1,234" with "." gives 1234, and "1,234" with auto gives 1.234.
            /// </summary>
            internal static decimal? Number(object value, string separator)
            {
                if (value == null) return null;
                if (value is decimal) return (decimal)value;
                string text = Convert.ToString(value, CultureInfo.InvariantCulture).Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
                if (separator == "auto")
                {
                    if (text.Contains(",") && text.Contains("."))
                        throw new InvalidDataException("Ambiguous number: set decimalSeparator explicitly.");
                    separator = text.Contains(",") ? "," : ".";
                }
                if (!RuleJson.Regex(separator == "," ? "^[+-]?(?:\\d+|\\d{1,3}(?:\\.\\d{3})+)(?:,\\d+)?$" : "^[+-]?(?:\\d+|\\d{1,3}(?:,\\d{3})+)(?:\\.\\d+)?$").IsMatch(text))
                    throw new InvalidDataException("Skaičius neatitinka nurodyto dešimtainio skirtuko " + separator + ": " + value);
                text = separator == "," ? text.Replace(".", "").Replace(',', '.') : text.Replace(",", "");
                decimal result;
                // Confirms the normalised text is a plain invariant decimal. A value too large for
                // decimal fails TryParse and throws.
                if (!RuleJson.Regex(@"^[+-]?\d+(?:\.\d+)?$").IsMatch(text)
                    || !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out result))
                    throw new InvalidDataException("Nepavyko nuskaityti skaičiaus: " + value);
                return result;
            }
            /// <summary>
            /// Required paths may be nested and must be present and not blank. CheckTotals requires
            /// Total + TotalTax to equal TotalWTax within Tolerance, so 100 + 21 against 121.01
            /// with tolerance 0.01 passes. CheckItemTotals compares the item sums of all three
            /// amounts with the document values.
            /// </summary>
            private void ValidateResult()
            {
                foreach (string field in _rule.Validation.Required)
                {
                    JToken v = _document.SelectToken(field);
                    if (v == null || v.Type == JTokenType.Null || string.IsNullOrWhiteSpace(v.ToString()))
                        throw new InvalidDataException("Trūksta privalomo lauko: " + field);
                }
                if (_rule.Validation.RequireItems && _items.Count == 0) throw new InvalidDataException("Nerasta prekių eilučių.");
                if (_rule.Validation.CheckTotals)
                {
                    foreach (string f in new[] { "Total", "TotalTax", "TotalWTax" }) if (_document[f] == null || _document[f].Type == JTokenType.Null) throw new InvalidDataException("Sumų tikrinimui trūksta " + f);
                    Check((decimal)_document["Total"] + (decimal)_document["TotalTax"], (decimal)_document["TotalWTax"], "Dokumento sumos nesutampa.");
                }
                if (_rule.Validation.CheckItemTotals)
                {
                    foreach (string f in new[] { "Total", "TotalTax", "TotalWTax" })
                    {
                        if (_document[f] == null || _document[f].Type == JTokenType.Null || _items.Any(i => i[f] == null || i[f].Type == JTokenType.Null))
                            throw new InvalidDataException("Prekių sumų tikrinimui trūksta " + f);
                        Check(_items.Sum(i => (decimal)i[f]), (decimal)_document[f], "Prekių suma nesutampa su dokumento " + f);
                    }
                }
            }
            /// <summary>
            /// Fails only when the difference is strictly greater than the tolerance; a difference
            /// equal to it passes.
            /// </summary>
            private void Check(decimal actual, decimal expected, string message)
            {
                if (Math.Abs(actual - expected) > _rule.Validation.Tolerance) throw new InvalidDataException(message);
            }
        }
    }
}
