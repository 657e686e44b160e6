using System.IO.Compression;
using System.Text.Json.Nodes;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DM = DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Wordprocessing;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;

namespace lorneNix;

static partial class Docx
{

  sealed partial class Look
  {
    /// <summary>The document's default paragraph style, which a quote or code style is never taken from.</summary>
    Style DefaultStyle(string kind) => doc.MainDocumentPart?.StyleDefinitionsPart?.Styles?.Elements<Style>()
      .FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true);

    /// <summary>True when the candidate is missing or is that default style itself.</summary>
    static bool MissingOrDefault(Style candidate, Style d, WordprocessingDocument doc) =>
      candidate == null || (d != null && candidate.StyleId?.Value == d.StyleId?.Value);

    /// <summary>
    /// The quote/code style for this kind: an existing style of that kind, else a fresh one deriving from Normal.
    /// </summary>
    string KindStyle(string kind)
    {
      var name = kind == "q" ? "quote" : "source code";
      // A style named exactly "quote" or "source code" is preferred over other styles of the same
      // kind.
      var styles = kindOf.Where(x => x.Value == kind && !MissingOrDefault(doc.MainDocumentPart.StyleDefinitionsPart?.Styles?.Elements<Style>().FirstOrDefault(s => s.StyleId == x.Key), DefaultStyle(kind), doc)).OrderBy(x => x.Key == name ? 0 : 1);
      var saved = styles.Select(x => x.Key).FirstOrDefault();
      if(saved != null) return saved;
      var id = kind == "q" ? "Quote" : "SourceCode";
      StylesPart().Append(kind == "q" ?
        new Style { Type = StyleValues.Paragraph, StyleId = id,
          StyleName = new StyleName { Val = "Quote" }, BasedOn = new BasedOn { Val = "Normal" }, NextParagraphStyle = new NextParagraphStyle { Val = "Normal" },
          PrimaryStyle = new PrimaryStyle(),
          StyleParagraphProperties = new StyleParagraphProperties(new SpacingBetweenLines { Before = "120", After = "120" }, new Indentation { Left = "720", Right = "720" }),
          StyleRunProperties = new StyleRunProperties(new Italic())
        }
        : new Style { Type = StyleValues.Paragraph, StyleId = id,
          StyleName = new StyleName { Val = "Source Code" }, BasedOn = new BasedOn { Val = "Normal" },
          PrimaryStyle = new PrimaryStyle(),
          StyleParagraphProperties = new StyleParagraphProperties(new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }),
          StyleRunProperties = new StyleRunProperties(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas" }, new FontSize { Val = "20" })
        });
      // The new style is recorded so that later calls reuse it instead of adding another.
      kindOf[id] = kind;
      return id;
    }

    /// <summary>Directive objects covering each run's formatting (from/to char ranges within the block text), plus the paragraph's alignment.</summary>
    public void Looks(JsonArray into, int block, Paragraph p, List<(int From, int To, OpenXmlElement El)> spans)
    {
      JsonObject? prev = null; var prevKey = "";
      foreach(var (f, t, el) in spans)
      {
        var props = (el.Parent as Run)?.RunProperties;
        // Empty ranges and runs without properties give no directive.
        if(props == null || f == t) continue;
        var e = new JsonObject();
        var color = props.Color?.Val?.Value; if(color != null && color != "auto") e["color"] = color;
        var u = props.Underline?.Val; if(u != null && !u.Value.Equals(UnderlineValues.None)) e["underline"] = true;
        var h = props.Highlight?.Val; if(h != null && !h.Value.Equals(HighlightColorValues.None)) e["highlight"] = h.InnerText;
        // Size is stored relative to the normal size, rounded to two places. For example, with
        // normal 24, a run of 36 gives 1.5. Runs at normal size record no size.
        if(int.TryParse(props.FontSize?.Val?.Value, out var sz) && sz != normal) e["size"] = Math.Round(sz / (double) normal, 2);
        // An unformatted run ends the merge chain, so formatting on either side of it never joins
        // across it.
        if(e.Count == 0) { prev = null; continue; }
        var key = e.ToJsonString();
        // Adjacent runs with identical formatting extend one directive, but only when the ranges
        // touch. A gap or a different key starts a new directive.
        if(prev != null && key == prevKey && (int) prev["to"]! == f) prev["to"] = t;
        else { e["block"] = block; e["from"] = f; e["to"] = t; into.Add(e); prev = e; prevKey = key; }
      }
      var justification = p.ParagraphProperties?.Justification ?? StyleOf(p)?.StyleParagraphProperties?.Justification;
      // Left and Start are the default alignments and produce no directive.
      var val = justification?.Val; if(val != null && !val.Value.Equals(JustificationValues.Left) && !val.Value.Equals(JustificationValues.Start)) into.Add(new JsonObject { ["block"] = block, ["align"] = val.InnerText });
    }

    /// <summary>A key saying what a looks directive says, for comparing directives.</summary>
    public static string Said(JsonObject e) => e["align"] is { } a ? $"align {a}" : $"{e["from"]}-{e["to"]} {e["color"]}|{e["underline"]}|{e["highlight"]}|{e["size"]}";

