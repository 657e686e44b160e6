using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace lorneNix;

/// <summary>
/// Word (.docx) to and from the markdown-like text the editor tab edits. Inline markup covers
/// **bold**, *italic*, ~~strike~~, links, \ escapes, tabs, line breaks (<br>), page breaks
/// (<page>), pictures ([image] or a media reference) and footnote or endnote marks ([^N]).
/// Runs written back take the properties of the runs they came from.
/// </summary>
static partial class Docx
{
    /// <summary>Splits editor text into inline pieces: text with its bold, italic and strike
    /// flags and the link target it belongs to, tabs, line and page breaks, pictures and note
    /// marks. Inside a table cell only escapes, [image], breaks and tabs are recognized.</summary>
    private static List<Piece> Pieces(string raw, bool cell)
    {
        // Pieces are appended in text order, and each text piece counts one position per character
        // while any other piece counts one; RunsOf relies on this to line positions up with the
        // original runs.
        var list = new List<Piece>();
        var sb = new StringBuilder();
        bool bold = false, italic = false, struck = false;
        string? link = null;
        void Flush()
        {
            if (sb.Length > 0) list.Add(new Piece("t", sb.ToString(), bold, italic, struck, link));
            sb.Clear();
        }
        // Index of the closing bracket of the open link's visible text; -1 while no link is open.
        int linkEnd = -1;
        for (int i = 0; i < raw.Length; i++)
        {
            // Reaching the closing bracket ends the link: pending text is flushed still carrying
            // the target, then the scan skips to the ')' of "(target)". LinkAt already matched
            // that ')', so IndexOf finds it.
            if (i == linkEnd)
            {
                Flush();
                link = null;
                i = raw.IndexOf(')', i);
                continue;
            }
            char c = raw[i];
            // A backslash takes the next character literally, so an escaped star or bracket never
            // toggles a mark. A backslash in the last position is kept as text.
            if (c == '\\' && i + 1 < raw.Length) { sb.Append(raw[++i]); continue; }
            if (!cell && c == '*')
            {
                Flush();
                // A doubled star toggles bold, a single one italic.
                if (i + 1 < raw.Length && raw[i + 1] == '*') { bold = !bold; i++; }
                else italic = !italic;
                continue;
            }
            // A single tilde is plain text; only a doubled one toggles strike.
            if (!cell && c == '~' && i + 1 < raw.Length && raw[i + 1] == '~') { Flush(); struck = !struck; i++; continue; }
            // A picture referenced by its media file name.
            if (!cell && c == '!')
            {
                Match m = ImageAt.Match(raw, i);
                if (m.Success) { Flush(); list.Add(new Piece("img", m.Groups[1].Value, bold, italic, struck, link)); i += m.Length - 1; continue; }
            }
            if (!cell && c == '[')
            {
                // A footnote or endnote mark.
                Match m = NoteAt.Match(raw, i);
                if (m.Success) { Flush(); list.Add(new Piece("note", m.Groups[1].Value, bold, italic, struck, link)); i += m.Length - 1; continue; }
                // A hyperlink: the visible text followed by the target.
                if (!cell && link == null)
                {
                    Match found = LinkAt.Match(raw, i);
                    // Only the opening bracket is consumed here; the visible text is parsed by the
                    // loop as usual, so marks inside a link still work. For "[ab](x)" at 0,
                    // linkEnd is 0 + 1 + 2 = 3, the index of ']'.
                    if (found.Success) { Flush(); link = found.Groups[2].Value; linkEnd = i + 1 + found.Groups[1].Length; continue; }
                }
            }
            // Checked after the link and note patterns, so "[image](t)" outside a cell becomes a
            // link whose text is "image". Inside a cell the flag skips those checks and the
            // literal mark wins.
            if (string.CompareOrdinal(raw, i, "[image]", 0, 7) == 0) { Flush(); list.Add(new Piece("img", "", bold, italic, struck, link)); i += 6; continue; }
            if (string.CompareOrdinal(raw, i, "<br>", 0, 4) == 0) { Flush(); list.Add(new Piece("br", "", bold, italic, struck, link)); i += 3; continue; }
            if (string.CompareOrdinal(raw, i, "<page>", 0, 6) == 0) { Flush(); list.Add(new Piece("page", "", bold, italic, struck, link)); i += 5; continue; }
            if (c == '\t') { Flush(); list.Add(new Piece("tab", "", bold, italic, struck, link)); continue; }
            sb.Append(c);
        }
        Flush();
        return list;
    }

