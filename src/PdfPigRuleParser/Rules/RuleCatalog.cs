/*
 * Manages a directory of JSON rule files. Reload reads each *.json file, records failures and
 * duplicate IDs as diagnostics, and exposes the rules that remain. SaveApproved checks a rule
 * against a sample PDF, writes it to disk and then calls Reload. Rules and Diagnostics are both
 * replaced at the end of each reload.
 */
using Newtonsoft.Json;
using PdfPigRuleParser.Parsing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PdfPigRuleParser.Rules
{
    public sealed class RuleCatalog
    {
        public RuleCatalog(string directory)
        {
            DirectoryPath = Path.GetFullPath(directory);
            Reload();
        }

        public string DirectoryPath { get; }
        public IReadOnlyList<RuleDefinition> Rules { get; private set; }
        public IReadOnlyList<string> Diagnostics { get; private set; }

        public void Reload()
        {
            // Creating the directory first lets a new catalog load with no rules instead of
            // failing.
            Directory.CreateDirectory(DirectoryPath);
            var loaded = new List<KeyValuePair<string, RuleDefinition>>();
            var diagnostics = new List<string>();
            foreach (var path in Directory.GetFiles(DirectoryPath, "*.json").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    // Files larger than 1 MB are rejected by their length before any text is read.
                    if (new FileInfo(path).Length > 1024 * 1024) throw new InvalidDataException("Failas viršija 1 MB.");
                    loaded.Add(new KeyValuePair<string, RuleDefinition>(Path.GetFileName(path), RuleJson.Read(File.ReadAllText(path, Encoding.UTF8))));
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is JsonException || ex is ArgumentException || ex is TimeoutException)
                {
                    diagnostics.Add(Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            // Duplicate IDs are compared ignoring case. Every copy is excluded, and one diagnostic
            // lists all of their file names.
            var duplicates = loaded.GroupBy(e => e.Value.Id, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToList();
            foreach (var group in duplicates)
                diagnostics.Add("Dubliuojasi id " + group.Key + ": " + string.Join(", ", group.Select(e => e.Key)));
            var duplicateIds = new HashSet<string>(duplicates.Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
            Rules = loaded.Where(e => !duplicateIds.Contains(e.Value.Id)).Select(e => e.Value).ToList().AsReadOnly();
            Diagnostics = diagnostics.AsReadOnly();
        }

        public string SaveApproved(string json, PdfInput sample, bool replaceExisting)
        {
            var rule = RuleJson.Read(json);
            var engine = new RuleEngine();
            // Parsing the sample first surfaces any error from the rule before anything is
            // written.
            engine.Parse(rule, sample);
            // The candidate takes the place of any loaded rule with the same ID and must then win
            // detection for the sample.
            var winner = engine.Detect(Rules.Where(r => r.Id != rule.Id).Concat(new[] { rule }), sample);
            if (winner == null || winner.Id != rule.Id)
                throw new InvalidDataException("Šiam PDF būtų parinkta kita taisyklė. Patikslinkite atpažinimą arba prioritetą.");

            // Scanning the files on disk, rather than Rules, also finds files that Reload excluded
            // as duplicates. Files that cannot be read are skipped here.
            var sameId = Directory.GetFiles(DirectoryPath, "*.json").Where(p =>
            { try { return RuleJson.Read(File.ReadAllText(p)).Id == rule.Id; } catch { return false; } }).ToList();
            if (sameId.Count > 1)
                throw new InvalidDataException("Pirmiausia pašalinkite besidubliuojančius taisyklių id.");
            // An existing file keeps its name, and a new rule is saved as its ID plus .json.
            var path = sameId.SingleOrDefault() ?? Path.Combine(DirectoryPath, rule.Id + ".json");
            if (File.Exists(path) && !replaceExisting)
                throw new IOException("Taisyklė jau yra. Pakeitimą reikia patvirtinti.");
            // The rule is written to a dot-prefixed .tmp file first and then swapped in, so the
            // target file is never half written. The .tmp name does not match the *.json pattern.
            var temporary = Path.Combine(DirectoryPath, "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllText(temporary, RuleJson.Write(rule), new UTF8Encoding(false));
                // File.Replace keeps the previous rule file as a .backup copy beside the new one.
                if (File.Exists(path)) File.Replace(temporary, path, path + ".backup", true);
                else File.Move(temporary, path);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            Reload();
            return path;
        }
    }
}
