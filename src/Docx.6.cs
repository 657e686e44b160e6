namespace lorneNix;

internal static partial class Docx
{
    /// <summary>
    /// One run of document content with its inline formatting flags and link target.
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
    /// <summary>SKELETON (issue 4): what Rewrite keeps of a paragraph around its new runs.</summary>
    private sealed class bk
    {
        public List<DocumentFormat.OpenXml.OpenXmlElement> first, last;
        public Queue<DocumentFormat.OpenXml.OpenXmlElement> images;
        public DocumentFormat.OpenXml.Wordprocessing.RunProperties[] looks;
        public Func<int, DocumentFormat.OpenXml.Wordprocessing.RunProperties> rk;
        public void rl(DocumentFormat.OpenXml.Wordprocessing.Paragraph p) { }
        public DocumentFormat.OpenXml.Wordprocessing.RunProperties rm(int i) => looks != null && i >= 0 && i < looks.Length ? looks[i] : null;
    }
}
