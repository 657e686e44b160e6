using System.Text;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace lorneNix;

/// <summary>Word documents as flow text, and flow text written back into the same files.</summary>
/// <remarks>
/// <para>
/// Reading converts the body's paragraphs and tables to Markdown. Headings become '#', '##'
/// and so on, list items take an indent step and a bullet or their number, quotes take '>',
/// code lines an indent of four spaces. Bold is '**', italics '*', struck-through '~~', and a
/// footnote reference '[^1]' with the notes' texts gathered at the foot of the flow as '[^1]: text'.
/// </para>
/// <para>
/// Tables are pipe tables, and the first row is always the header.
/// </para>
/// <para>
/// Writing parses the text into blocks, compares them with the blocks the file renders to,
/// and rebuilds only those that changed; everything else keeps the XML it already had.
/// </para>
/// <para>Saving writes to a hidden sibling and moves it into place; the original is only read.</para>
/// </remarks>
static partial class Docx
{
    // the column where flow lines wrap
    const int Wrap = 100;

    /// <summary>
    /// A control character joins the cells, so a '|' inside a cell cannot make two different rows
    /// share a key.
    /// </summary>
    static string RowKey(List<string> cells) =>
        string.Join("\u0003", cells); // not '|', a cell may contain one

    /// <summary>The document as Markdown-dialect text.</summary>
    public static string Read(string path)
    {
        // FileShare.ReadWrite | Delete lets the file be read while another program holds it open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var doc = WordprocessingDocument.Open(stream, false);
        return Render(doc).Text;
    }

    /// <summary>The document's text and the looks seen over it.</summary>
    public static (string text, JsonObject shown) ReadShown(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var doc = WordprocessingDocument.Open(stream, false);
        var (text, _, looks) = Render(doc);
        return (text, new JsonObject { ["looks"] = looks });
    }

    /// <summary>
    /// The rendered text, the source element of each block in order, and the looks seen over
    /// the runs laid into the text.
    /// </summary>
    static (string Text, List<OpenXmlElement> Sources, JsonArray Looks) Render(WordprocessingDocument doc)
    {
        var lines = new List<string>();
        var sources = new List<OpenXmlElement>();
        var looks = new JsonArray();
        // A document without a body renders as empty text with no sources.
        if (doc.MainDocumentPart?.Document?.Body is not { } body)
            return ("", sources, looks);
        var look = new Look(doc);
        string? last = null; // to space blocks, and to know when items continue
        foreach (var el in body.ChildElements)
        {
            List<string> block;
            string mark;
            if (el is Paragraph para)
            {
                var (kind, level, ordered, number) = look.Classify(para);
                var spans = new List<(int First, int Last, OpenXmlElement Container)>();
                var text = Inline(para, false, spans: spans, look: look, code: kind == "code");
                // Empty paragraphs are skipped and get no source entry. Parse likewise drops blank
                // lines, which keeps the block count and the source count equal.
                if (text.Trim().Length == 0) continue;
                look.Looks(looks, sources.Count, para, spans);
                mark = kind;
                // Two spaces per level; Parse divides the indent by 2 to recover it. Level 2 gives
                // four spaces.
                var indent = new string(' ', level * 2);
                var bullet = ordered ? $"{look.Number(number, level)}. " : "- ";
                block = kind switch
                {
                    "h" => [new string('#', level) + " " + text],
                    "li" => Wrapped(text, indent + bullet, new string(' ', indent.Length + bullet.Length)),
                    "q" => Wrapped(text, "> ", "> "),
                    "code" => ["    " + text],
                    _ => Wrapped(text, "", ""),
                };
            }
            else if (el is Table table)
            {
                block = TableLines(table);
                if (block.Count == 0) continue;
                mark = "table";
            }
            else continue;
            // Blocks are separated by a blank line, except consecutive list items or code lines,
            // which stay together. Parse relies on this: a blank line ends a quote, item or
            // paragraph.
            if (last != null && !(last == mark && mark is "li" or "code")) lines.Add("");
            lines.AddRange(block);
            sources.Add(el);
            last = mark;
        }
        // Notes are gathered while runs are rendered, so they can only be listed after the loop.
        var notesOut = look.NoteTexts().ToList(); // '[^n]' marks were gathered while rendering
        if (notesOut.Count > 0) lines.Add("");
        foreach (var (id, text) in notesOut) lines.Add($"[^{id}]: {text}");
        return (string.Join("\n", lines), sources, looks);
    }

