/*
 * Collects the text of every embedded resource whose name starts with the default-rules prefix and
 * returns it as a read-only list, one UTF-8 string per resource.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace PdfPigRuleParser
{
    public static class PdfRuleDefaults
    {
        /// <summary>
        /// Returns the JSON text of the bundled default rules (embedded in the assembly).
        /// </summary>
        public static IReadOnlyList<string> GetRuleJsons()
        {
            var assembly = typeof(PdfRuleDefaults).Assembly;
            var rules = new List<string>();
            // Sorting by name gives a repeatable order, so a load-issue index points to the same
            // resource on every run.
            foreach (var name in assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("PdfPigRuleParser.DefaultRules."))
                .OrderBy(n => n))
            {
                using (var resource = assembly.GetManifestResourceStream(name))
                using (var reader = new StreamReader(resource, Encoding.UTF8))
                    rules.Add(reader.ReadToEnd());
            }
            return rules.AsReadOnly();
        }
    }
}
