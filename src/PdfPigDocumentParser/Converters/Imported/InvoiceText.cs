using System.Collections.Generic;

namespace PdfPigDocumentParser.Converters.Imported
{
  /// <summary>
  /// The text of a PDF as lines read top to bottom, page after page. Each line's words are joined
  /// by single spaces, left to right; LeftLines and RightLines hold the same lines cut at the
  /// middle of the page, for layouts printed in two columns.
  /// </summary>
  public sealed class InvoiceText
  {
    public InvoiceText(List<string> lines, List<string> leftLines, List<string> rightLines)
    {
      Lines = lines;
      LeftLines = leftLines;
      RightLines = rightLines;
      Text = string.Join("\n", lines);
    }

    /// <summary>
    /// Every line joined by "\n".
    /// </summary>
    public string Text { get; }
    public List<string> Lines { get; }
    public List<string> LeftLines { get; }
    public List<string> RightLines { get; }
  }
}
