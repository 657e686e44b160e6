/*
 * The core's file methods are called by name through Core.Call: a file is read into JSON and
 * written back from JSON that Saved builds the way the page would. Each test makes its files in
 * its own temporary folder. It then checks the read's text and facts, the bytes or document parts
 * written, and that saving an edited read keeps what the edit left alone. There are tests for text
 * encodings, the format registry, Word and sheet documents, CSV, ELF, raw bytes and PDF.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace lorneNix.Tests;

public sealed class FormatsTests : IDisposable
{
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fmt-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    // The core's own file ops, as the page's read / write / new-file reach them.
    static object Call(string name, params object[] args) => Core.Call(null, name, args);
    static JsonObject Read(string path) => (JsonObject)Call("ReadFile", path);
    static JsonObject Write(string path, JsonObject args) => (JsonObject)Call("WriteByFormat", path, args);
    string New(string name, string text = "") => (string)((JsonObject)Call("NewFile", _dir, name, null!, text, false, null!))["path"]!;
    /// <summary>
    /// Named File, so the static System.IO.File is spelled out wherever the test means it.
    /// </summary>
    string File(string name, byte[] bytes) { var p = Path.Combine(_dir, name); System.IO.File.WriteAllBytes(p, bytes); return p; }
    // A save as the page sends it: the read's own facts, with new text.
    static JsonObject Saved(JsonObject read, string text)
    {
        var args = new JsonObject { ["text"] = text };
        // A key the read lacks becomes null in the save; only these facts and the looks go back,
        // as the page sends them.
        foreach (var k in new[] { "format", "bom", "ansi", "sep" }) args[k] = read[k]?.DeepClone();
        if (read["formatting"]?["looks"] is { } looks) args["looks"] = looks.DeepClone();
        return args;
    }

    /// <summary>
    /// The cases are UTF-8 without a byte order mark, UTF-8 with one, and code page 1252. A read
    /// must report the mark and the code page. A save with one more character must give exactly the
    /// old bytes plus 0x21, so the encoding is kept.
    /// </summary>
    [Theory]
    [InlineData("plain.txt", new byte[] { 0x63, 0x61, 0x66, 0xC3, 0xA9 }, false, null)]
    [InlineData("marked.txt", new byte[] { 0xEF, 0xBB, 0xBF, 0x63, 0x61, 0x66, 0xC3, 0xA9 }, true, null)]
    [InlineData("ansi.txt", new byte[] { 0x63, 0x61, 0x66, 0xE9 }, false, 1252)]
    public void Text_keeps_its_encoding(string name, byte[] bytes, bool bom, int? ansi)
    {
        var path = File(name, bytes);
        var read = Read(path);
        Assert.Equal(("text", "text", "café", bom, ansi), ((string)read["kind"]!, (string)read["format"]!, (string)read["text"]!, (bool)read["bom"]!, (int?)read["ansi"]));
        Write(path, Saved(read, "café!"));
        Assert.Equal(bytes.Concat(new byte[] { 0x21 }), System.IO.File.ReadAllBytes(path));
    }

    [Fact]
    public void Registry_finds_formats_by_name_and_id()
    {
        // The registry's order is fixed. ByName goes by extension and ignores case, .docm and
        // .xlsm share the docx and xlsx formats, and an unknown extension or id falls back to
        // text.
        Assert.Equal(new[] { "docx", "xlsx", "csv", "pdf", "elf", "text", "bytes" }, Formats.All.Select(f => f.Id));
        Assert.Equal(("docx", "xlsx", "text", "text"), (Formats.ByName(@"C:\a\B.DOCM").Id, Formats.ByName("b.xlsm").Id, Formats.ByName("a.exe").Id, Formats.Of("nothing").Id));
        // Kind takes the extension, so .docm and .docx share a format but not a description.
        Assert.NotEqual(Formats.ByName("a.docx").Kind(".docx"), Formats.ByName("a.docm").Kind(".docm"));
        Assert.Equal("a Word document", Formats.ByName("a.docx").Kind(".docx"));
    }

    static Paragraph P(params OpenXmlElement[] kids) => new(kids);
    static TableCell Cell(string t) => new(P(new Run(new Text(t))));

    /// <summary>
    /// One document holding a heading style, a bullet list, a footnote, an external hyperlink, a
    /// bookmark around a paragraph, a red bold run, an italic run with a tab, and a two by two
    /// table. The dialect or the looks must carry each of these.
    /// </summary>
    string Docx()
    {
        var path = Path.Combine(_dir, "doc.docx");
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new Style(new StyleName { Val = "heading 1" }) { Type = StyleValues.Paragraph, StyleId = "Heading1" });
        main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
            new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Bullet }, new LevelText { Val = "•" }) { LevelIndex = 0 }) { AbstractNumberId = 0 },
            new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 });
        main.AddNewPart<FootnotesPart>().Footnotes = new Footnotes(new Footnote(P(new Run(new Text("A note.")))) { Id = 1 });
        var link = main.AddHyperlinkRelationship(new Uri("https://example.com/"), true);
        main.Document = new Document(new Body(
            P(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Title"))),
            P(new BookmarkStart { Id = "0", Name = "here" }, new Run(new Text("Plain ") { Space = SpaceProcessingModeValues.Preserve }),
              new Run(new RunProperties(new Bold(), new Color { Val = "FF0000" }), new Text("bold")),
              new Run(new Text(" see ") { Space = SpaceProcessingModeValues.Preserve }), new Hyperlink(new Run(new Text("a link"))) { Id = link.Id },
              new Run(new FootnoteReference { Id = 1 }), new BookmarkEnd { Id = "0" }),
            P(new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })), new Run(new RunProperties(new Italic()), new Text("it"), new TabChar(), new Text("em"))),
            new Table(new TableRow(Cell("a"), Cell("b")), new TableRow(Cell("1"), Cell("2")))));
        return path;
    }

    [Fact]
    public void Docx_reads_as_dialect_and_an_edit_keeps_the_rest()
    {
        var path = Docx();
        var read = Read(path);
        var text = (string)read["text"]!;
        Assert.Equal("# Title\n\nPlain **bold** see [a link](https://example.com/)[^1]\n\n- *it\tem*\n\n| a | b |\n|---|---|\n| 1 | 2 |\n\n[^1]: A note.", text);
        var look = Assert.Single(read["formatting"]!["looks"]!.AsArray());
        // Colour has no mark in the text, so it becomes a look. Block 1 is the second paragraph.
        // In "Plain **bold**", bold starts at 6 + 2 = 8 and ends at 8 + 4 = 12, so offsets count
        // the markup and to is exclusive.
        Assert.Equal(("FF0000", 1, 8, 12), ((string)look!["color"]!, (int)look["block"]!, (int)look["from"]!, (int)look["to"]!));

        // Outer XML of the heading, the list paragraph and the table, none of which the edit
        // touches.
        string[] Untouched() { using var d = WordprocessingDocument.Open(path, false); var b = d.MainDocumentPart!.Document.Body!; return new[] { b.Elements<Paragraph>().First().OuterXml, b.Elements<Paragraph>().ElementAt(2).OuterXml, b.Elements<Table>().Single().OuterXml }; }
        var before = Untouched();
        var edited = text.Replace(" see ", " and see ").Replace("A note.", "A longer note.");
        var saved = Write(path, Saved(read, edited));
        Assert.Equal(edited, (string)saved["text"]!);
        // Only the edited paragraph and the footnote change; the rest of the body stays as it was,
        // and the looks come back unchanged.
        Assert.Equal(before, Untouched());
        Assert.Equal(read["formatting"]!.ToJsonString(), saved["formatting"]!.ToJsonString());
        using var doc = WordprocessingDocument.Open(path, false);
        var p = doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ElementAt(1);
        // The link keeps a single relationship, and the bookmark and footnote reference stay in
        // their paragraph.
        Assert.Single(doc.MainDocumentPart.HyperlinkRelationships);
        Assert.Equal(("here", 1), (p.Elements<BookmarkStart>().Single().Name!.Value, p.Elements<BookmarkEnd>().Count()));
        Assert.Single(p.Descendants<FootnoteReference>());
        // Closed here, before the next Write opens the file again; using var would close it only
        // at the end of the method.
        doc.Dispose();

        // A new look over part of a run of several children colours that part alone.
        var args = Saved(read, edited);
        args["looks"]!.AsArray().Add(new JsonObject { ["block"] = 2, ["from"] = 1, ["to"] = 2, ["color"] = "00FF00" });
        saved = Write(path, args);
        // The text stays the same, and the new look is kept beside the red one.
        Assert.Equal((edited, 2), ((string)saved["text"]!, saved["formatting"]!["looks"]!.AsArray().Count));
    }

    // A picture inside a link, its paragraph edited; a table of no rows added.
    [Fact]
    public void Docx_edit_keeps_a_linked_picture_and_takes_an_empty_table()
    {
        var path = Path.Combine(_dir, "pic.docx");
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            var image = main.AddImagePart(ImagePartType.Png);
            image.FeedData(new MemoryStream(new byte[] { 0x89, 0x50, 0x4E, 0x47 }));
            var picture = new Drawing("<w:drawing xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><wp:inline xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"><wp:extent cx=\"9525\" cy=\"9525\"/><wp:docPr id=\"1\" name=\"p\"/>"
                + "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:blipFill>"
                + $"<a:blip r:embed=\"{main.GetIdOfPart(image)}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"/></pic:blipFill></pic:pic></a:graphicData></a:graphic></wp:inline></w:drawing>");
            var link = main.AddHyperlinkRelationship(new Uri("https://example.com/"), true);
            main.Document = new Document(new Body(P(new Hyperlink(new Run(picture)) { Id = link.Id }, new Run(new Text(" after") { Space = SpaceProcessingModeValues.Preserve }))));
        }
        var read = Read(path);
        var edited = ((string)read["text"]!).Replace(" after", " later");
        // The picture reads as an image link under media/, inside the hyperlink, followed by the
        // edited text.
        Assert.Matches(@"^\[!\[[^\]]+\]\(media/[^)]+\)\]\(https://example.com/\) later$", edited);
        // A table with only a separator row adds no text to the answer, yet it must still be
        // written into the body as a table.
        Assert.Equal(edited, (string)Write(path, Saved(read, edited + "\n\n|---|"))["text"]!);
        using var d = WordprocessingDocument.Open(path, false);
        var body = d.MainDocumentPart!.Document.Body!;
        var kept = body.Descendants<Hyperlink>().Single();
        Assert.Single(kept.Descendants<Drawing>());
        Assert.Equal("https://example.com/", d.MainDocumentPart.HyperlinkRelationships.Single(r => r.Id == kept.Id).Uri.OriginalString);
        Assert.Single(body.Elements<Table>());
    }

    [Fact]
    public void Xlsx_reads_as_sheet_text_and_saves_a_title_like_cell()
    {
        var path = New("book.xlsx");
        var read = Read(path);
        // A new workbook reads as a single sheet title line.
        Assert.Equal(("xlsx", "## Sheet1\n"), ((string)read["format"]!, (string)read["text"]!));
        // A cell of column A that starts as a title is no title when read back, and saves again.
        var saved = Write(path, Saved(read, "## Sheet1\n'## not a title\tword\n5"));
        // The saved answer pads each row to three cells and adds an empty row, one column and one
        // row more than the data uses. Saving that text again gives it back unchanged.
        Assert.Equal("## Sheet1\n'## not a title\tword\t\n5\t\t\n\t\t", (string)saved["text"]!);
        Assert.Equal((string)saved["text"]!, (string)Write(path, Saved(read, (string)saved["text"]!))["text"]!);
        Assert.Contains("word", Formats.ByName(path).SearchText(path));
    }

    [Fact]
    public void Csv_reads_as_sheet_text_and_saves()
    {
        var path = File("t.csv", Encoding.UTF8.GetBytes("## a;b\r\n1,5;2\r\n"));
        var read = Read(path);
        // The separator is found to be ';', so 1,5 stays one field. The sheet title is the file
        // name, and the first cell, which starts like a title, gets the quote.
        Assert.Equal(("csv", ";", "## t.csv\n'## a\tb\t\n1,5\t2\t\n\t\t"), ((string)read["format"]!, (string)read["sep"]!, (string)read["text"]!));
        Write(path, Saved(read, "## t.csv\n'## a\tb\n1,5\t3"));
        // On save the quote, the padding cells and the empty last row are dropped, and records end
        // in CR LF with the file's own separator.
        Assert.Equal("## a;b\r\n1,5;3\r\n", System.IO.File.ReadAllText(path));
        // Uneven records, a quoted field before a comma: no semicolon reads that.
        read = Read(File("u.csv", Encoding.UTF8.GetBytes("\"name\",city,year\r\nAnn,Rome\r\n")));
        // The quotes around name are dropped, and the short record is padded with an empty cell.
        Assert.Equal((",", "## u.csv\nname\tcity\tyear\t\nAnn\tRome\t\t\n\t\t\t"), ((string)read["sep"]!, (string)read["text"]!));
    }

    [Fact]
    public void Docx_search_and_blank_files()
    {
        var path = Docx();
        Assert.Contains("A note.", Formats.ByName(path).SearchText(path));
        // A blank .docm reads in the docx format with no text, and new-file writes its text into a
        // plain text file.
        Assert.Equal(("docx", ""), ((string)Read(New("blank.docx"))["format"]!, (string)Read(New("blank.docm"))["text"]!));
        Assert.Equal("", (string)Read(New("blank.txt"))["text"]!);
        Assert.Equal("hi", System.IO.File.ReadAllText(New("filled.txt", "hi")));
    }

    [Fact]
    public void Elf_shows_segments_and_other_binaries_are_bytes()
    {
        // Read from the system's own /bin/true, so this test needs a machine that has that file.
        var elf = Read("/bin/true");
        Assert.Equal("elf", (string)elf["format"]!);
        Assert.NotEmpty(elf["segments"]!.AsArray());
        var path = File("x.bin", new byte[] { 1, 0, 2 });
        var read = Read(path);
        Assert.Equal(("bytes", "AQAC"), ((string)read["format"]!, (string)read["data"]!));
        // The base64 data is written as the file's bytes; the next payload, AQ==, must be refused
        // with an IOException.
        Write(path, new JsonObject { ["format"] = "bytes", ["data"] = "AwAE" });
        Assert.Equal(new byte[] { 3, 0, 4 }, System.IO.File.ReadAllBytes(path));
        Assert.Throws<IOException>(() => Write(path, new JsonObject { ["format"] = "bytes", ["data"] = "AQ==" }));
        // Byte files have no text to search, so SearchText gives null.
        Assert.Null(Formats.ByName(path).SearchText(path));
    }

    [Fact]
    public void Pdf_fails_with_its_error()
    {
        var path = File("a.pdf", Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"));
        // A PDF holding only a header line and an end marker fails to read with any exception;
        // writing a PDF is not supported at all.
        Assert.ThrowsAny<Exception>(() => Read(path));
        Assert.Throws<NotSupportedException>(() => Write(path, new JsonObject { ["format"] = "pdf", ["text"] = "" }));
    }
}
