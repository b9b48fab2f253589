using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PdfPigDocumentParser.Enums;
using PdfPigDocumentParser.Models.Exceptions;
using Tabula;
using UglyToad.PdfPig.Content;


namespace PdfPigDocumentParser.Utils
{
internal static class MapHelper
{
    /// <summary>
    /// Scans the candidate words top to bottom, then left to right, and builds a run of consecutive
    /// phrase words whose bottom edges differ by less than 2 units.
    /// </summary>
    public static List<Word> FindSentence(List<Word> significantWords, string targetPhrase)
    {
        string[] phraseWords = targetPhrase.Split();
        var words = significantWords.Where(x => phraseWords.Contains(x.Text)).OrderBy(x => x.BoundingBox.BottomRight.Y).ThenBy(x => x.BoundingBox.BottomRight.X);

        var matchingWords = new List<Word>();
        List<Word> buffer = null;
        foreach (Word word in words)
        {
            // A run can only start on the first phrase word. A word that breaks the run is dropped
            // and does not start a new one.
            if (buffer == null && word.Text == phraseWords.First())
            {
                buffer = new List<Word>() { word };
            }
            else if (buffer != null)
            {
                // buffer.Count is the position of the next expected phrase word. It stays within
                // range because the run is cleared as soon as its last word is added.
                if (word.Text == phraseWords[buffer.Count] && Math.Abs(word.BoundingBox.BottomRight.Y - buffer.Last().BoundingBox.BottomRight.Y) < 2)
                {
                    buffer.Add(word);
                    if (word.Text == phraseWords.Last()) {
                        matchingWords.AddRange(buffer);
                        buffer = null;
                    }
                }
                else {
                    buffer = null;
                }
            }
        }
        // Returns the words of every run that completed the phrase, in scan order; the list is
        // empty when none did.
        return matchingWords;
    }

    /// <summary>
    /// Finds one occurrence of the phrase whose words lie on the same line, within 1 unit of the
    /// first word's bottom edge. Word order is not checked. With comparisonIgnoringWhitespaces, white
    /// space inside a word's text is ignored when it is compared.
    /// </summary>
    public static List<Word> FindPhrase(this List<Word> significantWords, string targetPhrase, bool throwOnFail = true, bool comparisonIgnoringWhitespaces = false)
    {
        string[] phraseWords = targetPhrase.Split();
        Func<Word, string> text = x => comparisonIgnoringWhitespaces ? Regex.Replace(x.Text, @"\s", "") : x.Text;
        // Grouping by text collapses repeated phrase words, so a phrase such as "A A" yields one
        // group.
        var words = significantWords.Where(x => phraseWords.Contains(text(x))).OrderBy(x => x.BoundingBox.BottomRight.Y).GroupBy(text).ToList();

        if (!words.Any())
        {
            if (throwOnFail)
            {
                throw new PdfConvertException(PdfParseError.DocumentMapKeywordNotFound, $"Failed to match a document keyword phrase <{targetPhrase}>, no phrase words found");
            }
            return null;
        }

        var rows = new List<List<Word>>();

        foreach (string word in phraseWords)
        {
            var grouping = words.FirstOrDefault(x => x.Key == word);
            if (grouping != null)
            {
                rows.Add(grouping.ToList());
            }
        }

        // Fails unless every distinct phrase word occurs somewhere in the list. When the phrase
        // repeats a word, the counts can differ even when all the words were found.
        if (phraseWords.Count() != words.Count())
        {
            if (throwOnFail)
            {
                throw new PdfConvertException(PdfParseError.DocumentMapKeywordNotFound, $"Failed to match a document keyword phrase <{targetPhrase}>");
            }
            return null;
        }

        List<Word> matchedWords;
        // Each occurrence of the first phrase word is tried as an anchor. Every later word then
        // needs at least one occurrence on the anchor's line.
        for (int i = 0; i < rows.First().Count(); i++)
        {
            Word anchor = rows.First()[i];
            matchedWords = new List<Word>() { anchor };

            var foundMatch = true;
            for (int z = 1; z < rows.Count(); z++)
            {
                List<Word> row = rows[z];
                var foundRowMatch = false;
                for (var k = 0; k < row.Count(); k++)
                {
                    Word next = row[k];
                    if (anchor.BoundingBox.BottomRight.Y - next.BoundingBox.BottomRight.Y < -1)
                    {
                        // skip words above the first row, not a match
                    }
                    else if (anchor.BoundingBox.BottomRight.Y - next.BoundingBox.BottomRight.Y > 1)
                    {
                        // skip words on a lower line, not a match
                    }
                    else
                    {
                        // this is a match!
                        matchedWords.Add(next);
                        foundRowMatch = true;
                        break;
                    }
                }
                if (!foundRowMatch)
                {
                    foundMatch = false;
                    break;
                }
            }
            if (foundMatch) {
                return matchedWords;
            }
        }

        if (throwOnFail)
        {
            throw new PdfConvertException(PdfParseError.DocumentMapKeywordNotFound, $"Failed to match a document keyword phrase <{targetPhrase}>");
        }
        return null;
    }

    /// <summary>
    /// Counts how many map entries before fieldIndex repeat the previous entry. That count selects
    /// which text element of the cell to read.
    /// </summary>
    public static string GetRowValueFromHeaderMap(this IReadOnlyList<Cell> row, List<int> map, int fieldIndex)
    {
        int repeats = 0;
        int previousColumn = -1;
        for (int i = 0; i < map.Count; i++)
        {
            if (previousColumn == map[i])
            {
                repeats++;
            }
            else
            {
                previousColumn = map[i];
                repeats = 0;
            }

            if (i == fieldIndex)
            {
                break;
            }

        }

        // map[fieldIndex] is the cell column, so fieldIndex must be below map.Count. A missing
        // cell or missing text elements gives null.
        var columnCell = row.ElementAtOrDefault(map[fieldIndex]);

        if (columnCell == null)
        {
            return null;
        }

        var columnTextElements = columnCell.TextElements;
        if (columnTextElements == null)
        {
            return null;
        }

        return columnTextElements.ElementAtOrDefault(repeats)?.GetText()?.Trim();
    }
}
}
