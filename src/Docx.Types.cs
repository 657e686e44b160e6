using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace lorneNix;

internal static partial class Docx
{
    /// <summary>
    /// One piece of the edited text (text, a tab, a break, a picture or a note mark) with its inline
    /// formatting flags and link target.
    /// </summary>
    private sealed record Piece(string Kind, string Text, bool Bold, bool Italic, bool Struck, string Link);
}

internal static partial class Docx
{
    /// <summary>The state of one walk over a paragraph's runs (Walk, AppendRun, SyncMarks).</summary>
    private struct Scan
    {
        public System.Text.StringBuilder sb;
        public DocumentFormat.OpenXml.OpenXmlElement para;
        public bool cell, code, plain, bold, italic, struck;
        public Look look;
        public List<(string Text, DocumentFormat.OpenXml.Wordprocessing.RunProperties Props)> units;
        public List<(int First, int Last, DocumentFormat.OpenXml.OpenXmlElement Container)> spans;
    }
}

internal static partial class Docx
{
    /// <summary>What Rewrite keeps of a paragraph around its new runs.</summary>
    private sealed class KeptParts
    {
        public List<OpenXmlElement> first, last;
        public Queue<OpenXmlElement> images;
        public RunProperties[] looks;

        /// <summary>
        /// The children that write no text before the first and after the last one that does
        /// (bookmarks, a field's start and end), and a copy of each run whose picture has no name,
        /// in the order the walk meets them.
        /// </summary>
        public void Gather(Paragraph p)
        {
            var kids = p.ChildElements.Where(c => c is not ParagraphProperties).ToList();
            int a = kids.FindIndex(Writes), z = kids.FindLastIndex(Writes);
            first.AddRange(a < 0 ? kids : kids.Take(a));
            if (z >= 0) last.AddRange(kids.Skip(z + 1));
            foreach (var r in p.Descendants<Run>())
                if (!r.Ancestors().Any(x => x is DeletedRun or MoveFromRun)
                    && r.ChildElements.Any(c => IsImage(c) && ImageName(c) == null))
                    images.Enqueue(r.CloneNode(true));
        }

        public RunProperties LookAt(int i) => looks != null && i >= 0 && i < looks.Length ? looks[i] : null;

        /// <summary>Whether an element writes anything in Walk and AppendRun, at any depth.</summary>
        static bool Writes(OpenXmlElement e) => e switch
        {
            ParagraphProperties or DeletedRun or MoveFromRun => false,
            Text t => t.Text.Length > 0,
            TabChar or Break or CarriageReturn or NoBreakHyphen or FootnoteReference or EndnoteReference => true,
            _ => IsImage(e) || e.ChildElements.Any(Writes),
        };
    }
}
