/*
 * Writes edited block text back into an existing Word document while keeping as much of its markup
 * as it can. ApplyLooks compares each block's wanted looks with the ones Render reports it holds,
 * reapplies only those that differ and saves once. Rewrite rebuilds a paragraph's runs from block
 * text, carrying over kept parts, images and run formatting. Made builds missing blocks with
 * Rewrite or NewTable. RewriteTable diffs row texts to update, remove or clone rows, with SetRow
 * and SetCell filling cells one paragraph per line.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using D = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using WPic = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace lorneNix;

internal static partial class Docx
{
  /// <summary>
  /// Put the looks back on every paragraph whose looks changed; the document is saved only
  /// when one did.
  /// </summary>
  static bool ApplyLooks(WordprocessingDocument doc, JsonArray looks)
  {
    // Looks are matched to blocks by their "block" index; entries whose index is missing or not a
    // number match no block.
    List<JsonObject> Of(JsonArray list, int block) => list.OfType<JsonObject>()
      .Where(i => (int?)i["block"] == block).ToList();
    // Sorting with an ordinal comparer makes the comparison ignore entry order, so the same looks
    // listed in a different order count as unchanged.
    string Told(List<JsonObject> list) => string.Join("\n", list.Select(Look.Said).OrderBy(s => s, StringComparer.Ordinal));
    var (_, els, held) = Render(doc);
    var look = new Look(doc);
    var any = false;
    for (var i = 0; i < els.Count; i++)
    {
      var want = Of(looks, i);
      // Only paragraphs take looks; any other element at an index is skipped even when looks are
      // listed for it.
      if (els[i] is Paragraph p && Told(want) != Told(Of(held, i)))
      {
        look.SetLooks(p, want);
        any = true;
      }
    }
    if (any) doc.MainDocumentPart!.Document!.Save();
    return any;
  }

  static void Drop(OpenXmlElement e)
  {
    // A paragraph holding section properties carries the section's layout, so only its content is
    // cleared and its properties stay.
    if (e is Paragraph p && p.ParagraphProperties?.SectionProperties != null)
    {
      foreach (var c in p.ChildElements.Where(c => c is not ParagraphProperties).ToList()) c.Remove();
      return;
    }
    e.Remove();
  }

  /// <summary>A block that was not there. A table is not asked to stand near anything.</summary>
  static OpenXmlElement Made(Block n, Look look, OpenXmlElement? near) =>
    n.Para ? Rewrite(new Paragraph(), n, look, near) : NewTable(n);

  static Paragraph Rewrite(Paragraph p, Block n, Look look, OpenXmlElement? near)
  {
    // The lists and queue must exist before Gather runs on the paragraph.
    var kept = new KeptParts();
    kept.first = new List<OpenXmlElement>();
    kept.last = new List<OpenXmlElement>();
    kept.images = new Queue<OpenXmlElement>();
    kept.Gather(p);
    var code = n.Kind == "code";
    var units = new List<(string, RunProperties)>();
    Inline(p, false, units, look, code);
    var spot = new List<(string, RunProperties)>();
    // A paragraph with no runs, such as a new one from Made, borrows its last run formatting from
    // a neighbour of the same kind.
    if (units.Count == 0 && near is Paragraph q && look.Classify(q).Kind == n.Kind)
      Inline(q, false, spot, look, code);
    var ps = code ? Verbatim(n.Text) : Pieces(n.Text, false);
    // Plain text is split into one string per character so Changes.Kept can line formatting up
    // character by character; every other piece becomes one token, such as "\t" for a tab.
    var texts = ps.SelectMany(x => x.Kind == "t" ? x.Text.Select(c => c.ToString())
      : new[] { x.Kind switch
        {
          "tab" => "\t",
          "br" => "<br>",
          "page" => "<page>",
          "note" => "[^" + x.Text + "]",
          _ => ImageMark(x.Text == "" ? null : x.Text),
        } }).ToList();
    kept.looks = Changes.Kept(units.Select(u => u.Item1).ToList(), units.Select(u => u.Item2).ToList(),
      texts, spot.Count > 0 ? spot[^1].Item2 : null);
    // Old content is removed only after its units were read for Kept.
    foreach (var x in p.ChildElements.Where(c => c is not ParagraphProperties).ToList()) x.Remove();
    look.Shape(p, n, near);
    // Kept leading parts come first, then the new runs, then the kept trailing parts.
    foreach (var x in kept.first) p.AppendChild(x);
    foreach (var x in RunsOf(ps, kept.LookAt, kept.images, !code, look)) p.AppendChild(x);
    foreach (var x in kept.last) p.AppendChild(x);
    return p;
  }

  /// <summary>Code is taken as written: only line breaks and tabs are pieces of their own.</summary>
  static List<Piece> Verbatim(string text)
  {
    var list = new List<Piece>();
    var sb = new StringBuilder();
    void Flush()
    {
      if (sb.Length > 0) list.Add(new Piece("t", sb.ToString(), false, false, false, null));
      sb.Clear();
    }
    for (var i = 0; i < text.Length; i++)
    {
      // "a<br>b" gives a text piece "a", a break and a text piece "b"; adding 3 plus the loop's
      // step skips all four characters of the tag.
      if (string.CompareOrdinal(text, i, "<br>", 0, 4) == 0)
      {
        Flush();
        list.Add(new Piece("br", "", false, false, false, null));
        i += 3;
      }
      else if (text[i] == '\t')
      {
        Flush();
        list.Add(new Piece("tab", "", false, false, false, null));
      }
      else sb.Append(text[i]);
    }
    Flush();
    return list;
  }

  /// <summary>Rewrites a table row by row, keeping the rows whose text did not change.</summary>
  static void RewriteTable(Table t, Block old, Block n)
  {
    var rows = t.Elements<TableRow>().Where(r => r.Elements<TableCell>().Any()).ToList();
    // The check runs before any row is touched, so a mismatch leaves the table as it was.
    if (rows.Count != old.Rows.Count)
      throw new InvalidOperationException("A table could not be matched to its text; nothing was written.");
    // A new row is cloned from the row before it, else from the table's first row.
    var model = rows.Count > 0 ? (TableRow)rows[0].CloneNode(true) : null;
    var oldKeys = old.Rows.Select(RowKey).ToList();
    var newKeys = n.Rows.Select(RowKey).ToList();
    OpenXmlElement? anchor = null;
    // A new row goes after the last row placed or kept, or at the top of the table when there is
    // none yet.
    void Put(TableRow r)
    {
      if (anchor != null) anchor.InsertAfterSelf(r);
      else if (t.Elements<TableRow>().FirstOrDefault() is { } f) f.InsertBeforeSelf(r);
      else t.AppendChild(r);
      anchor = r;
    }
    foreach (var (a, b) in Changes.Diff(oldKeys, newKeys))
    {
      var paired = 0;
      // Within one diff hunk, old and new rows are paired by position. With a=[2,3] and b=[2], row
      // 2 is rewritten only if its key changed, and row 3 is removed.
      for (; paired < Math.Min(a.Count, b.Count); paired++)
      {
        var row = rows[a[paired]];
        if (oldKeys[a[paired]] != newKeys[b[paired]]) SetRow(row, n.Rows[b[paired]]);
        anchor = row;
      }
      for (var i = paired; i < a.Count; i++) rows[a[i]].Remove();
      for (var i = paired; i < b.Count; i++)
      {
        var r = (TableRow)(anchor as TableRow ?? model ?? new TableRow(new TableCell(new Paragraph()))).CloneNode(true);
        // A cloned row still carries its source's text, so every cell is written.
        SetRow(r, n.Rows[b[i]], true);
        Put(r);
      }
    }
  }

  /// <summary>
  /// Sets a row's cells to the given text. Missing cells are cloned from the last one, trailing
  /// empty cells beyond the row's own are not added, and surplus cells go, keeping at least one.
  /// </summary>
  static void SetRow(TableRow row, List<string> cells, bool all = false)
  {
    var tcs = row.Elements<TableCell>().ToList();
    var want = cells.Count;
    while (want > tcs.Count && cells[want - 1].Length == 0) want--;
    for (var c = 0; c < want; c++)
    {
      if (c >= tcs.Count)
      {
        var extra = (TableCell)tcs[^1].CloneNode(true);
        tcs[^1].InsertAfterSelf(extra);
        tcs.Add(extra);
      }
      if (all || CellText(tcs[c]) != cells[c]) SetCell(tcs[c], cells[c]);
    }
    for (var c = tcs.Count - 1; c >= Math.Max(1, want); c--) tcs[c].Remove();
  }

  /// <summary>One paragraph per line, like the body.</summary>
  static void SetCell(TableCell cell, string raw)
  {
    var ps = cell.Elements<Paragraph>().ToList();
    var pPr = ps.FirstOrDefault()?.ParagraphProperties;
    // The first run that holds text gives the formatting for every new run in the cell.
    var rPr = ps.SelectMany(p => p.Descendants<Run>()).FirstOrDefault(r => r.Elements<Text>().Any())?.RunProperties;
    var containers = new List<List<Piece>> { new() };
    foreach (var piece in Pieces(raw, true))
    {
      if (piece.Kind == "br") containers.Add(new());
      else containers[^1].Add(piece);
    }
    foreach (var paragraph in ps) paragraph.Remove();
    foreach (var container in containers)
    {
      var p = new Paragraph();
      if (pPr != null) p.AppendChild(pPr.CloneNode(true));
      foreach (var run in RunsOf(container, _ => rPr, new Queue<OpenXmlElement>(), false, null))
        p.AppendChild(run);
      cell.AppendChild(p);
    }
  }
}
