/*
 * Handles the footnotes and endnotes of a Word document and decides what kind of block each
 * paragraph is. Notes are tracked in the `notes` map, which links a caller-side number to a pair
 * of a footnote flag and an element id. NoteElement turns that pair into the live note element,
 * and NoteTexts, SetNote and SweepNotes all go through it. NoteRef and NewNote add entries, and
 * SweepNotes later prunes entries that no body reference uses and saves the note parts. Classify
 * checks the paragraph style, then numbering found through NumberingOf and IsBullet, while Number
 * keeps per-list counters across calls.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace lorneNix;

internal static partial class Docx
{
    // Meaning comes from the document, not the markup's shape. The paragraph style gives headings and other kinds.
    // Numbering properties, set directly or through the style, make a list item. Lists have no per-item markers,
    // so `Number` counts items per numId and level, and an item at one level restarts the deeper levels.
    // Bullet-vs-numbered needs the numbering part.
    private sealed partial class Look
    {
        /// <summary>
        /// Returns null when `n` is not in the map or when the chosen part or matching element is
        /// missing. The `Foot` flag picks which part is searched, and the match is by id.
        /// </summary>
        private OpenXmlElement NoteElement(int n)
        {
            if (!notes.TryGetValue(n, out var entry))
            {
                return null;
            }
            if (!entry.Foot)
            {
                return doc.MainDocumentPart.EndnotesPart?.Endnotes?.Elements<Endnote>().FirstOrDefault(f => f.Id?.Value == entry.Id);
            }
            return doc.MainDocumentPart.FootnotesPart?.Footnotes?.Elements<Footnote>().FirstOrDefault(f => f.Id?.Value == entry.Id);
        }

        public IEnumerable<(int N, string Text)> NoteTexts()
        {
            // Notes come out in ascending number order, so notes 3 and 1 yield 1 first. Numbers
            // whose element is gone are skipped.
            foreach (int n in notes.Keys.OrderBy(x => x))
            {
                OpenXmlElement note = NoteElement(n);
                if (note == null)
                {
                    continue;
                }
                // A note's paragraphs are joined with `<br>`; trailing empty ones are dropped.
                var lines = note.Elements<Paragraph>().Select(p => Docx.Inline(p, false, null, this, false, null).Trim()).ToList();
                // Only trailing blanks go: paragraphs "a", "", "b", "" give "a<br><br>b".
                while (lines.Count > 0 && lines[^1].Length == 0)
                {
                    lines.RemoveAt(lines.Count - 1);
                }
                yield return (n, string.Join("<br>", lines));
            }
        }

        // A note's reference run, raised as superscript. An unknown note gets a new, empty footnote first.
        public Run NoteRef(int n)
        {
            if (!notes.ContainsKey(n))
            {
                NewNote(n, "");
            }
            (bool footnote, long id) = notes[n];
            var run = new Run(new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }));
            // The reference kind follows the recorded flag, so an endnote entry gets an
            // EndnoteReference with the same id.
            run.AppendChild<OpenXmlElement>(footnote ? new FootnoteReference { Id = id } : new EndnoteReference { Id = id });
            return run;
        }

        public bool HasNote(int n) => notes.ContainsKey(n);

        // Adds a footnote under the next free id and records it as note `n`. A missing footnotes part is
        // created with its separator and continuation separator.
        public void NewNote(int n, string words)
        {
            var part = doc.MainDocumentPart.FootnotesPart;
            if (part == null)
            {
                part = doc.MainDocumentPart.AddNewPart<FootnotesPart>();
                part.Footnotes = new Footnotes(
                    new Footnote(new Paragraph(new Run(new SeparatorMark())))
                    {
                        Type = FootnoteEndnoteValues.Separator,
                        Id = -1,
                    },
                    new Footnote(new Paragraph(new Run(new ContinuationSeparatorMark())))
                    {
                        Type = FootnoteEndnoteValues.ContinuationSeparator,
                        Id = 0,
                    });
            }
            // The new id is one above the largest existing id, and a footnote with no id counts as
            // 0. With only the separators -1 and 0, the first note gets 1. DefaultIfEmpty keeps
            // Max from failing on an empty list.
            long id = part.Footnotes.Elements<Footnote>().Select(f => f.Id?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
            var note = new Footnote(new Paragraph()) { Id = id };
            part.Footnotes.AppendChild(note);
            // Overwrites any existing entry for `n`, and notes made here are always footnotes.
            notes[n] = (true, id);
            SetNote(n, words);
        }

        // Sets note `n`'s words, one paragraph per `<br>`. The first paragraph opens with the reference mark.
        // Surplus paragraphs go, and added ones copy the first one's paragraph properties.
        public void SetNote(int n, string words)
        {
            OpenXmlElement note = NoteElement(n);
            if (note == null)
            {
                return;
            }
            List<Paragraph> paragraphs = note.Elements<Paragraph>().ToList();
            // A note with no paragraph gets one appended, so there is always a first paragraph to
            // carry the mark.
            Paragraph first = paragraphs.FirstOrDefault() ?? note.AppendChild(new Paragraph());
            if (paragraphs.Count == 0) paragraphs.Add(first);
            // The existing mark run is cloned before the paragraph's children are cleared below,
            // so its formatting survives. Otherwise a superscript mark matching the note kind is
            // built.
            OpenXmlElement mark = first.Elements<Run>()
                .FirstOrDefault(r => r.Elements<FootnoteReferenceMark>().Any() || r.Elements<EndnoteReferenceMark>().Any())
                ?.CloneNode(true);
            if (mark == null)
            {
                mark = new Run(
                    new RunProperties(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript }),
                    notes[n].Foot ? new FootnoteReferenceMark() : new EndnoteReferenceMark());
            }
            // Formatting is read from the first run with visible text before clearing. It is
            // cloned for every run made, since an element can have only one parent.
            RunProperties rPr = first.Descendants<Run>()
                .FirstOrDefault(r => r.Elements<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)))
                ?.RunProperties;
            // StringSplitOptions.None keeps empty pieces, so "a<br><br>b" gives three paragraphs
            // with an empty middle one. Empty words give one line that holds only the mark and the
            // space.
            string[] lines = words.Split("<br>", StringSplitOptions.None);
            // With three paragraphs and two lines, the third is removed. Removed paragraphs stay
            // in the list, but the loop below only indexes below `lines.Length`, so they are never
            // reused.
            foreach (Paragraph extra in paragraphs.Skip(lines.Length))
            {
                extra.Remove();
            }
            for (int h = 0; h < lines.Length; h++)
            {
                Paragraph paragraph = h < paragraphs.Count
                    ? paragraphs[h]
                    : note.AppendChild(new Paragraph(first.ParagraphProperties?.CloneNode(true) ?? new ParagraphProperties()));
                // Paragraph properties stay. Runs and all other content go, including the old
                // mark, which is re-added from the clone.
                foreach (OpenXmlElement child in paragraph.ChildElements.Where(x => x is not ParagraphProperties).ToList())
                {
                    child.Remove();
                }
                if (h == 0)
                {
                    paragraph.AppendChild(mark);
                    // Preserve keeps the single space between the mark and the text when the XML
                    // is written.
                    paragraph.AppendChild(new Run(new Text(" ") { Space = SpaceProcessingModeValues.Preserve }));
                }
                // Each line is parsed by Pieces and turned into elements by RunsOf, with a fresh
                // queue per line.
                foreach (OpenXmlElement element in Docx.RunsOf(Docx.Pieces(lines[h], false), _ => rPr?.CloneNode(true) as RunProperties, new Queue<OpenXmlElement>(), true, this))
                {
                    paragraph.AppendChild(element);
                }
            }
        }

        // Drops every note that no reference in the body points at, then saves both note parts.
        public void SweepNotes()
        {
            // Only the body is scanned, so references that appear only elsewhere do not keep a
            // note. A reference without an id counts as id 0.
            HashSet<(bool, long)> used = doc.MainDocumentPart.Document.Body.Descendants()
                .Select(e => e switch
                {
                    FootnoteReference f => ((bool, long)?)(true, f.Id?.Value ?? 0),
                    EndnoteReference f => (false, f.Id?.Value ?? 0),
                    _ => null,
                })
                .Where(k => k.HasValue)
                .Select(k => k.Value)
                .ToHashSet();
            // The keys are copied with ToList so entries can be removed from `notes` inside the
            // loop.
            foreach (int n in notes.Keys.ToList())
            {
                if (!used.Contains(notes[n]))
                {
                    NoteElement(n)?.Remove();
                    notes.Remove(n);
                }
            }
            // Only parts that exist are saved.
            doc.MainDocumentPart.FootnotesPart?.Footnotes?.Save();
            doc.MainDocumentPart.EndnotesPart?.Endnotes?.Save();
        }

        private Style StyleOf(Paragraph p)
        {
            string id = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (id == null)
            {
                return null;
            }
            // An id that matches no style gives null.
            return Styles().FirstOrDefault(s => s.StyleId?.Value == id);
        }

        private NumberingProperties NumberingOf(Paragraph p)
        {
            // Numbering set on the paragraph wins, and the style's numbering counts only when the
            // paragraph has none.
            return p.ParagraphProperties?.NumberingProperties ?? StyleOf(p)?.StyleParagraphProperties?.NumberingProperties;
        }

        public (string Kind, int Level, bool Ordered, int NumId) Classify(Paragraph p)
        {
            string style = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            // Headings are checked first, so a style in both maps counts as a heading. Numbering
            // is looked at only when the style matches neither map, so a numbered heading stays a
            // heading.
            if (style != null && headingOf.TryGetValue(style, out int heading))
            {
                return ("h", heading, false, 0);
            }
            if (style != null && kindOf.TryGetValue(style, out string kind))
            {
                return (kind, 0, false, 0);
            }
            NumberingProperties numbering = NumberingOf(p);
            // A numId of 0 falls through to a plain paragraph. A missing level reference means
            // level 0.
            if (numbering?.NumberingId?.Val?.Value is int numId && numId != 0)
            {
                int level = numbering.NumberingLevelReference?.Val?.Value ?? 0;
                return ("li", level, !IsBullet(numId, level), numId);
            }
            return ("p", 0, false, 0);
        }

        // A level without a number format counts as a bullet.
        private bool IsBullet(int numId, int level)
        {
            Numbering numbering = doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
            // The lookup goes numId to the num instance, then to its abstract id, then to the
            // abstract numbering, then to the level. Any missing link leaves the format null, so
            // the level counts as a bullet.
            NumberingInstance instance = numbering?.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
            int? absId = instance?.AbstractNumId?.Val?.Value;
            AbstractNum abstractNum = numbering?.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == absId);
            Level found = abstractNum?.Elements<Level>().FirstOrDefault(l => l.LevelIndex?.Value == level);
            EnumValue<NumberFormatValues> format = found?.NumberingFormat?.Val;
            if (format != null)
            {
                return format.Value.Equals(NumberFormatValues.Bullet);
            }
            return true;
        }

        public int Number(int numId, int level)
        {
            // Counting at level 1 deletes that list's counters for levels 2 and deeper. For
            // example, items at levels 1, 2, 2, 1, 2 number as 1, 1, 2, 2, 1. Counters of other
            // numIds are untouched.
            foreach ((int, int) key in counters.Keys.Where(k => k.Item1 == numId && k.Item2 > level).ToList())
            {
                counters.Remove(key);
            }
            // GetValueOrDefault gives 0 for an unseen key, so the first item at a level returns 1.
            counters[(numId, level)] = counters.GetValueOrDefault((numId, level)) + 1;
            return counters[(numId, level)];
        }
    }
}