    private static readonly Regex NoteLine = new(@"^\[\^(\d+)\]: ?(.*)$");
    private static readonly Regex Marked = new(@"^( *([-+]|\d+\.) |#{1,6}( |$)|\||>| {4})");
    private static readonly Regex HeadingLine = new(@"^(#{1,6})(?: (.*))?$");
    private static readonly Regex ItemLine = new(@"^( *)([-+]|\d+\.) (.*)$");
    private static readonly Regex RuleCell = new(@"^:?-{3,}:?$");
    // A link right at the position; \G so the regex engine itself refuses to match anywhere else.
    // Its visible text may hold a picture reference, brackets and all (a linked picture).
    private static readonly Regex LinkAt = new(@"\G\[((?:!\[(?:\\.|[^\]\\])*\]\(media/[^)\s/]+\)|\\.|[^\]\\])*)\]\(([^)\s]*)\)");
    private static readonly Regex NoteAt = new(@"\G\[\^(\d+)\]");
    /// <summary>
    /// The file name may not contain a slash, so only a picture placed directly under media/ is
    /// matched.
    /// </summary>
    private static readonly Regex ImageAt = new(@"\G!\[(?:\\.|[^\]\\])*\]\(media/([^)\s/]+)\)");

    /// <summary>Renders inline pieces as runs, wrapping linked stretches in hyperlinks. Note marks
    /// become the document's note references, named pictures a copy of the document's picture run,
    /// and all else runs that take their properties from the original text at the same
    /// position.</summary>
    private static IEnumerable<OpenXmlElement> RunsOf(List<Piece> pieces,
        Func<int, RunProperties?> lookAt, Queue<OpenXmlElement> images, bool marks, Look? look = null)
    {
        // Running position in the piece stream, in the same units Pieces counts, so lookAt(at)
        // finds the original properties for this stretch.
        int at = 0;
        Hyperlink? open = null;
        string? opened = null;
        foreach (var (kind, text, bold, italic, struck, link) in pieces)
        {
            // Consecutive pieces with the same target share one Hyperlink element. A hyperlink is
            // only built when a Look is given; otherwise linked text is written as plain runs.
            if (link != opened) // the link target changes: close the open hyperlink
            {
                if (open != null) yield return open;
                open = link == null || look == null ? null : LinkTo(look.Part, link);
                opened = link;
            }
            // A tab, break, picture or note mark takes one position, which matches the single unit
            // AppendRun records for it.
            int size = kind == "t" ? text.Length : 1;
            IEnumerable<OpenXmlElement> run;
            // An unknown note number falls back to plain text, so the mark is kept as typed.
            if (kind == "note")
                run = new OpenXmlElement[] { look?.NoteRef(int.Parse(text))
                    ?? new Run(new Text($"[^{text}]")) };
            else if (kind == "img" && text.Length > 0 && look?.Image(text) is Run drawing)
                run = [drawing];
            else
                run = RunsOfPiece(kind, text, bold, italic, struck, size, at, lookAt, images, marks);
            foreach (var r in run)
                if (open != null) open.AppendChild(r); else yield return r;
            at += size;
        }
        if (open != null) yield return open;
    }

    /// <summary>
    /// A target starting with '#' names a bookmark. Any other target reuses an existing
    /// relationship with the same original string, so a document does not collect a duplicate
    /// relationship each time it is saved.
    /// </summary>
    private static Hyperlink LinkTo(MainDocumentPart part, string target)
    {
        if (target.StartsWith('#'))
            return new Hyperlink { Anchor = target[1..], History = true }; // into a bookmark of this document
        string id = part.HyperlinkRelationships.FirstOrDefault(r => r.Uri.OriginalString == target)?.Id
            ?? part.AddHyperlinkRelationship(new Uri(target, UriKind.RelativeOrAbsolute), true).Id;
        return new Hyperlink { Id = id, History = true };
    }

