/*
 * Picks a rule for a PDF and runs it, or, when the caller allows it, asks an AI generator for a
 * new rule or for an extension that also covers a following PDF. Rules live in a snapshot that
 * SetRules replaces as a whole. ParseAsync reads that snapshot at the start and reads it again
 * after generation, so the checks on a generated rule use the newest rules. Generated rules come
 * back only as JSON in the result. Each one must win detection for the PDF, but it is not added to
 * the snapshot here.
 */
using PdfPigRuleParser.Ai;
using PdfPigRuleParser.Parsing;
using PdfPigRuleParser.Rules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PdfPigRuleParser
{
    public sealed class PdfRuleParser
    {
        /// <summary>
        /// The snapshot is built completely and then published, so a reader holding one reference
        /// sees rules and issues that belong together.
        /// </summary>
        private Snapshot _snapshot;
        private readonly IRuleGenerator _generator;
        private readonly RuleGeneration _generation = new RuleGeneration();

        public PdfRuleParser(IEnumerable<string> ruleJsons, IRuleGenerator generator = null)
        {
            _generator = generator;
            SetRules(ruleJsons);
        }

        public int RuleCount => Volatile.Read(ref _snapshot).Rules.Length;
        public IReadOnlyList<PdfRuleLoadIssue> RuleLoadIssues => Volatile.Read(ref _snapshot).Issues;

        /// <summary>
        /// A rule that fails with one of the listed exceptions becomes an issue keyed by its
        /// position in ruleJsons and is skipped. Any other exception propagates before the
        /// exchange, so the previous snapshot stays in place.
        /// </summary>
        public void SetRules(IEnumerable<string> ruleJsons)
        {
            if (ruleJsons == null) throw new ArgumentNullException(nameof(ruleJsons));
            var loaded = new List<KeyValuePair<int, RuleDefinition>>();
            var issues = new List<PdfRuleLoadIssue>();
            var index = 0;
            foreach (var json in ruleJsons)
            {
                try { loaded.Add(new KeyValuePair<int, RuleDefinition>(index, RuleJson.Read(json))); }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is JsonException || ex is ArgumentException || ex is TimeoutException)
                { issues.Add(new PdfRuleLoadIssue { Index = index, Message = ex.Message }); }
                index++;
            }
            // IDs are compared ignoring case, and every copy of a duplicate is dropped rather than
            // keeping the first. Example: inputs 0, 1 and 2 with IDs A, b and a load only rule b
            // and add issues for indexes 0 and 2.
            var duplicates = new HashSet<string>(
                loaded.GroupBy(e => e.Value.Id, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key),
                StringComparer.OrdinalIgnoreCase);
            foreach (var entry in loaded.Where(e => duplicates.Contains(e.Value.Id)))
                issues.Add(new PdfRuleLoadIssue { Index = entry.Key, RuleId = entry.Value.Id, Message = "Duplicate rule ID; all copies were excluded." });

            // A single exchange publishes the new rules, so a parse already in progress keeps the
            // snapshot it read.
            Interlocked.Exchange(ref _snapshot, new Snapshot
            {
                Rules = loaded.Where(e => !duplicates.Contains(e.Value.Id)).Select(e => e.Value).ToArray(),
                Issues = issues.AsReadOnly()
            });
        }

        public async Task<PdfRuleParseResult> ParseAsync(
            byte[] pdfBytes,
            PdfRuleParseOptions options = null,
            CancellationToken cancellationToken = default,
            IProgress<RuleGenerationProgress> progress = null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (pdfBytes == null || pdfBytes.Length == 0) throw new ArgumentException("PDF data is empty.", nameof(pdfBytes));
            // Copying the arrays keeps later changes by the caller away from the background PDF
            // loading.
            var bytes = (byte[])pdfBytes.Clone();
            options = options ?? new PdfRuleParseOptions();
            var fileName = options.FileName;
            var password = options.Password;
            var requestedRule = options.RuleId;
            var allowAi = options.AllowAiGeneration;
            var notes = options.UserInstructions;
            var followingBytes = options.FollowingPdfBytes == null ? null : (byte[])options.FollowingPdfBytes.Clone();
            var followingName = options.FollowingFileName;
            var followingPassword = options.FollowingPassword;
            // The snapshot is read once, so detection and lookup by ID see the same rule set.
            var snapshot = Volatile.Read(ref _snapshot);
            // The token only stops the load from starting. Cancellation is checked again once
            // loading is done.
            var input = await Task.Run(() => PdfInput.FromBytes(bytes, fileName, password), cancellationToken).ConfigureAwait(false);
            var followingInput = followingBytes == null ? null : await Task.Run(() => PdfInput.FromBytes(followingBytes, followingName, followingPassword), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            var engine = new RuleEngine();
            // With no RuleId, detection chooses the rule. Otherwise the ID is matched ignoring
            // case, and SingleOrDefault cannot find two matches because SetRules drops
            // case-insensitive duplicates.
            var rule = string.IsNullOrWhiteSpace(requestedRule) ? engine.Detect(snapshot.Rules, input) : snapshot.Rules.SingleOrDefault(r => string.Equals(r.Id, requestedRule, StringComparison.OrdinalIgnoreCase));
            if (rule != null)
            {
                var parsed = engine.Parse(rule, input);
                if (followingInput == null) { cancellationToken.ThrowIfCancellationRequested(); return Result(parsed, null); }
                var followingParser = new FollowingDocumentParser();
                // If the rule already handles the following PDF, its data is merged into the
                // parsed document. If not, an AI-generated extension of the rule is required.
                if (followingParser.Matches(rule.FollowingDocument, followingInput))
                {
                    parsed.FollowingDocument = followingParser.Apply(rule.FollowingDocument, followingInput, parsed.Document);
                    cancellationToken.ThrowIfCancellationRequested();
                    return Result(parsed, null);
                }
                // Throwing here instead of returning RuleNotFound tells the host that the invoice
                // matched and only the following PDF needs a rule extension.
                if (!allowAi) throw new FollowingRuleRequiredException("Extend this invoice JSON rule with a followingDocument section for the supplied following PDF.");
                if (_generator == null) throw new InvalidOperationException("AI generation was requested but no generator is configured.");
                var extensionRuleJson = RuleJson.Write(rule);
                var generatedExtension = await _generation.GenerateWithCheckAsync(_generator, input, followingInput, notes, extensionRuleJson, cancellationToken, progress: progress, preserveInvoiceRule: true).ConfigureAwait(false);
                var extendedParse = _generation.Preview(generatedExtension.ResponseJson, input, followingInput);
                cancellationToken.ThrowIfCancellationRequested();

                // Apply changes only to the rule that resolved, never to replacement
                // data selected by a later snapshot.
                var currentRules = Volatile.Read(ref _snapshot).Rules;
                var latestRule = currentRules.SingleOrDefault(r => r.Id == rule.Id);
                // Comparing the serialized forms catches any edit SetRules made to this rule while
                // generation was awaited, not just its removal.
                if (latestRule == null || RuleJson.Write(latestRule) != RuleJson.Write(rule)) throw new InvalidDataException("The invoice rule changed during AI generation. Reload it before extending it.");

                // The extension is checked in place of the old rule among the current rules, so it
                // must still win detection against every other rule for this PDF.
                EnsureWinner(currentRules.Where(r => r.Id != rule.Id).Concat(new[] { generatedExtension.Rule }), generatedExtension.Rule, input);
                var extended = Result(extendedParse, generatedExtension.RuleJson);
                extended.IsRuleExtension = true;
                return extended;
            }
            // A rule requested by ID that cannot be found never falls through to AI generation,
            // even when AI is allowed.
            if (!string.IsNullOrWhiteSpace(requestedRule) || !allowAi) return new PdfRuleParseResult { Status = PdfRuleParseStatus.RuleNotFound };
            if (_generator == null) throw new InvalidOperationException("AI generation was requested but no generator is configured.");
            var generated = await _generation.GenerateWithCheckAsync(_generator, input, followingInput, notes, null, cancellationToken: cancellationToken, progress: progress).ConfigureAwait(false);
            var generatedParse = _generation.Preview(generated.ResponseJson, input, followingInput);
            cancellationToken.ThrowIfCancellationRequested();
            // Reading the snapshot again picks up any SetRules call made during generation, so the
            // ID-clash and winner checks use the newer rules.
            snapshot = Volatile.Read(ref _snapshot);
            if (snapshot.Rules.Any(r => string.Equals(r.Id, generated.Rule.Id, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("The generated rule ID already exists. The host must explicitly review any replacement.");
            EnsureWinner(snapshot.Rules.Concat(new[] { generated.Rule }), generated.Rule, input);
            return Result(generatedParse, generated.RuleJson);
        }

        /// <summary>
        /// Builds a prompt through the same RuleGeneration helper without calling a generator. Both
        /// PDFs are parsed on the calling thread, and preserveInvoiceRule is always false here.
        /// </summary>
        public string PrepareAiPrompt(byte[] pdfBytes, PdfRuleParseOptions options = null, string existingRuleJson = null)
        {
            options = options ?? new PdfRuleParseOptions();
            var input = PdfInput.FromBytes(pdfBytes, options.FileName, options.Password);
            var followingInput = options.FollowingPdfBytes == null ? null : PdfInput.FromBytes(options.FollowingPdfBytes, options.FollowingFileName, options.FollowingPassword);
            return _generation.PreparePrompt(input, followingInput, options.UserInstructions, existingRuleJson, preserveInvoiceRule: false);
        }

        /// <summary>
        /// Runs detection over the candidate set and throws unless the generated rule is the one
        /// chosen, including when no rule matches at all.
        /// </summary>
        private static void EnsureWinner(IEnumerable<RuleDefinition> rules, RuleDefinition generated, PdfInput input)
        {
            var winner = new RuleEngine().Detect(rules, input);
            if (winner == null || winner.Id != generated.Id) throw new InvalidDataException("The generated rule would not be selected for this PDF.");
        }

        /// <summary>
        /// UsedAi is derived from whether generated JSON is present, so plain parses pass null.
        /// </summary>
        private static PdfRuleParseResult Result(ParseResult parsed, string generatedJson)
        {
            return new PdfRuleParseResult
            {
                Status = PdfRuleParseStatus.Parsed,
                RuleId = parsed.RuleId,
                RuleName = parsed.RuleName,
                Document = parsed.Document,
                AiArithmeticCheck = parsed.AiArithmeticCheck,
                FollowingDocument = parsed.FollowingDocument,
                UsedAi = generatedJson != null,
                GeneratedRuleJson = generatedJson
            };
        }

        private sealed class Snapshot
        {
            public RuleDefinition[] Rules;
            public IReadOnlyList<PdfRuleLoadIssue> Issues;
        }
    }
}
