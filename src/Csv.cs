/*
 * Converts between a .csv file and the titled, tab-separated sheet text the rest of the program
 * shows, along with a JSON formatting object of column widths and number cells. Reading first
 * guesses the separator from the first hundred records, then parses the whole text with Records
 * and hands the records to Render. Formatting runs Render again on text that is already in sheet
 * form. Write goes the other way: it parses the sheet text with Xlsx.Parse, quotes fields where
 * needed, and replaces the file only when the bytes differ. It then reads the saved file back
 * through Read, so the caller gets what is actually on disk.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace lorneNix;

/// <summary>The .csv table: read by RFC 4180, shown as one sheet, and written back the same way.</summary>
internal static class Csv
{
    /// <summary>
    /// These limits are shared with the spreadsheet side, and Render throws past them rather than
    /// cutting data.
    /// </summary>
    const int MaxRows = Xlsx.ExcelRows, MaxColumns = Xlsx.ExcelColumns;

    /// <summary>
    /// Number matches a decimal with optional sign, fraction and exponent, such as "-1.5e3", ".5"
    /// or "3."; CommaNumber matches the same shape with a comma as the decimal mark.
    /// </summary>
    static readonly Regex Number = new Regex(@"^[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?$");
    static readonly Regex CommaNumber = new Regex(@"^[+-]?(?:[0-9]+(?:,[0-9]*)?|,[0-9]+)(?:[eE][+-]?[0-9]+)?$");

    // --- named by: is this file this dialect at all? ---

    public static bool Named(string path)
        => string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>The table's text and formatting, and the separator found in the file, if it could be told.</summary>
    public static (string Text, JsonObject Formatting, char? Sep) Read(string text, string name)
    {
        // A null separator means neither one could be told apart; the file is then parsed with a
        // comma, and the null is handed back to the caller.
        char? sep = SeparatorOf(text);
        (string rendered, JsonObject formatting) = Render(name, Records(text, sep ?? ',', int.MaxValue), sep ?? ',');
        return (rendered, formatting, sep);
    }

    /// <summary>A separator that gives every record of the first hundred the same field count wins.</summary>
    static char? SeparatorOf(string text)
    {
        // Width returns the field count shared by all non-blank records among the first hundred.
        // It returns 1 when there are no such records, 0 when their counts differ, and -1 when the
        // text does not parse with this separator.
        int Width(char sep)
        {
            try
            {
                // Blank lines parse as one empty field and are left out, so they don't make the
                // counts differ.
                int[] widths = Records(text, sep, 100)
                    .Where(r => !(r.Count == 1 && r[0] == ""))
                    .Select(r => r.Count)
                    .Distinct()
                    .ToArray();
                return widths.Length switch { 0 => 1, 1 => widths[0], _ => 0 };
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }

        int comma = Width(',');
        int semicolon = Width(';');
        // Text that fails to parse as comma-separated is taken as semicolon-separated.
        if (comma < 0 && semicolon <= 1)
            return ';';
        // Otherwise the semicolon wins when it gives more than one field and at least as many as
        // the comma. Rows like "a;b;c" give comma 1 and semicolon 3, so ';'; rows like "a,b" give
        // 2 and 1, so ','. Both at 1 means one column either way, so null.
        if (comma != 1 || semicolon != 1)
            return semicolon > 1 && semicolon >= comma ? ';' : ',';
        return null;
    }

    /// <summary>
    /// The max argument stops parsing after that many records, which lets detection read only the
    /// head of the text.
    /// </summary>
    static List<List<string>> Records(string text, char sep, int max = int.MaxValue)
    {
        List<List<string>> records = new List<List<string>>();
        // The message counts the records already finished, so its number names the record being
        // read.
        InvalidDataException Broken(int at, string why)
            => new InvalidDataException($"Not a CSV by RFC 4180: record {records.Count + 1}, line {at}: {why}.");

        // Empty text has no records, rather than one record with one empty field.
        if (text.Length == 0)
            return records;

        List<string> record = new List<string>();
        StringBuilder field = new StringBuilder();
        int length = text.Length;
        int at = 0;
        int line = 1;
        while (true)
        {
            bool quoted = at < length && text[at] == '"';
            if (quoted)
            {
                int start = at, startLine = line;
                at++;
                while (true)
                {
                    // When the text ends with no closing quote, parsing rewinds to the opening
                    // quote and the plain loop reads it, quote included: `"abc,def` gives the
                    // fields `"abc` and `def`.
                    if (at >= length)
                    {
                        // An unclosed quote is read as plain text.
                        at = start;
                        line = startLine;
                        field.Clear();
                        quoted = false;
                        break;
                    }
                    char ch = text[at++];
                    if (ch == '"')
                    {
                        // A quote not followed by another quote closes the field; a doubled quote
                        // is kept as one literal quote.
                        if (at >= length || text[at] != '"')
                            break;
                        field.Append('"');
                        at++;
                    }
                    else if (ch is '\n' or '\r')
                    {
                        // Inside quotes, CRLF, CR or LF each become one '\n', and the line count
                        // kept for error messages still advances.
                        if (ch == '\r' && at < length && text[at] == '\n')
                            at++;
                        field.Append('\n');
                        line++;
                    }
                    else
                        field.Append(ch);
                }
                if (quoted && at < length && text[at] != sep && text[at] is not ('\n' or '\r'))
                    throw Broken(line, "after a closing quote comes the separator or the record's end");
            }
            if (!quoted)
                while (at < length && text[at] != sep && text[at] is not ('\n' or '\r'))
                    field.Append(text[at++]);

            record.Add(field.ToString());
            field.Clear();
            // After a separator the loop reads the next field of the same record, so "a," ends
            // with an empty second field.
            if (at < length && text[at] == sep)
                at++;
            else
            {
                // A CR must be followed by LF to end a record, and this includes a CR that is the
                // text's last character.
                if (at < length && text[at] == '\r' && (at + 1 >= length || text[at + 1] != '\n'))
                    throw Broken(line, "a CR alone ends no record");
                records.Add(record);
                record = new List<string>();
                if (at < length)
                {
                    // This skips both characters of a CRLF or the single LF, so a final line break
                    // adds no empty record.
                    at += text[at] == '\r' ? 2 : 1;
                    line++;
                }
                if (at >= length || records.Count == max)
                    break;
            }
        }
        return records;
    }

    /// <summary>One titled sheet of tab-separated lines, one blank row and column beyond the data,
    /// with column widths and the cells that hold a number.</summary>
    static (string Text, JsonObject Formatting) Render(string name, List<List<string>> records, char sep)
    {
        // Semicolon-separated files are taken to use a comma as the decimal mark.
        Regex number = sep == ';' ? CommaNumber : Number;
        // Trailing records and trailing fields that are all empty are trimmed: the records
        // ["a",""] and [""] give rows 1 and cols 1.
        int rows = records.FindLastIndex(r => r.Any(f => f.Length > 0)) + 1;
        int cols = records.Take(rows).Select(r => r.FindLastIndex(f => f.Length > 0) + 1).DefaultIfEmpty(0).Max();
        if (rows > MaxRows)
            throw new InvalidDataException($"Too big for a table: {rows} records, and the last row is {MaxRows}.");
        if (cols > MaxColumns)
            throw new InvalidDataException($"Too wide for a table: {cols} fields in a record, and the last column is XFD ({MaxColumns}).");

        // One blank row and one blank column are shown past the data, unless that would pass the
        // limit.
        int shownRows = Math.Min(MaxRows, rows + 1);
        int shownCols = Math.Min(MaxColumns, cols + 1);
        List<string> rowText = new List<string>(shownRows + 1) { "## " + name };
        string[] gridded = new string[shownCols];
        int[] widths = new int[shownCols];
        SortedDictionary<int, List<int>> numbers = new SortedDictionary<int, List<int>>();
        // In numbers, the keys are 1-based columns and the values are 1-based data rows in
        // ascending order; the title line is not counted.
        for (int r = 0; r < shownRows; r++)
        {
            List<string>? line = r < rows ? records[r] : null;
            for (int c = 0; c < shownCols; c++)
            {
                string text = line is not null && c < line.Count ? line[c] : "";
                // In column A a field that would read as a title (## ) or that leads with an
                // apostrophe gets one more apostrophe, which a save takes off.
                gridded[c] = (c == 0 && (text.StartsWith("## ", StringComparison.Ordinal) || text.StartsWith('\'')) ? "'" : "") + Xlsx.Lined(text);
                // A column's width is the longest shown cell text in it, counting any added
                // apostrophe.
                widths[c] = Math.Max(widths[c], gridded[c].Length);
                // The regex is tested on the raw field and must match all of it, so an empty cell
                // never counts as a number.
                if (number.IsMatch(text))
                {
                    if (!numbers.TryGetValue(c + 1, out List<int>? numberRows))
                        numbers[c + 1] = numberRows = new List<int>();
                    numberRows.Add(r + 1);
                }
            }
            rowText.Add(string.Join('\t', gridded));
        }

        JsonObject formatting = new JsonObject
        {
            ["styles"] = new JsonArray(),
            ["cells"] = new JsonObject(),
            ["widths"] = new JsonObject
            {
                [name] = new JsonArray(widths
                    .Select((w, c) => (JsonNode)Math.Max(Math.Max(8, Xlsx.LettersOf(c + 1).Length), Math.Min(24, w)))
                    .ToArray())
            },
            ["values"] = new JsonObject(),
            ["numbers"] = numbers.Count > 0 ? new JsonObject { [name] = Xlsx.RunsOf(numbers) } : new JsonObject()
        };
        return (string.Join("\n", rowText), formatting);
    }

    /// <summary>The formatting of a table's text, rendered as a .csv would be.</summary>
    public static JsonObject Formatting(string text, string sep)
    {
        // CRs are dropped so that CRLF text splits the same way as LF text.
        string[] lines = text.Replace("\r", "").Split('\n');
        string name = lines[0].StartsWith("## ", StringComparison.Ordinal) ? lines[0].Substring(3) : "";
        // The first line is always skipped as the title, even when it is not one, and rows are
        // taken only up to the next title. Column A loses one leading apostrophe, which undoes
        // what Render adds.
        List<List<string>> records = lines
            .Skip(1)
            .TakeWhile(l => !l.StartsWith("## ", StringComparison.Ordinal))
            .Select(l => l.Split('\t').Select((f, c) => Xlsx.Unlined(c == 0 && f.StartsWith('\'') ? f.Substring(1) : f)).ToList())
            .ToList();
        // Any sep other than ";" is rendered as a comma file.
        return new JsonObject { ["cells"] = new JsonArray(), ["formatting"] = Render(name, records, sep == ";" ? ';' : ',').Formatting };
    }

    // --- saved from the table's own text ---

    /// <summary>Puts the file the table's text says it is, and hands back what was settled.</summary>
    public static JsonObject Write(string path, string text, bool bom, int? ansi, string? sep)
    {
        FileInfo file = new FileInfo(path);
        // Only an existing file is replaced.
        if (!file.Exists)
            throw new FileNotFoundException("No such file: " + path);
        char separator = sep switch { null or "," => ',', ";" => ';', _ => throw new ArgumentException("A CSV's fields are parted by a comma or a semicolon, not " + sep + ".") };

        // A field that contains any of these characters is written inside quotes.
        char[] special = { separator, '"', '\r', '\n' };
        List<Xlsx.Page> pages = Xlsx.Parse(text);
        if (pages.Count != 1)
            throw new InvalidDataException("A CSV holds one table: one title (## name) and its rows.");

        Dictionary<(int, int), string> grid = new Dictionary<(int, int), string>();
        int rows = 0, cols = 0;
        foreach ((string reference, string content) in pages[0].Cells)
        {
            (int column, int row) = Xlsx.Place(reference);
            // Column A loses the apostrophe that Render adds, and the grid is keyed by (row,
            // column).
            grid[(row, column)] = Xlsx.Unlined(column == 1 && content.StartsWith('\'') ? content.Substring(1) : content);
            // The table runs to the highest row and column that hold a cell, and any gap is
            // written as an empty field.
            rows = Math.Max(rows, row);
            cols = Math.Max(cols, column);
        }

        StringBuilder csv = new StringBuilder();
        for (int r = 1; r <= rows; r++)
        {
            for (int c = 1; c <= cols; c++)
            {
                if (c > 1)
                    csv.Append(separator);
                string value = grid.GetValueOrDefault((r, c), "");
                // In a one-column table, an empty field is written as "" so its line isn't empty.
                // A comma in a value is quoted even under ';', so the comma can't make the file
                // look comma-separated when the separator is detected again on reading.
                if (value.Length == 0 && cols == 1)
                    csv.Append("\"\"");
                else if (value.IndexOfAny(special) >= 0 || cols == 1 && value.Contains(','))
                    csv.Append('"').Append(value.Replace("\"", "\"\"").Replace("\n", "\r\n")).Append('"');
                else
                    csv.Append(value);
            }
            // Every record ends with CRLF, the last one included.
            csv.Append("\r\n");
        }

        byte[] bytes = MainWindow.Encoded(file.Name, csv.ToString(), bom, ansi);
        // The file is left untouched when its bytes already equal the new ones.
        if (!MainWindow.ReadShared(path).AsSpan().SequenceEqual(bytes))
        {
            // The new bytes go to a working file beside the target, which is then moved over it;
            // the finally block removes the working file if anything fails.
            string working = Path.Combine(file.DirectoryName!, "~" + file.Name + ".saving");
            try
            {
                File.WriteAllBytes(working, bytes);
                // The working file gets the old file's attributes, minus read-only.
                File.SetAttributes(working, file.Attributes & ~FileAttributes.ReadOnly);
                try { File.Move(working, path, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { throw new IOException(file.Name + " could not be written: it is open in another program, Excel perhaps, or read only. Close it there first."); }
            }
            finally { if (File.Exists(working)) File.Delete(working); }
        }
        (string saved, JsonObject formatting, char? found) = Read(Formats.Decode(MainWindow.ReadShared(path)).Text, file.Name);
        // The sep field is null when the saved file's separator can't be told.
        return new JsonObject {
            ["path"] = path, ["size"] = new FileInfo(path).Length, ["text"] = saved,
            ["formatting"] = formatting, ["sep"] = found?.ToString() };
    }
}
