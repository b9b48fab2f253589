using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using PdfPigRuleParser.Rules;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace PdfPigRuleParser.Parsing
{
    public sealed class PdfWord
    {
        public string Text { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
        public double Top { get; set; }
        public double Bottom { get; set; }
    }

    public sealed class PdfPage
    {
        public int Number { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<PdfWord> Words { get; set; }
    }

    /// <summary>
    /// One visual row of selected text. Y is the baseline of the row's first word, in PDF points
    /// from the bottom of the page.
    /// </summary>
    public sealed class TextRow
    {
        public int Page { get; set; }
        public double Y { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// A PDF read once into pages of words, with its attachments. Rules select text from it by
    /// page fractions and anchors; tables reopen SourceBytes.
    /// </summary>
    public sealed class PdfInput
    {
        /// <summary>
        /// A font that declares WinAnsi but gets Windows-1257 bytes shows these letters in place
        /// of the Lithuanian ones at the same positions below.
        /// </summary>
        private const string Garbled = "àèëáðøûþÐÞæÀÈÆËÁØÛ";
        private const string Lithuanian = "ąčėįšųūžŠŽęĄČĘĖĮŲŪ";

        private string _fileName;
        private Dictionary<string, byte[]> _attachments;
        private PdfInput _learning;

        public List<PdfPage> Pages { get; private set; }
        public byte[] SourceBytes { get; private set; }
        public string Password { get; private set; }
        public bool WasFontEncodingRepaired { get; private set; }

        public static PdfInput FromBytes(byte[] bytes, string fileName, string password)
        {
            using (var document = PdfDocument.Open(bytes, new ParsingOptions { Password = password }))
            {
                var input = new PdfInput { _fileName = fileName, SourceBytes = bytes, Password = password, _attachments = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) };
                input.Pages = document.GetPages().Select(p => new PdfPage
                {
                    Number = p.Number,
                    Width = p.Width,
                    Height = p.Height,
                    Words = p.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).Select(w => new PdfWord { Text = w.Text, Left = w.BoundingBox.Left, Right = w.BoundingBox.Right, Top = w.BoundingBox.Top, Bottom = w.BoundingBox.Bottom }).ToList()
                }).ToList();
                if (document.Advanced.TryGetEmbeddedFiles(out IReadOnlyList<EmbeddedFile> files))
                    foreach (var file in files) input._attachments[file.Name] = file.Bytes.ToArray();
                return input;
            }
        }

        /// <summary>
        /// Gives the embedded file's bytes, or null when the PDF has no file of that name.
        /// </summary>
        public byte[] Attachment(string name)
        {
            return _attachments.TryGetValue(name, out byte[] bytes) ? bytes : null;
        }

        /// <summary>
        /// The view rules are learned and repaired on: where the font encoding garbles the
        /// Lithuanian letters, a copy with them read back, else this input.
        /// </summary>
        public PdfInput ForLearning()
        {
            if (_learning != null) return _learning;
            var pages = Pages.Select(p => new PdfPage { Number = p.Number, Width = p.Width, Height = p.Height, Words = p.Words.Select(w => new PdfWord { Text = Repair(w.Text), Left = w.Left, Right = w.Right, Top = w.Top, Bottom = w.Bottom }).ToList() }).ToList();
            bool repaired = pages.SelectMany(p => p.Words).Zip(Pages.SelectMany(p => p.Words), (a, b) => a.Text != b.Text).Any(changed => changed);
            _learning = !repaired ? this : new PdfInput { _fileName = _fileName, _attachments = _attachments, SourceBytes = SourceBytes, Password = Password, Pages = pages, WasFontEncodingRepaired = true };
            _learning._learning = _learning;
            return _learning;
        }

        private static string Repair(string text)
        {
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                int index = Garbled.IndexOf(chars[i]);
                if (index >= 0) chars[i] = Lithuanian[index];
            }
            return new string(chars);
        }

        public string Text(TextSelector source, double rowTolerance, bool removeDiacritics)
        {
            return string.Join("\n", Select(source, rowTolerance, removeDiacritics).Select(r => r.Text));
        }

        /// <summary>
        /// Selects visual rows, top to bottom and page by page. Anchors and their offsets count
        /// full-width rows; the X crop comes after them unless GroupByColumn crops first.
        /// Without an anchor, Offset and Take count the cropped rows.
        /// </summary>
        public List<TextRow> Select(TextSelector source, double rowTolerance, bool removeDiacritics)
        {
            var rows = new List<KeyValuePair<PdfPage, List<PdfWord>>>();
            foreach (var page in Pages.Where(p => source.Page == 0 || p.Number == source.Page))
            {
                // Y starts at the bottom of the page, so yFrom is the lower edge of the region.
                var words = page.Words.Where(w => Between((w.Top + w.Bottom) / 2, source.YFrom * page.Height, source.YTo * page.Height)
                    && (!source.GroupByColumn || InColumn(w, source, page)));
                rows.AddRange(Rows(words, rowTolerance).Select(r => new KeyValuePair<PdfPage, List<PdfWord>>(page, r)));
            }
            if (source.AnchorPattern != null)
            {
                var anchors = rows.Select((r, i) => i).Where(i => RuleJson.Regex(source.AnchorPattern).IsMatch(Join(rows[i].Value, removeDiacritics))).ToList();
                int anchor = source.AnchorMatch == -1 ? anchors.Count - 1 : source.AnchorMatch;
                if (anchor < 0 || anchor >= anchors.Count) return new List<TextRow>();
                int first = anchors[anchor] + source.Offset;
                rows = Enumerable.Range(first, source.Take ?? 1).Where(i => i >= 0 && i < rows.Count).Select(i => rows[i]).ToList();
            }
            var selected = rows.Select(r => new { Page = r.Key, Words = r.Value.Where(w => InColumn(w, source, r.Key)).ToList() })
                .Where(r => r.Words.Count > 0)
                .Select(r => new TextRow { Page = r.Page.Number, Y = r.Words[0].Bottom, Text = Join(r.Words, removeDiacritics) }).ToList();
            if (source.StartPattern != null)
            {
                int start = selected.FindIndex(r => RuleJson.Regex(source.StartPattern).IsMatch(r.Text));
                selected = start < 0 ? new List<TextRow>() : selected.Skip(start + 1).ToList();
            }
            if (source.EndPattern != null)
            {
                int end = selected.FindIndex(r => RuleJson.Regex(source.EndPattern).IsMatch(r.Text));
                if (end >= 0) selected = selected.Take(end).ToList();
            }
            if (source.AnchorPattern == null) selected = selected.Skip(source.Offset).Take(source.Take ?? int.MaxValue).ToList();
            return selected;
        }

        /// <summary>
        /// The PDF DATA handed to the AI: each page with its size, each row with its Y and each
        /// word with its left X, all in PDF points.
        /// </summary>
        public string ExportLayout()
        {
            var layout = new StringBuilder("FILE " + _fileName + "\n");
            foreach (var page in Pages)
            {
                layout.AppendLine(string.Format(CultureInfo.InvariantCulture, "PAGE {0} width={1:0.#} height={2:0.#}", page.Number, page.Width, page.Height));
                foreach (var row in Rows(page.Words, 3.0))
                    layout.AppendLine(string.Format(CultureInfo.InvariantCulture, "y={0:0.#}: ", row[0].Bottom) + string.Join(" ", row.Select(w => string.Format(CultureInfo.InvariantCulture, "[x={0:0.#}] {1}", w.Left, w.Text))));
            }
            return layout.ToString();
        }

        /// <summary>
        /// Groups words into visual rows, top to bottom: a word joins the row whose first word's
        /// baseline lies within the tolerance. Words in a row go left to right.
        /// </summary>
        private static List<List<PdfWord>> Rows(IEnumerable<PdfWord> words, double tolerance)
        {
            var rows = new List<List<PdfWord>>();
            foreach (var word in words.OrderByDescending(w => w.Bottom).ThenBy(w => w.Left))
            {
                var row = rows.LastOrDefault();
                if (row == null || Math.Abs(row[0].Bottom - word.Bottom) > tolerance) rows.Add(row = new List<PdfWord>());
                row.Add(word);
            }
            return rows.Select(r => r.OrderBy(w => w.Left).ToList()).ToList();
        }

        private static bool InColumn(PdfWord word, TextSelector source, PdfPage page)
        {
            return Between((word.Left + word.Right) / 2, source.XFrom * page.Width, source.XTo * page.Width);
        }

        private static bool Between(double value, double from, double to)
        {
            return value >= from && value <= to;
        }

        private static string Join(List<PdfWord> words, bool removeDiacritics)
        {
            var text = string.Join(" ", words.Select(w => w.Text));
            if (!removeDiacritics) return text;
            return new string(text.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray()).Normalize(NormalizationForm.FormC);
        }
    }
}