    /// <summary>The '[^n]: text' lines of a text, by id.</summary>
    static SortedDictionary<int, string> NotesOf(string text)
    {
        var notes = new SortedDictionary<int, string>();
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var m = NoteLine.Match(raw.TrimEnd());
            // A later line with the same id overwrites an earlier one.
            if (m is { Success: true }) notes[int.Parse(m.Groups[1].Value)] = m.Groups[2].Value;
        }
        return notes;
    }

    /// <summary>OOXML's on/off properties: tag alone and tag with val="1"/"true" are on, val="0"/"false" is off.</summary>
    static bool On(OnOffType? v) => v != null && (v.Val == null || v.Val.Value);

    /// <summary>
    /// Only page breaks count; every other break type renders as '&lt;br&gt;'.
    /// </summary>
    static bool IsPage(Break b) => b.Type != null && b.Type.Value.Equals(BreakValues.Page);

    /// <summary>Drawings, pictures and embedded objects mark assets, not text.</summary>
    static bool IsImage(OpenXmlElement e) =>
        e is Drawing or Picture or EmbeddedObject ||
        e.LocalName == "AlternateContent";

    /// <summary>The file behind a Drawing or Picture, when one can be found through its relationship ids.</summary>
    static string? ImageName(OpenXmlElement e)
    {
        // a DrawingML picture names its file through the blip's relationship id
        var id = e.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().FirstOrDefault()?.Embed?.Value;
        var part = id == null ? null :
            e.Ancestors<OpenXmlPartRootElement>().FirstOrDefault()?.OpenXmlPart?
                .Parts.Where(p => p.RelationshipId == id).Select(p => p.OpenXmlPart).FirstOrDefault();
        // Only the file name is kept; ImageMark places it under media/.
        return part == null ? null : Path.GetFileName(part.Uri.OriginalString);
    }

    /// <summary>A Markdown image link to the media file when there is one, '[image]' where there is not.</summary>
    static string ImageMark(string? name) => name == null ? "[image]" : $"![{name}](media/{name})";

    /// <summary>
    /// Run content as Markdown dialect, by Walk and AppendRun. Inside a cell or a code line no
    /// emphasis marks are written; line breaks become '&lt;br&gt;', page breaks '&lt;page&gt;'.
    /// Each character of text is a unit (anything else one unit), and each child of a run that
    /// writes text adds its span.
    /// </summary>
    static string Inline(OpenXmlElement para, bool cell, List<(string Text, RunProperties? Props)>? units = null, Look? look = null, bool code = false, List<(int First, int Last, OpenXmlElement Container)>? spans = null)
    {
        var scan = new Scan { sb = new StringBuilder(), para = para, cell = cell, code = code, plain = cell || code, look = look, units = units, spans = spans };
        Walk(para, ref scan);
        // Any marks still open are closed at the end of the paragraph.
        SyncMarks(false, false, false, ref scan);
        return scan.sb.ToString();
    }

    /// <summary>A hyperlink's target: '#anchor' for an internal one, else the main part's relationship for it.</summary>
    static string? Target(Hyperlink h, OpenXmlElement para)
    {
        // An anchor wins over a relationship id when both are set.
        if ((string?)h.Anchor is { Length: > 0 } anchor) return "#" + anchor;
        if ((string?)h.Id is not { } id) return null;
        var part = para.Ancestors<Document>().FirstOrDefault()?.MainDocumentPart;
        return part?.HyperlinkRelationships.FirstOrDefault(r => r.Id == id)?.Uri.OriginalString;
    }

    /// <summary>One piece of text as Markdown: a backslash before characters that would read as marks, pipes too in cells; literal '&lt;br&gt;' and '&lt;page&gt;' are escaped so they cannot pass for the dialect's tokens.</summary>
    static string Escape(string s, bool cell)
    {
        var escaped = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // In cells only '|' is escaped among the structural characters; outside them '[' and
            // '~' are.
            if (ch == '\\' || ch == '*' || (cell ? ch == '|' : ch == '[' || ch == '~')) escaped.Append('\\');
            escaped.Append(ch);
        }
        // '<' is not escaped per character, so the two tokens are escaped as whole strings after
        // the pass.
        return escaped.ToString().Replace("<br>", "\\<br>").Replace("<page>", "\\<page>");
    }

    /// <summary>A line that would read as a mark is escaped behind a backslash.</summary>
    static string Guard(string line) => Marked.IsMatch(line) ? "\\" + line : line;

    /// <summary>
    /// The text broken at single spaces to the wrap column, the first line led by
    /// <paramref name="lead"/> and the rest by <paramref name="more"/>; a word too long for the
    /// room is left whole on its line. Lines that would read as a mark are guarded.
    /// </summary>
    static List<string> Wrapped(string text, string lead, string more)
    {
        var lines = new List<string>();
        var rest = text;
        var first = true;
        while (true)
        {
            var prefix = first ? lead : more;
            // At least 20 characters of room are kept. A 90-character prefix still leaves 20, not
            // 10.
            var room = Math.Max(20, Wrap - prefix.Length);
            var cut = rest.Length <= room ? -1 : BreakAt(rest, room);
            var piece = cut < 0 ? rest : rest[..cut];
            // A first line led by a mark such as "- " or "> " is not guarded, since the lead is
            // meant to read as a mark. Bare lines and continuations are guarded.
            lines.Add(prefix + (first && lead.Length > 0 ? piece : Guard(piece)));
            if (cut < 0) return lines;
            // The space at the cut is consumed and does not start the next line.
            rest = rest[(cut + 1)..];
            first = false;
        }
    }

    /// <summary>The break, or <c>-1</c>: Markdown's meaning is kept by a wrap in exactly one place, a single space with none around it.</summary>
    static int BreakAt(string s, int room)
    {
        static bool Single(string v, int k) =>
            k > 0 && k + 1 < v.Length && v[k] == ' ' && v[k - 1] != ' ' && v[k + 1] != ' ';
        // The search goes back from the room to find the latest single space that fits. The bound
        // s.Length - 2 keeps a character after the space. If none fits, the second loop searches forward,
        // so an overlong word stays whole.
        for (var k = Math.Min(room, s.Length - 2); k > 0; k--)
            if (Single(s, k)) return k;
        for (var k = room + 1; k < s.Length - 1; k++)
            if (Single(s, k)) return k;
        return -1;
    }

    /// <summary>A table as pipes, first row the header.</summary>
    static List<string> TableLines(Table t)
    {
        var rows = t.Elements<TableRow>()
            .Select(r => r.Elements<TableCell>().Select(CellText).ToList())
            .Where(r => r.Count > 0).ToList();
        if (rows.Count == 0) return new List<string>(); // no cells, no pipe reading

        var n = rows.Max(r => r.Count);
        // Each column is as wide as its widest cell. Rows of widths [3, 7] and [5] give widths [5,
        // 7], and missing cells are padded empty.
        var width = Enumerable.Range(0, n).Select(i => rows.Max(r => i < r.Count ? r[i].Length : 0)).ToArray();
        string Render(List<string> r) => "|" + string.Join("|",
            Enumerable.Range(0, n).Select(i => " " + (i < r.Count ? r[i] : "").PadRight(width[i]) + " ")) + "|";

        var lines = new List<string> { Render(rows[0]) };
        // The rule row is each width plus the two padding spaces in dashes. A width of 5 gives
        // "-------".
        lines.Add("|" + string.Join("|", width.Select(w => new string('-', w + 2))) + "|");
        lines.AddRange(rows.Skip(1).Select(Render));
        return lines;
    }

    /// <summary>A cell's text: its paragraphs joined with '&lt;br&gt;', trailing empty ones dropped.</summary>
    static string CellText(TableCell c)
    {
        // In cells each paragraph is trimmed, and emphasis is not marked.
        var paras = c.Elements<Paragraph>().Select(p => Inline(p, true).Trim()).ToList();
        while (paras.Count > 0 && paras[^1].Length == 0) paras.RemoveAt(paras.Count - 1);
        return string.Join("<br>", paras);
    }

    /// <summary>The dialect text as blocks: tables, quotes, headings, list items, code lines and paragraphs.</summary>
    static List<Block> Parse(string text)
    {
        var blocks = new List<Block>();
        Block? last = null;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.TrimEnd();
            // A blank line ends the open block, so the next line starts a new one.
            if (line.Length == 0) { last = null; continue; }
            if (NoteLine.IsMatch(line)) { last = null; continue; } // notes are read apart
            if (line[0] == '|')
            {
                if (last is not { Kind: "table" })
                {
                    last = new Block { Kind = "table" };
                    blocks.Add(last);
                }
                var cells = Cells(line);
                // Rows made only of rule cells are the header separator and are dropped. A row
                // with no cells is still kept.
                if (cells.Count == 0 || !cells.All(RuleCell.IsMatch)) last.Rows.Add(cells);
            }
            else if (line == ">" || line.StartsWith("> "))
            {
                var quoted = line.Length > 2 ? line[2..] : "";
                if (last is not { Kind: "q" }) { last = new Block { Kind = "q", Text = quoted }; blocks.Add(last); }
                else if (quoted.Length > 0) last.Text += " " + quoted;
            }
            else if (HeadingLine.Match(line) is { Success: true } h)
            {
                blocks.Add(new Block { Kind = "h", Level = h.Groups[1].Length, Text = h.Groups[2].Value });
                last = null;
            }
            else if (ItemLine.Match(line) is { Success: true } l)
            {
                // The marker must start with a digit to be numbered; with anything else the item
                // is a bullet.
                last = new Block { Kind = "li", Level = l.Groups[1].Length / 2, Numbered = char.IsDigit(l.Groups[2].Value[0]), Text = l.Groups[3].Value };
                blocks.Add(last);
            }
            else if (last is { Kind: "li" } && line[0] == ' ')
                last.Text += " " + line.TrimStart(); // a continuation of the item's wrapped text
            else if (last is { Kind: "p" })
                last.Text += " " + line; // wrapped text is one flow line, whatever the width was
            else if (line.StartsWith("    "))
            {
                // This is reached only when no paragraph or item is open, so a four-space line
                // directly after a paragraph joins that paragraph.
                blocks.Add(new Block { Kind = "code", Text = line[4..] });
                last = null;
            }
            else
            {
                last = new Block { Kind = "p", Text = line };
                blocks.Add(last);
            }
        }
        return blocks;
    }

    /// <summary>A pipe table's cells: escapes kept with their backslash, the leading bar skipped, an empty last cell dropped.</summary>
    static List<string> Cells(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        for (var i = 1; i < line.Length; i++)
        {
            var ch = line[i];
            // The backslash stays with the escaped character, so "\|" does not split a cell.
            if (ch == '\\' && i + 1 < line.Length) cell.Append(ch).Append(line[++i]);
            else if (ch == '|') { cells.Add(cell.ToString().Trim()); cell.Clear(); }
            else cell.Append(ch);
        }
        // A closing bar leaves an empty tail that is not added; text after the last bar becomes a
        // cell.
        if (cell.ToString().Trim().Length > 0) cells.Add(cell.ToString().Trim());
        return cells;
    }

    /// <summary>An empty document as .docx bytes, macro-enabled when asked.</summary>
    public static byte[] Blank(bool macros)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, macros ? WordprocessingDocumentType.MacroEnabledDocument : WordprocessingDocumentType.Document))
        {
            var part = doc.AddMainDocumentPart();
            part.Document = new Document(new Body());
            part.Document.Save();
        }
        return ms.ToArray();
    }

    /// <summary>Writes the dialect text, and the looks when given, back into the file, and returns the file as it now reads.</summary>
    public static JsonObject Write(string path, string text, JsonArray? looks = null)
    {
        var fileinfo = new FileInfo(path);
        if (!fileinfo.Exists) throw new FileNotFoundException("No such file: " + path);
        // For report.docx this is "~report.docx.saving" in the same directory as the original.
        var temp = Path.Combine(fileinfo.DirectoryName!, "~" + fileinfo.Name + ".saving");
        try
        {
            // the source is only read, through a handle that lets other programs keep it open
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var copy = new FileStream(temp, FileMode.Create, FileAccess.Write))
                source.CopyTo(copy);
            // the temporary is save scratch, hidden from Explorer
            File.SetAttributes(temp, FileAttributes.Hidden);
            bool changed;
            using (var doc = WordprocessingDocument.Open(temp, true))
                changed = Apply(doc, text) | (looks != null && ApplyLooks(doc, looks));
            if (changed)
            {
                // the saved file takes the original's attributes, less read-only
                File.SetAttributes(temp, fileinfo.Attributes & ~FileAttributes.ReadOnly);
                // The move overwrites the original; a locked or read-only target surfaces as one
                // of the two exceptions caught below.
                try { File.Move(temp, path, true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new IOException(fileinfo.Name + " could not be written: it is open in another program, Word perhaps, or read only. Close it there first.");
                }
            }
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        // The file is read again even when nothing changed, so the caller always gets what the
        // file holds now.
        var shown = ReadShown(path);
        return new JsonObject
        {
            ["path"] = path,
            ["size"] = new FileInfo(path).Length,
            ["text"] = shown.text,
            ["formatting"] = shown.shown,
        };
    }

    /// <summary>Rebuilds the blocks and notes whose text changed, leaving the rest of the XML as it was; false when nothing changed.</summary>
    static bool Apply(WordprocessingDocument doc, string text)
    {
        var before = Render(doc);
        var oldBits = before.Sources;
        var olds = Parse(before.Text);
        // Parse must give back exactly one block per source element, because the block indexes
        // below are used as indexes into oldBits. Any mismatch would rebuild the wrong XML, so the
        // write is refused before anything is touched.
        if (olds.Count != oldBits.Count)
            throw new InvalidOperationException("The document could not be matched to its text; nothing was written.");
        var after = Parse(text);
        var oldKeys = olds.Select(b => b.Key).ToList();
        var newKeys = after.Select(x => x.Key).ToList();
        var beforeNotes = NotesOf(before.Text);
        var afterNotes = NotesOf(text);
        if (oldKeys.SequenceEqual(newKeys) && beforeNotes.SequenceEqual(afterNotes)) return false;

        var look = new Look(doc);
        foreach (var (id, note) in afterNotes)
            if (!look.HasNote(id)) look.NewNote(id, note);

        var body = doc.MainDocumentPart!.Document!.Body!;
        OpenXmlElement? anchor = null;
        // When only the notes differ, the keys are equal and no block is visited; the notes are
        // still updated further down.
        var changes = oldKeys.SequenceEqual(newKeys) ? Enumerable.Empty<(List<int>, List<int>)>() : Changes.Diff(oldKeys, newKeys);
        foreach (var (oldR, newR) in changes)
        {
            // a change whose blocks keep their keys pair by pair needs nothing rebuilt
            if (oldR.Count == newR.Count && oldR.Zip(newR).All(p => olds[p.First].Key == after[p.Second].Key))
            {
                // An unchanged run still moves the anchor to its last block, so blocks made later
                // land after it and not before it.
                if (oldR.Count > 0) anchor = oldBits[oldR[^1]];
                continue;
            }
            // a paragraph against a paragraph, or a table against a table, is rewritten in
            // place; anything else is dropped and made anew after the anchor
            int n = 0;
            for (; n < Math.Min(oldR.Count, newR.Count); n++)
            {
                var old = oldBits[oldR[n]]; var block = after[newR[n]];
                if (old is Paragraph para && block.Para) { Rewrite(para, block, look, anchor); anchor = para; }
                else if (old is Table table && !block.Para) { RewriteTable(table, olds[oldR[n]], block); anchor = table; }
                else { Drop(old); Place(Made(block, look, anchor)); }
            }
            // Old blocks left over past the pairing are dropped, and new blocks past it are made
            // after the anchor.
            for (var k = n; k < oldR.Count; k++) Drop(oldBits[oldR[k]]);
            for (var k = n; k < newR.Count; k++) Place(Made(after[newR[k]], look, anchor));
        }
        // Only notes present before and now changed are set; new ids were created above.
        foreach (var (id, note) in afterNotes)
            if (beforeNotes.TryGetValue(id, out var was) && was != note)
                look.SetNote(id, note);
        look.SweepNotes();
        doc.MainDocumentPart!.Document!.Save();
        return true;

        // a new block goes after the anchor, or first in the body, and becomes the anchor
        void Place(OpenXmlElement made)
        {
            // Only an element without a parent is inserted. One that already has a parent stays
            // where it is and just becomes the anchor.
            if (made.Parent == null)
            {
                if (anchor == null) body.PrependChild(made);
                else anchor.InsertAfterSelf(made);
            }
            anchor = made;
        }
    }
}
