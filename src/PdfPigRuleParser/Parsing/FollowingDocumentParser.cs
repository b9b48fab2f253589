/*
 * Merges serial numbers read from a second PDF into the item rows of an already parsed invoice
 * JObject. Apply validates the rule, confirms the PDF matches it, and extracts rows through
 * RuleEngine. When the rule extracts DocumentNumber, that reference must equal the invoice's. Each
 * extracted row is matched to invoice items on the rule's MatchBy keys, expanded into one
 * assignment per serial, and checked for conflicts against serials already on the invoice. Clean
 * serials are appended to the item's SerialNumbers, the rest are reported as unmatched, and every
 * warning is also appended to the document's ParseData, so the invoice object is changed in place.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace PdfPigRuleParser.Parsing
{
    /// <summary>
    /// One serial that could not be assigned: Reason holds the error text, and Code, Barcode and
    /// Index are copied from the extracted row.
    /// </summary>
    public sealed class FollowingSerial
    {
        public string Code { get; internal set; }
        public string Barcode { get; internal set; }
        public int? Index { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string Reason { get; internal set; }
    }

    /// <summary>
    /// ExtractedCount equals AssignedCount plus DuplicateCount plus the number of UnmatchedSerials,
    /// since each extracted serial ends up in exactly one of those three.
    /// </summary>
    public sealed class FollowingDocumentResult
    {
        public int ExtractedCount { get; internal set; }
        public int AssignedCount { get; internal set; }
        public int DuplicateCount { get; internal set; }
        public IReadOnlyList<FollowingSerial> UnmatchedSerials { get; internal set; }
        public IReadOnlyList<string> Warnings { get; internal set; }
    }

    /// <summary>
    /// Deriving from IOException means a catch for IOException also receives a missing or
    /// non-matching following rule.
    /// </summary>
    public sealed class FollowingRuleRequiredException : IOException
    {
        public FollowingRuleRequiredException(string message) : base(message) { }
    }

    public sealed class FollowingDocumentParser
    {
        /// <summary>
        /// A null rule gives false rather than an exception; otherwise a fresh RuleEngine tests the
        /// rule's extraction JSON against the PDF.
        /// </summary>
        public bool Matches(Rules.FollowingDocumentRule rule, PdfInput input)
        {
            return rule != null && new RuleEngine().Matches(Rules.RuleJson.FollowingExtraction(rule), input);
        }

        public FollowingDocumentResult Apply(Rules.FollowingDocumentRule rule, PdfInput input, JObject document)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (document == null) throw new ArgumentNullException("document");
            if (rule == null) throw new FollowingRuleRequiredException("The invoice rule has no followingDocument section. Extend the same JSON rule for this following PDF.");
            Rules.RuleJson.ValidateFollowing(rule);
            if (!Matches(rule, input))
            {
                throw new FollowingRuleRequiredException("The following PDF does not match this invoice rule's followingDocument section.");
            }
            JObject parsed = new RuleEngine().ExtractFollowing(rule, input);
            // The reference check runs only when the rule extracts DocumentNumber; all whitespace
            // is removed and case ignored, so "INV 001" equals "inv001".
            if (rule.Fields.ContainsKey("DocumentNumber"))
            {
                string reference = Text(parsed["DocumentNumber"]);
                if (reference.Length == 0 || !String.Equals(NormalizeReference(reference), NormalizeReference(Text(document["DocumentNumber"])), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("The following document's invoice reference is missing or does not match the invoice.");
                }
            }
            JArray jItems = document["Items"] as JArray;
            var existing = jItems == null
                ? new List<JObject>()
                : jItems.OfType<JObject>().ToList();
            var assignments = new List<Assignment>();
            foreach (JObject row in ((JArray)parsed["Items"]).OfType<JObject>())
            {
                // Only MatchBy keys that have a non-blank value on this row take part, and an item
                // must equal the row on every one of them, ignoring case; with MatchBy Code and
                // Barcode and a row lacking Barcode, matching uses Code alone.
                var keys = rule.MatchBy.Where(k => Text(row[k]).Length != 0).ToArray();
                var matches = keys.Length == 0
                    ? new List<JObject>()
                    : existing.Where(item => keys.All(k => String.Equals(Text(row[k]), Text(item[k]), StringComparison.OrdinalIgnoreCase))).ToList();
                // Errors are chosen in order: no usable key, no match, then several matches; null
                // means exactly one item matched.
                string error = keys.Length == 0 ? "Missing item identifier." : matches.Count == 0 ? "No matching invoice item." : matches.Count > 1 ? "Ambiguous invoice item: more than one row matches." : null;
                JArray jSerials = row["SerialNumbers"] as JArray;
                var serials = jSerials == null
                    ? new List<string>()
                    : jSerials.Select(Text).Where(s => s.Length != 0).ToList();
                // A row without any non-blank serial aborts the whole call before anything is
                // written to the document.
                if (serials.Count == 0)
                {
                    throw new InvalidDataException("A following document row contains no serial numbers.");
                }
                foreach (string serial in serials)
                {
                    // The limit is checked before each add, so at most 10000 assignments are
                    // collected.
                    if (assignments.Count >= 10000) throw new InvalidDataException("The following document exceeds 10000 serial numbers.");
                    // Rows with an error still produce one assignment per serial, so each serial
                    // is reported individually as unmatched.
                    assignments.Add(new Assignment { Row = row, Item = matches.Count == 1 ? matches[0] : null, Serial = serial, Error = error });
                }
            }
            if (assignments.Count == 0)
            {
                throw new InvalidDataException("No serial numbers were extracted from the following document.");
            }
            // Serials already on invoice items join the conflict check with no Row and no Error.
            var existingAssignments = existing.SelectMany(item => (item["SerialNumbers"] as JArray ?? new JArray()).Select(serial => new Assignment { Item = item, Serial = Text(serial) })).Where(a => a.Serial.Length != 0).ToList();
            // A serial, in any letter case, conflicts when any of its assignments carries a row
            // error or when it points at more than one distinct item; for example, A1 extracted
            // for item X while item Y already lists A1 marks A1 as conflicting, so it is added
            // nowhere. Unresolved rows have a null Item, which counts as a distinct target.
            var conflicts = new HashSet<string>(assignments
                .Concat(existingAssignments).GroupBy(a => a.Serial, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Any(a => a.Error != null) || g.Select(a => a.Item).Distinct(new ItemIdentityComparer()).Count() > 1)
                .Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            var warnings = new List<string>();
            var unmatched = new List<FollowingSerial>();
            int added = 0, duplicates = 0;
            foreach (var assignment in assignments)
            {
                // A row error takes precedence over the conflict reason.
                string reason = assignment.Error ?? (conflicts.Contains(assignment.Serial) ? "Serial number conflicts with another item or unresolved row." : null);
                if (reason != null)
                {
                    unmatched.Add(new FollowingSerial { Code = Text(assignment.Row["Code"]), Barcode = Text(assignment.Row["Barcode"]), Index = (int?)assignment.Row["Index"], SerialNumber = assignment.Serial, Reason = reason });
                    warnings.Add("Following document: " + assignment.Serial + ": " + reason);
                    continue;
                }
                JArray serials = assignment.Item["SerialNumbers"] as JArray;
                // The array is created only when the first serial is actually assigned to this
                // item.
                if (serials == null) { assignment.Item["SerialNumbers"] = serials = new JArray(); }
                // An invoice item can reference the same serial once. If this
                // item already has it, the match is already complete even when
                // the following document repeated an overlapping serial range.
                if (serials.Any(s => String.Equals(Text(s), assignment.Serial, StringComparison.OrdinalIgnoreCase)))
                {
                    duplicates++;
                    continue;
                }
                serials.Add(assignment.Serial);
                added++;
            }
            if (duplicates > 0)
            {
                warnings.Add("Following document: ignored " + duplicates + " duplicate serial number(s) for the same item.");
            }
            // This check only warns. Items with no serials or no Quantity are skipped; Quantity 3
            // with 2 serials yields "has 2 serial(s), quantity 3."
            if (rule.CheckQuantities)
            {
                foreach (JObject item in existing)
                {
                    int count = (item["SerialNumbers"] as JArray)?.Count ?? 0;
                    decimal? quantity = (decimal?)item["Quantity"];
                    if (count != 0 && quantity.HasValue && quantity.Value != count)
                    {
                        warnings.Add("Following document: item " + (Text(item["Code"]) + " " + Text(item["Barcode"]) + " #" + Text(item["Index"])).Trim() + " has " + count + " serial(s), quantity " + quantity.Value.ToString(CultureInfo.InvariantCulture) + ".");
                    }
                }
            }
            JArray parseData = document["ParseData"] as JArray;
            if (parseData == null) { document["ParseData"] = parseData = new JArray(); }
            foreach (string warning in warnings) parseData.Add(warning);
            return new FollowingDocumentResult
            {
                ExtractedCount = assignments.Count,
                AssignedCount = added,
                DuplicateCount = duplicates,
                UnmatchedSerials = unmatched.AsReadOnly(),
                Warnings = warnings.AsReadOnly()
            };
        }

        /// <summary>
        /// One pending serial; Row and Error stay null for serials already present on the invoice.
        /// </summary>
        private sealed class Assignment { public JObject Row; public JObject Item; public string Serial; public string Error; }
        /// <summary>
        /// Items are compared by reference, so two invoice rows with identical content still count
        /// as different targets.
        /// </summary>
        private sealed class ItemIdentityComparer : IEqualityComparer<JObject>
        {
            public bool Equals(JObject x, JObject y) { return ReferenceEquals(x, y); }
            public int GetHashCode(JObject obj) { return obj == null ? 0 : RuntimeHelpers.GetHashCode(obj); }
        }
        /// <summary>
        /// Null and JSON null become an empty string and other values are trimmed, so blank values
        /// count as absent everywhere they are tested.
        /// </summary>
        private static string Text(JToken value) { return value == null || value.Type == JTokenType.Null ? "" : ((string)value).Trim(); }
        private static string NormalizeReference(string text) { return new string(text.Where(c => !Char.IsWhiteSpace(c)).ToArray()); }
    }
}
