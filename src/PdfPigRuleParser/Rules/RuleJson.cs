/*
 * Reads, writes and validates rule JSON. Read caps the input size, rejects duplicate keys and
 * absent top-level sections, deserializes with strict settings and then runs Validate. Validate
 * checks the header, detection conditions, document fields, tables and balances, item rules, table
 * references and required fields, in that order, and stops at the first failure by throwing.
 * ValidateFollowing repeats these checks for the followingDocument section by wrapping it in a
 * temporary RuleDefinition. Shared field-name sets decide which keys and numeric fields are
 * allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace PdfPigRuleParser.Rules
{
    public static class RuleJson
    {
        /// <summary>
        /// Write and Read both use these settings. JSON names are camelCase, and unknown properties
        /// raise an error instead of being dropped. $type and other metadata are not honoured,
        /// date-like strings stay strings, nulls are left out on write, and nesting deeper than 48
        /// levels is refused.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = false }
            },
            MissingMemberHandling = MissingMemberHandling.Error,
            TypeNameHandling = TypeNameHandling.None,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Ignore,
            MaxDepth = 48,
            Formatting = Formatting.Indented
        };

        /// <summary>
        /// Allowed document-level field names; party details use dotted names such as Issuer.Code.
        /// These names are used for field keys, validation.required and balance document fields.
        /// </summary>
        public static readonly HashSet<string> DocumentFields = new HashSet<string>(StringComparer.Ordinal) {
            "DocumentNumber","DocumentDate","DeliveryDate","PayUntil","Currency","IssuedBy","AdditionalData","ParseData","Total","TotalTax","TotalWTax","TaxPercent",
            "AdditionalExpenses","AdditionalExpensesTaxPercent",
            "Issuer.Title","Issuer.Code","Issuer.VatCode","Issuer.Address","Issuer.Phone","Issuer.Email","Recipient.Title","Recipient.Code","Recipient.VatCode","Recipient.Address","Recipient.Phone","Recipient.Email"
        };
        /// <summary>
        /// Allowed item field keys, and the only names that sumItems, firstItem, singleItemValue
        /// and balance item fields may use.
        /// </summary>
        public static readonly HashSet<string> ItemFields = new HashSet<string>(StringComparer.Ordinal) {
            "Index","Title","Code","Barcode","Unit","Quantity","UnitPrice","Total","TotalTax","TotalWTax","VatPercent","IsInvertedVat","SerialNumbers","AdditionalData"
        };
        /// <summary>
        /// Where a name is used it must also be in DocumentFields or ItemFields. For example,
        /// TaxPercent is numeric but is not an item field, so it is refused in mergeNegativeFields.
        /// </summary>
        public static readonly HashSet<string> NumericFields = new HashSet<string> { "Total","TotalTax","TotalWTax","TaxPercent","Quantity","UnitPrice","VatPercent","AdditionalExpenses","AdditionalExpensesTaxPercent" };

        public static string Write(object value) { return JsonConvert.SerializeObject(value, Settings); }

        /// <summary>
        /// Works in three passes. First it parses to a JObject, so duplicate keys and absent or
        /// null top-level sections are caught. Then it converts to RuleDefinition and runs
        /// Validate. The size cap counts characters, so input of up to 1,048,576 characters is
        /// accepted.
        /// </summary>
        public static RuleDefinition Read(string json)
        {
            if (json == null || json.Length > 1024 * 1024) throw new InvalidDataException("Taisyklių failas tuščias arba viršija 1 MB.");
            var obj = JObject.Parse(json, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
            foreach (var name in new[] { "schemaVersion","id","name","detection","fields","items","validation" }) {
                if (obj[name] == null || obj[name].Type == JTokenType.Null) Fail("Trūksta " + name);
            }
            var serializer = JsonSerializer.Create(Settings);
            // With nulls included, an explicit null in the JSON overwrites a property's default.
            // Validate therefore sees the null and rejects it, rather than the default quietly
            // standing in.
            serializer.NullValueHandling = NullValueHandling.Include;
            var rule = obj.ToObject<RuleDefinition>(serializer);
            Validate(rule);
            return rule;
        }

        /// <summary>
        /// Every pattern in a rule is built here with a one-second match timeout. Multiline makes ^
        /// and $ match at each line, and IgnoreCase applies unless the pattern turns it off inline.
        /// Building a pattern is also how validation checks its syntax, because the Regex
        /// constructor throws ArgumentException on an invalid pattern.
        /// </summary>
        public static Regex Regex(string pattern)
        {
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        }

        public static void Validate(RuleDefinition rule)
        {
            if (rule == null || rule.SchemaVersion != 1) Fail("Palaikoma tik schemaVersion=1.");
            // (?-i) turns off case-insensitivity, so an id must be lowercase, 1 to 80 characters
            // long and start with a letter or digit: invoice-a1 passes, Invoice fails.
            if (rule.Id == null || !Regex("(?-i)^[a-z0-9][a-z0-9_-]{0,79}$").IsMatch(rule.Id)) Fail("Netinkamas taisyklės id.");
            if (string.IsNullOrWhiteSpace(rule.Name)) Fail("Trūksta taisyklės pavadinimo.");
            // RowTolerance must lie in (0, 20]. NaN and infinities are rejected explicitly because
            // ordinary comparisons with NaN are false.
            if (double.IsNaN(rule.RowTolerance) || double.IsInfinity(rule.RowTolerance) || rule.RowTolerance <= 0 || rule.RowTolerance > 20) Fail("rowTolerance turi būti tarp 0 ir 20 PDF taškų.");
            // Requires 1 to 50 conditions, at least one of which is not an exclusion.
            if (rule.Detection == null || rule.Detection.Count == 0 || rule.Detection.Count > 50 || !rule.Detection.Any(d => d != null && !d.Exclude)) Fail("Būtina bent viena teigiama atpažinimo sąlyga (iki 50 sąlygų).");
            foreach (var d in rule.Detection) {
                if (d == null || string.IsNullOrWhiteSpace(d.Pattern)) Fail("Tuščia atpažinimo sąlyga.");
                Regex(d.Pattern);
                ValidateSelector(d.Source);
                // A pattern that matches empty text, such as x*, matches every document, so it
                // cannot identify one.
                if (Regex(d.Pattern).IsMatch("")) Fail("Atpažinimo sąlyga negali atitikti tuščio teksto.");
            }
            ValidateFields(rule.Fields, false);
            ValidateTables(rule);
            // Items may be an empty list, but not null or longer than 100.
            if (rule.Items == null || rule.Items.Count > 100) Fail("Netinkamas items sąrašas.");
            foreach (var item in rule.Items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Pattern)) Fail("Trūksta prekės eilutės pattern.");
                if (Regex(item.Pattern).IsMatch("")) Fail("Prekių pattern negali atitikti tuščio teksto.");
                ValidateSelector(item.Source);
                ValidateFields(item.Fields, true);
                ValidateBlock(item);
                // An item passes only when all of these hold: StartRow and EndRows are
                // non-negative, TakeRows is within 0..10000, Table is null or names a defined
                // table, and MergeNegativeFields is a non-null list of numeric item fields. For
                // example, Quantity is allowed there and TaxPercent is not.
                if (item.StartRow >= 0 && item.EndRows >= 0 && !(item.TakeRows < 0) && !(item.TakeRows > 10000) && (item.Table == null || rule.Tables.Any(t => t.Id == item.Table)) && (item.MergeNegativeFields != null && !item.MergeNegativeFields.Any(f => !NumericFields.Contains(f) || !ItemFields.Contains(f)))) continue; Fail("Invalid item table or adjustment.");
            }
            // References are checked only after all fields and tables have passed. By then every
            // ValueRule and its Args list is non-null, and the table ids are known.
            foreach (var value in rule.Fields.Values.Concat(rule.Items.SelectMany(i => i.Fields.Values))) ValidateReferences(value, rule);
            // validation.required must name at least DocumentNumber and TotalWTax, and every entry
            // must be a document field.
            if (rule.Validation == null || rule.Validation.Required == null || rule.Validation.Required.Count == 0 || !rule.Validation.Required.Contains("DocumentNumber") || !rule.Validation.Required.Contains("TotalWTax")) Fail("validation.required privalo turėti DocumentNumber ir TotalWTax.");
            if (rule.Validation.Tolerance < 0 || rule.Validation.Tolerance > 1) Fail("Netinkama sumų tikrinimo paklaida (0..1).");
            foreach (var f in rule.Validation.Required) if (!DocumentFields.Contains(f)) Fail("Nežinomas privalomas laukas: " + f);
            if (rule.FollowingDocument != null) ValidateFollowing(rule.FollowingDocument);
        }

        /// <summary>
        /// Copies the followingDocument section into a temporary RuleDefinition, so the table and
        /// reference checks written for full rules can run on it.
        /// </summary>
        internal static RuleDefinition FollowingExtraction(FollowingDocumentRule following)
        {
            return new RuleDefinition { Id = "following-document", Name = "Following document", RowTolerance = following.RowTolerance, RemoveDiacritics = following.RemoveDiacritics, RepairFontEncoding = following.RepairFontEncoding, Detection = following.Detection, Fields = following.Fields, Items = following.Items, Tables = following.Tables };
        }

        internal static void ValidateFollowing(FollowingDocumentRule following)
        {
            if (following == null) Fail("Missing followingDocument section.");
            if (double.IsNaN(following.RowTolerance) || double.IsInfinity(following.RowTolerance) || following.RowTolerance <= 0 || following.RowTolerance > 20) Fail("Invalid followingDocument rowTolerance.");
            if (following.Detection == null || following.Detection.Count == 0 || following.Detection.Count > 50 || !following.Detection.Any(d => d != null && !d.Exclude)) Fail("followingDocument needs positive detection conditions.");
            foreach (var d in following.Detection) {
                if (d == null || string.IsNullOrWhiteSpace(d.Pattern) || Regex(d.Pattern).IsMatch("")) Fail("Invalid followingDocument detection.");
                ValidateSelector(d.Source);
            }
            var identifiers = new[] { "Code", "Barcode", "Index" };
            // matchBy holds one to three distinct names from Code, Barcode and Index.
            if (following.MatchBy == null || following.MatchBy.Count == 0 || following.MatchBy.Count > 3 || following.MatchBy.Distinct().Count() != following.MatchBy.Count || following.MatchBy.Any(f => !identifiers.Contains(f))) Fail("followingDocument.matchBy supports Code, Barcode and Index.");
            // Only the DocumentNumber key is allowed, and an empty dictionary passes. The values
            // go straight to ValidateValue, so the 1..100 count rule of ValidateFields does not
            // apply here.
            if (following.Fields == null || following.Fields.Keys.Any(f => f != "DocumentNumber")) Fail("followingDocument.fields only supports the source invoice DocumentNumber reference.");
            foreach (var value in following.Fields.Values) ValidateValue(value, 0);
            var extraction = FollowingExtraction(following);
            ValidateTables(extraction);
            if (following.Items == null || following.Items.Count == 0 || following.Items.Count > 100) Fail("followingDocument needs item extraction rules.");
            foreach (var item in following.Items) {
                if (item == null || string.IsNullOrWhiteSpace(item.Pattern) || Regex(item.Pattern).IsMatch("")) Fail("Invalid followingDocument item pattern.");
                ValidateSelector(item.Source);
                ValidateFields(item.Fields, true);
                ValidateBlock(item);
                // Each row must extract SerialNumbers, at least one matchBy identifier and nothing
                // else. With matchBy [Code], the fields {Code, SerialNumbers} pass, but adding
                // Title fails.
                if (!item.Fields.ContainsKey("SerialNumbers") || !following.MatchBy.Any(item.Fields.ContainsKey) || item.Fields.Keys.Any(f => !(identifiers.Contains(f) || f == "SerialNumbers"))) Fail("Following rows need SerialNumbers and an explicit matching identifier (Code, Barcode or Index).");
                // Following rows may not skip zero totals or merge negative fields: SkipZeroTotal
                // must be false and MergeNegativeFields must be an empty, non-null list.
                if (!(!item.SkipZeroTotal && item.MergeNegativeFields != null && item.MergeNegativeFields.Count == 0) || item.StartRow < 0 || item.EndRows < 0 || item.TakeRows < 0 || item.TakeRows > 10000 || (item.Table != null && !following.Tables.Any(t => t.Id == item.Table))) Fail("Invalid followingDocument table or row selection.");
            }
            foreach (var value in following.Fields.Values.Concat(following.Items.SelectMany(i => i.Fields.Values))) ValidateReferences(value, extraction);
        }
        /// <summary>
        /// Table ids must be non-blank and unique, with at most 64 tables. embeddedXml tables are
        /// described by an attachment, a data table and 1..100 distinct column names, and they skip
        /// the coordinate checks. basic and spreadsheet tables need all four edges.
        /// </summary>
        private static void ValidateTables(RuleDefinition rule)
        {
            if (rule.Tables == null || rule.Tables.Count > 64 || rule.Tables.Any(t => t == null || string.IsNullOrWhiteSpace(t.Id)) || rule.Tables.GroupBy(t => t.Id).Any(g => g.Count() != 1)) Fail("Invalid table definitions.");
            foreach (var table in rule.Tables) {
                if (table.Page < 0 || (table.Algorithm != "basic" && table.Algorithm != "spreadsheet" && table.Algorithm != "embeddedXml")) Fail("Invalid table page or algorithm.");
                if (table.Algorithm == "embeddedXml") {
                    if (string.IsNullOrWhiteSpace(table.Attachment) || string.IsNullOrWhiteSpace(table.DataTable) || table.Columns == null || table.Columns.Count == 0 || table.Columns.Count > 100 || table.Columns.Any(string.IsNullOrWhiteSpace) || table.Columns.Distinct().Count() != table.Columns.Count) Fail("Invalid embedded XML table.");
                    continue;
                }
                foreach (var coordinate in new[] { table.Left, table.Bottom, table.Right, table.Top })
                {
                    // Each edge must name left, right, top or bottom, have Match of -1 or more,
                    // and use finite numbers within ±10000. A null Value or Fallback is checked as
                    // 0.
                    if (coordinate == null || !new[] { "left", "right", "top", "bottom" }.Contains(coordinate.Edge) || coordinate.Match < -1 || new[] { coordinate.Value ?? 0, coordinate.Offset, coordinate.Scale, coordinate.Fallback ?? 0 }.Any(n => double.IsNaN(n) || double.IsInfinity(n) || Math.Abs(n) > 10000)) Fail("Invalid table coordinate.");
                    if (coordinate.Pattern != null && Regex(coordinate.Pattern).IsMatch("")) Fail("Table anchors cannot match empty text.");
                }
            }
            // Allows up to ten balances. Each links a numeric document field to three distinct
            // numeric item fields, with a MaxDifference in 0..1.
            if (rule.Balances == null || rule.Balances.Count > 10) Fail("Invalid balances.");
            foreach (var balance in rule.Balances)
            {
                if (!(balance != null && NumericFields.Contains(balance.DocumentField ?? "") && DocumentFields.Contains(balance.DocumentField ?? "") && new[] { balance.ItemField, balance.BaseField, balance.TotalField }.All(f => NumericFields.Contains(f ?? "") && ItemFields.Contains(f ?? "")) && balance.ItemField != balance.BaseField && balance.ItemField != balance.TotalField && balance.BaseField != balance.TotalField && balance.MaxDifference >= 0 && balance.MaxDifference <= 1)) Fail("Invalid balance fields or tolerance.");
            }
        }
        /// <summary>
        /// Recurses through Args, so nested cell, tableText and blockText ops must also name a
        /// defined table. A ColumnName must be one of that table's columns.
        /// </summary>
        private static void ValidateReferences(ValueRule value, RuleDefinition rule)
        {
            if (new[]{"cell","tableText","blockText"}.Contains(value.Op) && !rule.Tables.Any(t => t.Id == value.Table)) Fail("Unknown table reference: " + value.Table);
            if (value.ColumnName != null && !rule.Tables.Any(t => t.Id == value.Table && t.Columns.Contains(value.ColumnName))) Fail("Unknown data column: " + value.ColumnName);
            foreach (var arg in value.Args) ValidateReferences(arg, rule);
        }
        /// <summary>
        /// The item flag picks which name set the keys are checked against. Each entry's expression
        /// is then validated from depth 0.
        /// </summary>
        private static void ValidateFields(Dictionary<string, ValueRule> fields, bool item)
        {
            if (fields == null || fields.Count == 0 || fields.Count > 100) Fail("Netinkamas fields objektas.");
            foreach (var kv in fields){if (!(item?ItemFields:DocumentFields).Contains(kv.Key))Fail("Nežinomas laukas: "+kv.Key);ValidateValue(kv.Value,0);}
        }
        /// <summary>
        /// The table maps each op to its exact argument count, where -1 means one or more: subtract
        /// needs exactly 2 args and concat 1 to 50. Depth grows by one per nested argument and
        /// fails above 16, so an expression can have at most 17 levels.
        /// </summary>
        private static void ValidateValue(ValueRule value, int depth)
        {
            if (value == null || depth > 16) Fail("Tuščia arba per gili lauko išraiška.");
            var allowed = new Dictionary<string, int>{{"extract",0},{"literal",0},{"field",0},{"group",0},{"sumItems",0},{"coalesce",-1},{"concat",-1},{"add",-1},{"subtract",2},{"multiply",2},{"divide",2},{"round",2},{"regex",1},{"replace",1},{"upper",1},{"label",1},{"joinLines",1},{"afterLine",2},{"removeLine",2},{"excludeLines",1},{"appendIfMatch",2},{"number",1},{"tryNumber",1},{"itemText",0},{"cell",0},{"firstItem",0},{"singleItemValue",0},{"ifMatch",3},{"isMatch",1},{"addDays",2},{"serialRanges",1},{"rowText",0},{"tableText",0},{"blockText",0},{"date",1}};
            if (value.Op==null||!allowed.ContainsKey(value.Op)) Fail("Nežinoma operacija: "+value.Op);
            if (value.Args==null||value.Args.Count>50||(allowed[value.Op]>=0&&value.Args.Count!=allowed[value.Op])||(allowed[value.Op]==-1&&value.Args.Count==0)) Fail("Netinkami argumentai: "+value.Op);
            if (value.Op=="literal"&&value.Value==null) Fail("literal reikalingas value.");
            if ((value.Op=="field"||value.Op=="sumItems")&&string.IsNullOrWhiteSpace(value.Field)) Fail("Operacijai reikalingas field.");
            if(value.Op=="sumItems")if(!ItemFields.Contains(value.Field??""))Fail("Nežinomas sumItems laukas.");
            // Strips the 9-character document. prefix, so document.Total becomes Total.
            string fieldName=(value.Field??"").StartsWith("document.",StringComparison.Ordinal)?value.Field.Substring(9):value.Field;
            // A field op may name any document field, with or without the prefix, or an item field
            // without it: Quantity passes, document.Quantity fails.
            if(value.Op=="field"){ if(!DocumentFields.Contains(fieldName??"")){ if((value.Field??"").StartsWith("document.",StringComparison.Ordinal)||!ItemFields.Contains(fieldName??""))Fail("Nežinomas field.");} }
            if (value.Match<-1)Fail("match gali būti -1 arba neneigiamas skaičius.");
            if ((value.Op=="extract"||value.Op=="group")&&string.IsNullOrEmpty(value.Group)) Fail("Trūksta group.");
            ValidateSelector(value.Source);
            if (value.Pattern!=null) Regex(value.Pattern);
            if (value.RowPattern!=null) Regex(value.RowPattern);
            if (value.ColumnPattern!=null) Regex(value.ColumnPattern);
            if (value.Replacement!=null&&value.Pattern==null) Fail("replacement reikalingas pattern.");
            // A null separator also fails, since it equals none of the three allowed values.
            if (value.DecimalSeparator != "." && value.DecimalSeparator != "," && value.DecimalSeparator != "auto") Fail("decimalSeparator gali būti . arba ,");
            if (value.DateFormats == null || value.DateFormats.Length == 0 || value.DateFormats.Any(string.IsNullOrWhiteSpace)) Fail("Netinkami dateFormats.");
            foreach (var arg in value.Args) ValidateValue(arg, depth + 1);
            if(value.DateCulture==null)Fail("Invalid dateCulture.");
            // Throws CultureNotFoundException for a culture name .NET does not know, which rejects
            // the rule.
            CultureInfo.GetCultureInfo(value.DateCulture);
            if((value.Op=="regex"||value.Op=="replace"||value.Op=="excludeLines"||value.Op=="appendIfMatch"||value.Op=="label"||value.Op=="ifMatch"||value.Op=="isMatch")&&value.Pattern==null)Fail("Pattern is required.");
            if(value.Op=="replace"&&value.Replacement==null)Fail("Replacement is required.");
            // Table lookups need a table name, Row of at least -10000, Column of at least -1, Page
            // of at least 1 and TakeRows within 0..10000.
            if(new[]{"cell","tableText","blockText"}.Contains(value.Op)&&!(!string.IsNullOrWhiteSpace(value.Table)&&!(value.Row< -10000)&&value.Column>=-1&&!(value.Page<1)&&!(value.TakeRows<0)&&!(value.TakeRows>10000)))Fail("Invalid cell reference.");
            if((value.Op=="firstItem"||value.Op=="singleItemValue")&&!ItemFields.Contains(value.Field??""))Fail("Invalid firstItem field.");
        }
        /// <summary>
        /// A block start pattern is accepted only on an item bound to a table that does not take
        /// the whole text, and it may not match empty text.
        /// </summary>
        private static void ValidateBlock(ItemRule item)
        {
            if(item.StopPattern!=null)Regex(item.StopPattern);
            if(item.BlockStartPattern==null)return;
            if(item.Table==null||item.WholeText||Regex(item.BlockStartPattern).IsMatch(""))Fail("Invalid item block.");
        }

        /// <summary>
        /// Coordinates are fractions from 0 to 1, and each From must be strictly below its To, so
        /// XFrom 0.5 with XTo 0.5 fails. Without an anchor pattern, Offset must be non-negative.
        /// </summary>
        private static void ValidateSelector(TextSelector source)
        {
            if (source == null) Fail("Tuščias source objektas.");
            var coordinates = new[] { source.XFrom, source.XTo, source.YFrom, source.YTo };
            if (!(source.Page >= 0 && source.AnchorMatch >= -1 &&
                  (source.Take == null || (source.Take >= 0 && source.Take <= 10000)) &&
                  (source.AnchorPattern != null || source.Offset >= 0) &&
                  !coordinates.Any(v => double.IsNaN(v) || double.IsInfinity(v) || v < 0 || v > 1) &&
                  !(source.XFrom >= source.XTo) && !(source.YFrom >= source.YTo)))
                Fail("Netinkamos source koordinatės arba eilučių parinkimas.");
            foreach (var p in new[]{source.AnchorPattern,source.StartPattern,source.EndPattern})if(p!=null)Regex(p);
        }

        /// <summary>
        /// Every validation failure goes through here, so the first broken check throws
        /// InvalidDataException and ends validation.
        /// </summary>
        private static void Fail(string message) { throw new InvalidDataException(message); }
    }
}