    /// <summary>One piece as runs: a kept picture is taken from the queue as it was; otherwise a new
    /// run starts wherever the original run properties change, and the bold, italic and strike
    /// flags are applied when marks are on.</summary>
    private static IEnumerable<OpenXmlElement> RunsOfPiece(string kind, string text, bool bold, bool italic, bool struck, int size, int at,
        Func<int, RunProperties?> lookAt, Queue<OpenXmlElement> images, bool marks)
    {
        // A bare [image] takes the next kept picture in queue order, so pictures must be queued in
        // the order they appear in the text. Once the queue is empty, a text placeholder is
        // written instead.
        if (kind == "img" && text.Length == 0 && images.Count > 0) { yield return images.Dequeue(); yield break; }
        // Runs are split where the property reference changes. Equality is by reference, so
        // characters that came from the same original run stay together. For example, "abcd" from
        // runs A,A,B,B gives two runs.
        for (int i = 0, end; i < size; i = end)
        {
            var prop = lookAt(at + i);
            end = i + 1;
            while (end < size && lookAt(at + end) == prop) end++;
            // The clone keeps the original run's properties from being moved or changed.
            var props = prop?.CloneNode(true) as RunProperties ?? new RunProperties();
            if (marks)
            {
                // A false flag removes the property, so the text markers decide the formatting
                // even when the original run was bold.
                props.Bold = bold ? new Bold() : null;
                props.Italic = italic ? new Italic() : null;
                props.Strike = struck ? new Strike() : null;
            }
            var run = new Run();
            // An empty rPr is left out.
            if (props.HasChildren) run.AppendChild(props);
            run.AppendChild<OpenXmlElement>(kind switch
            {
                "tab" => new TabChar(),
                "br" => new Break(),
                "page" => new Break { Type = BreakValues.Page },
                "img" => new Text(ImageMark(text.Length > 0 ? text : null)),
                _ => new Text(text[i..end]) { Space = SpaceProcessingModeValues.Preserve },
            });
            yield return run;
        }
    }

    /// <summary>Writes the markers that switch bold, italic and strike to the given state.</summary>
    private static void SyncMarks(bool bold, bool italic, bool struck, ref Scan scan)
    {
        // Plain mode writes no marker characters.
        if (scan.plain) return;
        if (scan.bold != bold) { scan.sb.Append("**"); scan.bold = bold; }
        if (scan.italic != italic) { scan.sb.Append('*'); scan.italic = italic; }
        if (scan.struck != struck) { scan.sb.Append("~~"); scan.struck = struck; }
    }

    /// <summary>Writes the text of an element's children; deleted and moved-away runs are skipped,
    /// hyperlinks with a known target become links.</summary>
    private static void Walk(OpenXmlElement element, ref Scan scan)
    {
        foreach (var child in element.ChildElements)
        {
            if (child is Run run) { AppendRun(run, ref scan); continue; }
            if (child is ParagraphProperties or DeletedRun or MoveFromRun) continue;
            if (child is Hyperlink hyperlink && !scan.plain && Target(hyperlink, scan.para) is string target)
            {
                scan.sb.Append('[');
                Walk(hyperlink, ref scan);
                // All marks are closed before "](", so a bold span never runs across the link
                // syntax.
                SyncMarks(false, false, false, ref scan);
                scan.sb.Append("](").Append(target).Append(')');
                continue;
            }
            if (child.HasChildren) Walk(child, ref scan);
        }
    }

    /// <summary>Writes one run as text, recording where each piece landed and, per character, the
    /// run properties it came from.</summary>
    private static void AppendRun(Run run, ref Scan scan)
    {
        bool bold = On(run.RunProperties?.Bold);
        bool italic = On(run.RunProperties?.Italic);
        bool struck = On(run.RunProperties?.Strike);
        foreach (var child in run.ChildElements)
        {
            string? text = child switch
            {
                Text t => scan.code ? t.Text : Escape(t.Text, scan.cell),
                TabChar => "\t",
                Break b => IsPage(b) && !scan.code ? "<page>" : "<br>",
                CarriageReturn => "<br>",
                NoBreakHyphen => "-",
                FootnoteReference f when !scan.plain => scan.look?.NoteMark(true, f.Id?.Value),
                EndnoteReference e when !scan.plain => scan.look?.NoteMark(false, e.Id?.Value),
                _ => IsImage(child) ? ImageMark(scan.plain ? null : ImageName(child)) : null,
            };
            // Empty or unrecognized children write nothing and also skip the mark change, so
            // markers appear only around real content.
            if (string.IsNullOrEmpty(text)) continue;
            SyncMarks(bold, italic, struck, ref scan);
            int start = scan.sb.Length;
            scan.sb.Append(text);
            // Each child records the span of text it produced.
            scan.spans?.Add((start, scan.sb.Length, child));
            // One unit per character of a Text element, but a single unit for anything else, even
            // a multi-character mark such as "<br>". This keeps units in step with the positions
            // Pieces counts.
            if (scan.units != null)
                foreach (string unit in child is Text textElement ? textElement.Text.Select(c => c.ToString()) : new[] { text })
                    scan.units.Add((unit, run.RunProperties));
        }
    }

