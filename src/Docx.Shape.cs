/*
 * Makes a Word paragraph's style and numbering agree with a parsed block's kind and level. Shape
 * picks or keeps a heading or kind style, clears a style that no longer fits, and, for list items,
 * sets a numbering id and level. That id is reused from the paragraph itself, a nearby paragraph
 * or the body before NewList registers a fresh one. HeadingStyle finds or creates a heading style
 * and records it in headingOf, which later Shape calls read.
 */
namespace lorneNix;

using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

static partial class Docx {
	/// <summary>Style look-up and naming while writing, and any extra heading level beside the built-in 1-9.</summary>
	sealed partial class Look {
		public void Shape(Paragraph p, Block n, OpenXmlElement near) {		// format
			var pPr = p.ParagraphProperties ?? p.PrependChild(new ParagraphProperties());
			// style is non-null only when the current style is one recorded in headingOf as a
			// heading.
			string styleId = pPr.ParagraphStyleId?.Val?.Value, style = styleId != null && headingOf.ContainsKey(styleId) ? styleId : null;
			if (n.Kind == "h") {		// heading level <- style
				// An existing heading style is kept when its recorded level already matches, so a
				// document's own heading style survives.
				if (style == null || headingOf[style] != n.Level)
					pPr.ParagraphStyleId = new ParagraphStyleId { Val = HeadingStyle(n.Level) };
				pPr.NumberingProperties = null;
				return; }
			if (n.Kind is "q" or "code") {		// style <- kind
				if (styleId == null || kindOf.GetValueOrDefault(styleId) != n.Kind)
					pPr.ParagraphStyleId = new ParagraphStyleId { Val = KindStyle(n.Kind) };
				pPr.NumberingProperties = null;
				return; }
			if (style != null || styleId != null && kindOf.ContainsKey(styleId))		// a heading or kind style no longer fits
				pPr.ParagraphStyleId = null;
			if (n.Kind != "li") {				// switch off a list the paragraph's style carries
				// Numbering id 0 cancels a list inherited from the paragraph style; if the style
				// carries no list, no override is needed.
				pPr.NumberingProperties = StyleOf(p)?.StyleParagraphProperties?.NumberingProperties is { }
					? new NumberingProperties(new NumberingId { Val = 0 })
					: null;
			} else {								// keep level aligned with the number/bullet role (Word renders by num/ilvl)
				int? own = pPr.NumberingProperties?.NumberingId?.Val?.Value;
				var styled = StyleOf(p)?.StyleParagraphProperties?.NumberingProperties;
				// For example, a bulleted level-0 item with no own numbering, whose style supplies
				// bullet list 3 at level 0, is left untouched.
				if (own == null && styled?.NumberingId?.Val?.Value is int sid && sid != 0 &&
					(styled.NumberingLevelReference?.Val?.Value ?? 0) == n.Level && IsBullet(sid, n.Level) == !n.Numbered)
					return;		// the style's list already fits
				// The level of the existing numbering is needed to check whether its own id is a
				// bullet or number list before reusing it.
				int ownLevel = pPr.NumberingProperties?.NumberingLevelReference?.Val?.Value ?? 0;
				pPr.NumberingProperties = new NumberingProperties(
					new NumberingLevelReference {  Val = n.Level },
					new NumberingId { Val = own is int id && id != 0 && IsBullet(id, ownLevel) == !n.Numbered ? id : ListFor(n.Numbered, near) });
			}
		}
		/// <summary>
		/// Searches in order: the near paragraph, then the first body paragraph whose list matches
		/// the wanted bullet or number kind, then a new list.
		/// </summary>
		int ListFor(bool numbered, OpenXmlElement near) {		// a numbering fit to numbered/bulleted
			if (Numbered(near as Paragraph, out int id)) return id;
			foreach (var p in doc.MainDocumentPart.Document.Body.Elements<Paragraph>())
				if (Numbered(p, out id)) return id;
			return NewList(numbered);
			bool Numbered(Paragraph? p, out int id) {
				if (p?.ParagraphProperties?.NumberingProperties?.NumberingId?.Val != null) {
					id = p.ParagraphProperties.NumberingProperties.NumberingId.Val.Value;
					if (IsBullet(id, p.ParagraphProperties.NumberingProperties.NumberingLevelReference?.Val?.Value ?? 0) == !numbered) return true; }
				id = 0; return false; } }
		int NewList(bool numbered) {		// register a simple list as a numbering of our own
			var part = doc.MainDocumentPart.NumberingDefinitionsPart ?? doc.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>(); var nums = part.Numbering ??= new Numbering();
			// New ids are one above the current maximum: abstract ids 0 and 2 give 3, none gives
			// 0; with no instances numId starts at 1.
			int abstractId = nums.Elements<AbstractNum>().Select(a => a.AbstractNumberId?.Value ?? -1).DefaultIfEmpty(-1).Max() + 1;
			int numId = nums.Elements<NumberingInstance>().Select(i => i.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
			var abstractNum = new AbstractNum { AbstractNumberId = abstractId };
			// Nine levels, 0 to 8, each indented 720 twips further with a 360 hanging indent;
			// level 2 gets Left 2160.
			for (int ilvl = 0; ilvl < 9; ilvl++)
				abstractNum.Append(new Level(
					new StartNumberingValue { Val = 1 },
					new NumberingFormat { Val = numbered ? NumberFormatValues.Decimal : NumberFormatValues.Bullet },
					new LevelText { Val = numbered ? "%" + (ilvl + 1) + "." : "•" },
					new LevelJustification { Val = LevelJustificationValues.Left },
					new PreviousParagraphProperties(new Indentation { Left = (720 * (ilvl + 1)).ToString(), Hanging = "360" }))
				{ LevelIndex = ilvl });
			var last = nums.Elements<AbstractNum>().LastOrDefault();
			// abstractNum elements must precede num elements in the numbering part, so the new one
			// goes after the last existing abstractNum.
			if (last != null) last.InsertAfterSelf(abstractNum); else nums.PrependChild(abstractNum);
			nums.Append(new NumberingInstance(new AbstractNumId { Val = abstractId }) { NumberID = numId });
			return numId; }
		string HeadingStyle(int level) {		// styleId of a known heading style for the level, or a new Heading<level> one
			// A level with no style of its own reuses any style recorded at level 9 or above
			// before a new one is made.
			string known = headingOf.FirstOrDefault(kv => kv.Value == level).Key ?? headingOf.FirstOrDefault(kv => kv.Value >= 9).Key;
			if (known != null) return known;
			var id = $"Heading{level}";
			// Font size is in half-points, so level 1 gets 32 (16 pt) and level 3 gets 24; outline
			// level is zero-based.
			StylesPart().Append(new Style(
				new StyleName { Val = $"heading {level}" },
				new BasedOn { Val = "Normal" },
				new NextParagraphStyle { Val = "Normal" },
				new PrimaryStyle(),
				new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = "240", After = "60" },
					new OutlineLevel { Val = level - 1 }),
				new StyleRunProperties(new Bold(), new FontSize { Val = (32 - 4 * (level - 1)).ToString() }))
			{ Type = StyleValues.Paragraph, StyleId = id });
			headingOf[id] = level; return id; }
	}
}
