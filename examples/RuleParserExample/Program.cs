/*
 * Parses one invoice PDF from the command line and prints what was extracted. The parser gets the
 * built-in rule JSON plus the rules stored in the settings' rule folder. If the settings name a
 * provider other than "Manual", an API rule generator is built and its connection is tested first,
 * and the parser may use it to write a rule. A rule written that way is saved back to the folder
 * with the parsed PDF as its sample. The run exits with 1 for missing arguments, 2 when no rule
 * fits and 0 otherwise.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PdfPigRuleParser;
using PdfPigRuleParser.Ai;
using PdfPigRuleParser.Parsing;
using PdfPigRuleParser.Rules;

namespace RuleParserExample
{
    /// <summary>
    /// The host's part: parses a PDF with the default rules and the rule folder's rules, lets the
    /// configured AI service write a rule when none fits, and saves that rule to the folder.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Both the settings file and the invoice path are required; a third argument, the
            // following PDF, is optional.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: RuleParserExample settings.json invoice.pdf [following.pdf]");
                return 1;
            }
            var settings = AiSettings.Load(args[0]);
            var catalog = new RuleCatalog(settings.RulesDirectory);
            Console.WriteLine("Rule folder " + catalog.DirectoryPath + ": " + catalog.Rules.Count + " rule(s)");
            foreach (var diagnostic in catalog.Diagnostics) Console.WriteLine("  " + diagnostic);

            // Stays null for the "Manual" provider, which also turns AI generation off in the
            // options below and makes the no-rule branch print a prompt.
            ApiRuleGenerator generator = null;
            if (settings.Provider != "Manual")
            {
                // The provider name is also the key into the settings' profiles, so every provider
                // except "Manual" needs a matching profile entry.
                generator = new ApiRuleGenerator(settings.Provider, settings.Profiles[settings.Provider], new HttpClient());
                // Awaited before the PDF is read, so a failing connection ends the run before any
                // parsing starts.
                await generator.TestConnectionAsync(CancellationToken.None);
                Console.WriteLine(settings.Provider + " API: connected");
            }
            // Each catalog rule is written back to JSON and appended after the defaults, so the
            // parser receives one sequence of rule JSON strings.
            var parser = new PdfRuleParser(PdfRuleDefaults.GetRuleJsons().Concat(catalog.Rules.Select(RuleJson.Write)), generator);
            foreach (var issue in parser.RuleLoadIssues) Console.WriteLine("Rule " + issue.Index + " " + issue.RuleId + ": " + issue.Message);

            var pdf = File.ReadAllBytes(args[1]);
            var options = new PdfRuleParseOptions
            {
                FileName = Path.GetFileName(args[1]),
                AllowAiGeneration = generator != null,
                FollowingPdfBytes = args.Length > 2 ? File.ReadAllBytes(args[2]) : null
            };
            var result = await parser.ParseAsync(pdf, options, progress: new Progress<RuleGenerationProgress>(p => Console.WriteLine(p.Message)));
            if (result.Status == PdfRuleParseStatus.RuleNotFound)
            {
                Console.WriteLine("No rule fits this PDF.");
                // With the "Manual" provider the user hands this prompt to an AI service by hand.
                if (generator == null) Console.WriteLine(parser.PrepareAiPrompt(pdf, options));
                return 2;
            }

            Console.WriteLine("Rule: " + result.RuleId + " (" + result.RuleName + ")" + (result.UsedAi ? ", written by AI" : ""));
            Console.WriteLine(result.Document);
            if (result.FollowingDocument != null)
            {
                Console.WriteLine("Following document: " + result.FollowingDocument.ExtractedCount + " serial(s), " + result.FollowingDocument.AssignedCount + " assigned, " + result.FollowingDocument.DuplicateCount + " duplicate(s)");
                foreach (var warning in result.FollowingDocument.Warnings) Console.WriteLine("  " + warning);
            }
            if (result.AiArithmeticCheck != null) Console.WriteLine("AI arithmetic check: " + result.AiArithmeticCheck.Status + ": " + result.AiArithmeticCheck.Summary);
            // Set only when a rule was generated in this run; the PDF is rebuilt with the same
            // file name and password so the catalog can store it as the rule's sample.
            if (result.GeneratedRuleJson != null)
            {
                var sample = PdfInput.FromBytes(pdf, options.FileName, options.Password);
                Console.WriteLine("Rule saved: " + catalog.SaveApproved(result.GeneratedRuleJson, sample, result.IsRuleExtension));
            }
            return 0;
        }
    }
}