    /// <summary>Overlay run rendering per looks on a paragraph's runs (per-run formatting and alignment).</summary>
    public void SetLooks(Paragraph p, List<JsonObject> want)
    {
      var code = Classify(p).Kind == "code";
      // give each child of the runs a run of its own, carrying a copy of the run properties
      foreach(var r in p.Descendants<Run>().Where(r => r.Elements<Text>().Any()).ToList())
      {
        // Every non-property child moves into its own run with a copy of the properties, so a
        // later split or reformat touches only one piece.
        foreach(var old in r.ChildElements.Where(c => c is not RunProperties).ToList())
        { var nr = new Run();
          if(r.RunProperties != null) nr.AppendChild(r.RunProperties.CloneNode(true));
          old.Remove(); nr.AppendChild(old); r.InsertBeforeSelf(nr); }
        r.Remove();
      }
      // Only range directives give cut points. Alignment directives have no from or to.
      var bound = want.Where(e => e["from"] != null).SelectMany(e => new[] { (int) e["from"]!, (int) e["to"]! }).ToHashSet();
      // where a text run straddles a directive boundary, split it at every boundary inside it
      var spans = new List<(int From, int To, OpenXmlElement El)>();
      Inline(p, false, null, this, code, spans);
      foreach(var (from, to, el) in spans)
        if(el is Text t && el.Parent is Run run)
        { var cuts = bound.Where(c => c > from && c < to).OrderBy(c => c).ToList();
          if(cuts.Count == 0) continue;
          var raw = t.Text; int prevCut = 0;
          foreach(var cut in cuts.Append(to))
          { var rb = cut == to ? raw.Length : RawIndex(raw, code, cut - from);
            var piece = (Run) run.CloneNode(true);
            piece.GetFirstChild<Text>()!.Text = raw[prevCut..rb];
            run.InsertBeforeSelf(piece); prevCut = rb;
          }
          run.Remove(); }
      // The split above changed the runs. Each span must point at a current run, or the formatting
      // below would be written onto removed elements.
      spans.Clear(); // the scan above ran before the splits; rescan so the spans match the new runs
      Inline(p, false, null, this, code, spans);
      foreach(var (from, to, el) in spans)
        if(el.Parent is Run run && from != to)
        {
          // The first directive that fully covers the span wins. A span with no covering directive
          // has its colour, underline, highlight and size cleared.
          var said = want.FirstOrDefault(x => x["from"] != null && (int) x["from"]! <= from && (int) x["to"]! >= to);
          var rpr = run.RunProperties ?? run.PrependChild(new RunProperties());
          rpr.Color = said?["color"] is { } c ? new Color { Val = (string) c } : null;
          // An existing underline is kept as it is, so its style survives. Only a new underline
          // gets Single.
          rpr.Underline = said?["underline"] != null ? rpr.Underline ?? new Underline { Val = UnderlineValues.Single } : null;
          rpr.Highlight = said?["highlight"] is { } hl ? new Highlight { Val = new HighlightColorValues((string) hl!) } : null;
          // This reverses the ratio stored by Looks. With normal 24, a size of 1.5 writes back as
          // 36.
          rpr.FontSize = said?["size"] is { } s ? new FontSize { Val = ((int) Math.Round((double) s * normal)).ToString() } : null;
          // An emptied properties element is removed, so no bare tag is left behind.
          if(!rpr.HasChildren) rpr.Remove();
        }
      var align = want.FirstOrDefault(x => x["align"] != null)?["align"];
      var pp = p.ParagraphProperties ?? p.PrependChild(new ParagraphProperties());
      pp.Justification = align is { } a ? new Justification { Val = new JustificationValues((string) a!) }
        : StyleOf(p)?.StyleParagraphProperties?.Justification != null ? new Justification { Val = JustificationValues.Left } : null;
      if(!pp.HasChildren) pp.Remove();
    }

    /// <summary>The index in the raw text at which its escaped form reaches the given written length.</summary>
    static int RawIndex(string raw, bool code, int written)
    {
      // Code text is written unescaped, so written positions equal raw positions.
      if(code) return written;
      // This finds the shortest raw prefix whose escaped form is at least the written length. The
      // check runs up to the full length, so an offset at the very end still maps.
      for(var i = 0; i <= raw.Length; i++)
        if(Escape(raw[..i], false).Length >= written) return i;
      return raw.Length;
    }

    /// <summary>The styles, adding the styles part when the package has none (an archive without one is valid).</summary>
    Styles StylesPart()
    {

      var part = doc.MainDocumentPart.StyleDefinitionsPart ?? doc.MainDocumentPart.AddNewPart<StyleDefinitionsPart>();
      // A styles part can exist without a Styles root, so one is created on demand.
      return part.Styles ?? (part.Styles = new Styles());
    }

    static readonly string[] QuoteNames = { "quote", "intense quote", "block text", "block quote", "block quotation" };
    static readonly string[] CodeNames = { "source code", "html preformatted", "code" };
  }
}