    /// <summary>The document's styles, notes and pictures as the text conversion needs them.</summary>
    private sealed partial class Look
    {
        private readonly WordprocessingDocument doc;
        private readonly Dictionary<string, int> headingOf = new();
        private readonly Dictionary<string, string> kindOf = new();
        private readonly Dictionary<(int, int), int> counters = new();
        private readonly int normal;
        /// <summary>
        /// Keys run 1, 2, 3… in the order each distinct note is first referenced; a repeated
        /// reference keeps its first number.
        /// </summary>
        private readonly Dictionary<int, (bool Foot, long Id)> notes = new(); // note numbers in document order
        private readonly Dictionary<string, Run> images = new();
        private uint drawingId;

        public MainDocumentPart Part => doc.MainDocumentPart;

        public Look(WordprocessingDocument doc)
        {
            this.doc = doc;
            foreach (var element in doc.MainDocumentPart?.Document?.Body?.Descendants() ?? [])
            {
                if (element is FootnoteReference r && r.Id?.Value is long fid) { if (!notes.ContainsValue((true, fid))) notes[notes.Count + 1] = (true, fid); continue; }
                if (element is EndnoteReference e && e.Id?.Value is long eid) { if (!notes.ContainsValue((false, eid))) notes[notes.Count + 1] = (false, eid); continue; }
                if (element is Run runElement && ImageName(runElement) is string name)
                    images.TryAdd(name, (Run)runElement.CloneNode(true)); // a picture is put back exactly as made
                // Tracks the highest drawing id in use so new copies get ids above it.
                if (element is DocProperties p) drawingId = Math.Max(drawingId, p.Id?.Value ?? 0);
            }
            // The size comes from the default paragraph style, or failing that the document
            // defaults, in half-points. 20 (10 pt) is used when neither is present or valid.
            string? sz = Styles().FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && (s.Default?.Value ?? false))?.StyleRunProperties?.FontSize?.Val?.Value
                ?? doc.MainDocumentPart?.StyleDefinitionsPart?.Styles?.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle?.FontSize?.Val?.Value;
            normal = int.TryParse(sz, out int half) && half > 0 ? half : 20;
            foreach (var style in Styles())
            {
                if (style.StyleId?.Value is not string id) continue;
                string name = style.StyleName?.Val?.Value?.ToLowerInvariant() ?? "";
                // Style names are matched in lower case. The chain stops at the first rule that
                // matches, so a heading outranks quote and code kinds.
                Match m = Regex.Match(name, @"^heading ([1-6])$");
                if (m.Success) headingOf[id] = int.Parse(m.Groups[1].Value);
                else if (name == "title") headingOf[id] = 1;
                else if (style.StyleParagraphProperties?.OutlineLevel?.Val?.Value is int level && level < 6) headingOf[id] = level + 1;
                else if (QuoteNames.Contains(name)) kindOf[id] = "q";
                else if (CodeNames.Contains(name)) kindOf[id] = "code";
            }
        }

        private IEnumerable<Style> Styles() =>
            doc.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Elements<Style>() ?? Enumerable.Empty<Style>();

        /// <summary>A fresh copy of the document's picture run by its media name, with new drawing
        /// ids, or null for an unknown picture.</summary>
        public Run? Image(string name)
        {
            if (!images.TryGetValue(name, out var kept)) return null;
            var run = (Run)kept.CloneNode(true);
            // Each copy gets ids above every id seen so far, since a document's drawing ids must
            // stay distinct.
            foreach (var p in run.Descendants<DocProperties>()) p.Id = ++drawingId;
            return run;
        }

        public string? NoteMark(bool foot, long? id)
        {
            if (id is not long i) return null;
            var known = notes.FirstOrDefault(x => x.Value.Foot == foot && x.Value.Id == i);
            // A missing note returns a default pair with key 0, which gives null.
            return known.Key > 0 ? $"[^{known.Key}]" : null;
        }
    }

    /// <summary>One block of the edited text: a paragraph of some kind or a table.</summary>
    private sealed class Block
    {
        public int Level;
        public bool Para => Kind != "table";
        public bool Numbered;
        public string Kind = "p"; // p, q, code, h, li or table
        public string Text = "";
        public List<List<string>> Rows = new(); // table: rows of cell texts
        /// <summary>Equal keys mean an unchanged block: kind, level, numbering and text (or every row).</summary>
        public string Key => string.Join("\u0001", Kind, Level, Numbered, Para ? Text : string.Join("\u0002", Rows.Select(RowKey)));
    }
}
