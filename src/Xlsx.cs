/*
 * Turns an Excel workbook into tab-separated text and carries edits of that text back into the
 * file. Render walks each sheet's cells through Placed, shows each value through its number format
 * with Book and Format, and builds a formatting object beside the text: styles, widths, formula
 * results and runs of number cells. Write works on a copy of the file. Apply replays the text's
 * moves on that copy, renders it again, compares the result with the wanted text cell by cell and
 * writes only the differences, then StoreValues caches ClosedXML's recalculated results before the
 * copy replaces the file. MovedText and SheetText edit the text for row, column and sheet moves
 * and append move lines, which Apply must replay before comparing so that positions agree.
 * Calculate runs Apply on an in-memory copy to report formula results without writing anything.
 */
using ClosedXML.Excel;
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Text;
using System.Text.Json.Nodes;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;
using NumberFormat = ExcelNumberFormat.NumberFormat;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace lorneNix;

/// <summary>
/// An Excel workbook read as text, and that text written back. The reading is
/// OpenXML's: every value shown as Excel shows it, the formulas rather than the
/// numbers they came to. The writing changes only the cells that changed.
/// </summary>
internal static class Xlsx
{
    /// <summary>
    /// The setting types asked of GetLocaleInfoEx for Dec and Thou below.
    /// </summary>
    private const uint LocaleDecimal = 14, LocaleThousand = 15;

    /// <summary>
    /// Sheet limits: Parse refuses text past them, and Render caps a sheet's rendered height and
    /// width at them.
    /// </summary>
    internal const int ExcelRows = 1048576;
    internal const int ExcelColumns = 16384;

    /// <summary>
    /// Section titles that follow the sheets in the text. Both start with "## " like a sheet title,
    /// so every reader tests for these two before it treats a line as a sheet's title.
    /// </summary>
    private const string FormattingTitle = "## [formatting]";
    private const string MovesTitle = "## [moves]";

    /// <summary>
    /// Read once at type load. Static initializers run in textual order, and MakeLocalCulture reads
    /// both values, so these two must stay above LocalCulture or the culture would be built before
    /// they are set.
    /// </summary>
    private static readonly string Dec = Local(LocaleDecimal, ".");
    private static readonly string Thou = Local(LocaleThousand, ",");

    /// <summary>
    /// Windows only. A null locale name asks for the user's default locale.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetLocaleInfoEx", CharSet = CharSet.Unicode)]
    private static extern int GetLocaleInfoEx(string? locale, uint type,
        StringBuilder data, int size);

    /// <summary>
    /// One of the system's own locale settings, or the fallback where there is none.
    /// </summary>
    private static string Local(uint type, string fallback)
    {
        // The builder's capacity is passed as the buffer size, so a setting longer than that fails
        // and takes the fallback.
        var data = new StringBuilder(85);
        // The return value counts the terminating null, so 0 is a failure and 1 an empty setting;
        // both give the fallback.
        return GetLocaleInfoEx(null, type, data, data.Capacity) <= 1 ? fallback : data.ToString();
    }

    // The invariant culture with the system's own separators and names of
    // months, weekdays, AM and PM.
    private static readonly System.Globalization.CultureInfo LocalCulture = MakeLocalCulture();

    /// <summary>
    /// The system's short date pattern with 'M' lowered to 'm', the case Excel format codes use for
    /// months. BuiltIn gives this code for ids 14 and 22.
    /// </summary>
    private static readonly string ShortDate =
        Local(31, "M/d/yyyy").Replace('M', 'm');

    // The spellings a typed value is read as a date or time by, each with the
    // built-in format it is given.
    private static readonly (string[] Formats, uint Builtin,
        System.Globalization.DateTimeStyles Style)[] DateSpellings = MakeDateSpellings();

    /// <summary>
    /// Builds the table Typed walks in order, where the first spelling that parses wins, so the
    /// order of the entries decides which built-in format an ambiguous value gets.
    /// </summary>
    private static (string[], uint, System.Globalization.DateTimeStyles)[]
        MakeDateSpellings()
    {
        // The pattern in .NET case, with 'M' for the month, as DateTime.TryParseExact needs.
        var day = Local(31, "M/d/yyyy");
        // The system pattern, the same pattern with a two-digit year, and year-month-day with
        // dashes.
        string[] numericDates = [day, day.Replace("yyyy", "yy"), "yyyy-MM-dd"];
        string[] namedDates = ["d-MMM-yy", "d-MMM-yyyy", "MMM d, yyyy"];
        string[] times = ["H:mm", "H:mm:ss", "h:mm tt", "h:mm:ss tt"];

        // With NoCurrentDateDefault a time typed alone parses onto day zero rather than today, so
        // its ToOADate serial is only the fraction of a day: 9:30 gives 0.3958333.
        var noCurrentDate = DateTimeStyles.NoCurrentDateDefault;
        // Every date spelling joined to every time spelling by a space: 6 date spellings by 4 time
        // spellings give 24 patterns, all read under built-in 22.
        var dates = numericDates.Concat(namedDates).SelectMany(date => times.Select(t => date + " " + t)).ToArray();
        // Numeric dates take 14, dates with month names 15, date and time 22, times alone 18 to 21
        // by clock and seconds, day with month 16 and month with year 17. The day-and-month
        // patterns drop the year from the system pattern and trim separators at the ends, so
        // "M/d/yyyy" becomes "M/d". The last two groups use DateTimeStyles.None, so a missing year
        // is filled in from the current date.
        return
        [
            (numericDates, 14, noCurrentDate),
            (namedDates, 15, noCurrentDate),
            (dates, 22, noCurrentDate),
            (["h:mm tt"], 18, noCurrentDate), (["h:mm:ss tt"], 19, noCurrentDate),
            (["H:mm"], 20, noCurrentDate), (["H:mm:ss"], 21, noCurrentDate),
            (
            [
                Regex.Replace(day, "y+", "").Trim('/', '.', '-', ' '),
                "d-MMM", "MMM d", "MMM-d",
            ],
            16, DateTimeStyles.None),
            (["MMM-yyyy", "MMM-yy"], 17, DateTimeStyles.None),
        ];
    }

    /// <summary>
    /// Starts from the invariant culture and changes only separators, month and day names and the
    /// AM and PM designators, so any pattern not passed in explicitly stays invariant.
    /// </summary>
    private static CultureInfo MakeLocalCulture()
    {
        // The system lists its day names Monday first, .NET Sunday first.
        string[] Names(uint first, int count) =>
            [.. Enumerable.Range(0, count).Select(n => Local(first + (uint)n, ""))];
        // Turns a Monday-first list into a Sunday-first one: the seventh name goes first and the
        // first six follow.
        string[] FromSunday(string[] days) => [.. days.Skip(6), .. days.Take(6)];

        // The clone is writable; the invariant culture itself is read-only.
        var h = (CultureInfo)CultureInfo.InvariantCulture.Clone();

        var n = h.NumberFormat;
        // Percent, currency and number formats all take the system's separators, so any
        // NumberFormat output through this culture agrees with Plain and General.
        n.PercentDecimalSeparator = n.CurrencyDecimalSeparator = Dec;
        n.NumberDecimalSeparator = Dec;
        n.PercentGroupSeparator = n.CurrencyGroupSeparator = n.NumberGroupSeparator = Thou;

        // A set of names is taken only when the system has every one of them.
        var m = h.DateTimeFormat;
        {
            var months = Names(56, 12);
            // A name set is used only when the system gave all of its names. The trailing empty
            // string makes the 13 entries that .NET month arrays require, and the genitive forms
            // are set to the same names so that parsing accepts either.
            if (months.All(x => x.Length > 0))
                m.MonthNames = m.MonthGenitiveNames = [.. months, ""];
        }
        {
            var shortMonths = Names(68, 12);
            if (shortMonths.All(x => x.Length > 0))
                m.AbbreviatedMonthNames = m.AbbreviatedMonthGenitiveNames = [.. shortMonths, ""];
        }
        {
            var days = Names(42, 7);
            // Day names need no thirteenth entry; FromSunday only reorders them.
            if (days.All(x => x.Length > 0)) m.DayNames = FromSunday(days);
        }
        {
            var shortDays = Names(49, 7);
            if (shortDays.All(x => x.Length > 0)) m.AbbreviatedDayNames = FromSunday(shortDays);
        }
        // The designators fall back to AM and PM, which the "tt" spellings in DateSpellings must
        // match.
        m.AMDesignator = Local(40, "AM");
        m.PMDesignator = Local(41, "PM");

        // Excel's own century break for two-digit years.
        m.Calendar.TwoDigitYearMax = 2029;
        return h;
    }

    /// <summary>
    /// Reads a workbook as text, opened so that Excel may keep it open too:
    /// null once the text would grow past `cap`.
    /// </summary>
    public static (string Text, JsonObject Formatting)? Read(string path, long cap = long.MaxValue)
    {
        // Sharing ReadWrite and Delete lets this open a file that Excel holds open, and lets that
        // program replace the file meanwhile.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // Opened read-only; Render only reads the document.
        using var doc = SpreadsheetDocument.Open(stream, false);
        // Null comes back as soon as Render's running length estimate passes cap.
        return Render(doc, cap);
    }

    /// <summary>
    /// Bijective base 26 over capital letters: "AB" is 1*26 + 2 = 28. Lowercase letters give wrong
    /// numbers, so callers either uppercase first or match only [A-Z].
    /// </summary>
    private static int ColumnOf(string letters) => letters.Aggregate(0, (n, c) => n * 26 + (c - 'A' + 1));

    /// <summary>
    /// A column's letter, by its number.
    /// </summary>
    internal static string LettersOf(int col)
    {
        string letters = "";

        // Each pass takes the last letter from (col - 1) % 26 and drops it with (col - 1) / 26.
        // The minus one makes Z the 26th letter rather than a carry: 28 gives 27 % 26 = 1, 'B',
        // then 27 / 26 = 1 gives 'A', so "AB". A column of zero or less gives an empty string.
        for (; col > 0; col = (col - 1) / 26)
        {
            char c = (char)('A' + (col - 1) % 26);
            letters = c + letters;
        }

        return letters;
    }

    /// <summary>
    /// Uppercase letters followed by a row from 1 up, with no $ marks and no leading zero; anything
    /// else fails, and Place returns (0, 0) for it.
    /// </summary>
    private static readonly Regex CellRef = new(@"^([A-Z]{1,3})([1-9][0-9]*)$");

    /// <summary>
    /// Where a cell reference places a cell: both zeros for one that is no
    /// cell reference.
    /// </summary>
    internal static (int Column, int Row) Place(string reference)
    {
        var m = CellRef.Match(reference);
        // Returns the column first and the row second, the order callers deconstruct in.
        return m.Success ? (ColumnOf(m.Groups[1].Value), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)) : (0, 0);
    }

    /// <summary>
    /// Every row and cell a sheet's xml holds, by the place it stands in: a cell
    /// with no reference becomes the column after its row's last cell, a row
    /// with no index the row after the last one.
    /// </summary>
    private static IEnumerable<(Spreadsheet.Row Row, int Index, Spreadsheet.Cell? Cell, int Column)> Placed(Spreadsheet.SheetData data)
    {
        // Rows and cells are numbered in document order, so the implied numbers hold only where
        // the xml lists them ascending.
        int row = 0;

        foreach (var r in data.Elements<Spreadsheet.Row>())
        {
            // A row with RowIndex sets the counter, and one without takes the previous number plus
            // one: rows indexed 3, none, 7 become 3, 4, 7.
            row = (int?)r.RowIndex?.Value ?? row + 1;
            // Each row is yielded once with a null cell before its cells, so callers that want
            // only cells skip entries whose Cell is null.
            yield return (r, row, null, 0);

            // The column counter restarts with each row.
            int col = 0;

            foreach (var c in r.Elements<Spreadsheet.Cell>())
            {
                var (column, cellRow) = Place(c.CellReference?.Value ?? "");
                // A referenced cell moves the counter to its own column, and one without takes the
                // next: B, then two cells with no reference, give 2, 3, 4.
                col = column > 0 ? column : col + 1;
                // A referenced cell keeps its reference's row even where it differs from the row
                // element's index; an unreferenced cell takes the row's number.
                yield return (r, column > 0 ? cellRow : row, c, col);
            }
        }
    }

    /// <summary>
    /// Writes the place of every cell and row where none stands, so a sheet
    /// already numbered stands unchanged.
    /// </summary>
    private static void Numbered(Spreadsheet.SheetData data)
    {
        // All places are worked out before any is written, so each one comes from the sheet as it
        // stood before this call.
        foreach (var (r, row, c, col) in Placed(data).ToList())
        {
            if (c is null)
            {
                // The ??= writes only where the attribute is missing, so an explicit index or
                // reference is never overwritten. CellAt and MoveInFile find rows and cells only
                // by these attributes, which is why they run after this.
                r.RowIndex ??= (uint)row;
            }
            else
            {
                c.CellReference ??= LettersOf(col) + row.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// The code of Excel's built-in number formats.
    /// </summary>
    private static string? BuiltIn(uint id) => id switch
    {
        0 => "General",
        1 => "0", 2 => "0.00", 3 => "#,##0", 4 => "#,##0.00",
        9 => "0%", 10 => "0.00%", 11 => "0.00E+00",
        12 => "# ?/?", 13 => "# ??/??",
        // Built-in 14 is the system's own short date.
        14 => ShortDate, 15 => "d-mmm-yy", 16 => "d-mmm", 17 => "mmm-yy",
        18 => "h:mm AM/PM", 19 => "h:mm:ss AM/PM", 20 => "h:mm", 21 => "h:mm:ss",
        22 => ShortDate + " h:mm",
        37 => "#,##0 ;(#,##0)", 38 => "#,##0 ;[Red](#,##0)",
        39 => "#,##0.00;(#,##0.00)", 40 => "#,##0.00;[Red](#,##0.00)",
        45 => "mm:ss", 46 => "[h]:mm:ss", 47 => "mm:ss.0",
        48 => "##0.0E+0",
        49 => "@",
        _ => null,
    };

    /// <summary>
    /// Shows a value the way Excel shows it through its number format.
    /// </summary>
    private static string Format(double v, uint id, string? code)
    {
        // A workbook's own code wins over the built-in one. An id neither knows gives null, and
        // the value shows as General.
        var format = code ?? BuiltIn(id);

        // "@" is the text format, so a number under it still shows as General. An empty code,
        // which Book stores for a format with no code, goes the same way.
        if (string.IsNullOrEmpty(format) || format == "@"
            || format.Equals("General", StringComparison.OrdinalIgnoreCase))
            return General(v);

        try
        {
            // An invalid code, or any exception while parsing or formatting, falls back to
            // General, so one odd format never stops a whole render.
            var fmt = new NumberFormat(format);
            return fmt.IsValid ? fmt.Format(v, LocalCulture, false) : General(v);
        }
        catch (Exception)
        {
            return General(v);
        }
    }

    // Fixed-point digits with the system's own separators.
    private static string Plain(double v, int decimals, bool thousands)
    {
        // Formats the absolute value so the sign can be placed by hand below. The invariant
        // culture gives '.' as the one point to split on.
        var raw = Math.Abs(v).ToString("F" + decimals, CultureInfo.InvariantCulture);
        var dot = raw.IndexOf('.');
        var whole = dot < 0 ? raw : raw[..dot];
        var after = dot < 0 ? "" : raw[(dot + 1)..];

        if (thousands)
        {
            var group = new StringBuilder();
            for (var i = 0; i < whole.Length; i++)
            {
                // A separator goes before each digit that has a multiple of three digits to its
                // right: 1234567 becomes 1,234,567 when Thou is ','.
                if (i > 0 && (whole.Length - i) % 3 == 0) group.Append(Thou);
                group.Append(whole[i]);
            }
            whole = group.ToString();
        }

        // The minus is kept only if a nonzero digit survives the rounding, so -0.004 with 2
        // decimals shows 0.00 rather than -0.00.
        return (v < 0 && (whole + after).Any(c => c is >= '1' and <= '9') ? "-" : "")
            + whole + (after.Length > 0 ? Dec + after : "");
    }

    private static string General(double v)
    {
        // Whole numbers below 10^15 show every digit with no separators: 1234567 shows as 1234567.
        // Fractions and larger values go to ten significant figures.
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            return Plain(v, 0, false);

        // Rounded to ten figures, as Excel's General format cuts them.
        return v.ToString("G10", CultureInfo.InvariantCulture).Replace(".", Dec);
    }

    /// <summary>
    /// A cell's own formula: a shared one's later cells get the first cell's
    /// formula, moved along to their own place.
    /// </summary>
    private static string? FormulaOf(Spreadsheet.Cell c, int col, int row, Dictionary<uint, (int Column, int Row, string Formula)> shared)
    {
        var f = c.CellFormula;

        if (f is null)
            return null;

        var formula = f.Text ?? "";

        // Only the later cells of a shared formula have empty text. Each later cell borrows the
        // text stored on the first cell with the same shared index, shifted by its distance from
        // that cell: if B2 holds A2*2, B5 gets 0 columns and 3 rows and so A5*2. A later cell
        // whose first cell SharedOf did not find keeps an empty formula.
        if (f.FormulaType?.Value.Equals(Spreadsheet.CellFormulaValues.Shared) == true && formula.Length == 0
            && f.SharedIndex?.Value is { } i
                && shared.TryGetValue(i, out var source))
            formula = Moved(source.Formula, col - source.Column, row - source.Row);

        // Line breaks become spaces so a formula stays on one tab-separated line of the text.
        formula = formula.Replace("\r", "").Replace('\n', ' ');

        // Array and data table formulas are wrapped as {=...}; Apply refuses to change any cell
        // that holds one. Other formulas get a leading '='.
        return f.FormulaType?.Value is { } type
            && (type.Equals(Spreadsheet.CellFormulaValues.Array) || type.Equals(Spreadsheet.CellFormulaValues.DataTable))
            ? "{=" + formula + "}" : "=" + formula;
    }

    /// <summary>
    /// Maps each shared index to the cell that holds the group's text, with that cell's place, for
    /// FormulaOf to move from. A later cell with text under the same index replaces the entry.
    /// </summary>
    private static Dictionary<uint, (int Column, int Row, string Formula)> SharedOf(Spreadsheet.SheetData data)
    {
        var shared = new Dictionary<uint, (int Column, int Row, string Formula)>();

        foreach (var (r, row, c, col) in Placed(data))
        {
            var f = c?.CellFormula;

            if (f?.FormulaType?.Value.Equals(Spreadsheet.CellFormulaValues.Shared) == true && !string.IsNullOrEmpty(f.Text)
                && f.SharedIndex?.Value is { } index)
            {
                shared[index] = (col, row, f.Text!);
            }
        }

        return shared;
    }

    /// <summary>
    /// Every relative reference in a formula outside its string constants,
    /// moved along by the given columns and rows.
    /// </summary>
    private static string Moved(string formula, int cols, int rows)
    {
        // Splitting on double quotes puts string constants at odd positions, so only the even
        // parts are rewritten. An escaped quote ("") inside a string leaves an empty even part,
        // which the pattern cannot match.
        var text = formula.Split('"');

        for (int i = 0; i < text.Length; i += 2)
            text[i] = Reference.Replace(text[i],
                m =>
                {
                    // A $ before the letters fixes the column and one before the digits fixes the
                    // row; only the parts without a mark move.
                    int column = ColumnOf(m.Groups[2].Value) + (m.Groups[1].Value.Length == 0 ? cols : 0);
                    int row = int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture) + (m.Groups[3].Value.Length == 0 ? rows : 0);
                    // A reference that would move left of column A or above row 1 stays as written
                    // rather than becoming #REF!.
                    return column >= 1 && row >= 1 ? m.Groups[1].Value + LettersOf(column) + m.Groups[3].Value + row : m.Value;
                });

        return string.Join('"', text);
    }

    /// <summary>
    /// A value's line breaks and tabs as &lt;br&gt; and &lt;tab&gt;, the literal
    /// tags escaped with a backslash.
    /// </summary>
    internal static string Lined(string s) => s.Replace("<br>", @"\<br>").Replace("<tab>", @"\<tab>")
        .Replace("\r", "").Replace("\n", "<br>").Replace("\t", "<tab>");

    // An apostrophe leads a value that would otherwise read as a formula, or
    // in column A as a sheet's title, or that leads with an apostrophe itself.
    private static string Escape(string s, bool first)
    {
        // Lined runs first, so the tests below see the value as the text will show it.
        var lined = Lined(s);
        // A value leading with "=", "{=", an apostrophe or (in column A) "## " gets one more
        // apostrophe, which Unescape takes off.
        return lined.StartsWith('=') || lined.StartsWith("{=", StringComparison.Ordinal)
            || lined.StartsWith('\'') || first && lined.StartsWith("## ", StringComparison.Ordinal) ? "'" + lined : lined;
    }

    /// <summary>
    /// Builds the text sheet by sheet: a "## name" title, then one tab-joined line for each row
    /// from 1 to one past the last filled row, each line as wide as one past the last filled
    /// column. Per sheet, the formatting object also collects cell styles, column widths, formula
    /// results and runs of number cells. The styles array is numbered across the whole workbook.
    /// </summary>
    private static (string Text, JsonObject Formatting)? Render(SpreadsheetDocument doc, long cap = long.MaxValue)
    {
        var wb = doc.WorkbookPart;
        var styled = new JsonObject();
        var widthsOf = new JsonObject();
        var valuesOf = new JsonObject();

        var numbersOf = new JsonObject();

        // Wraps the five collections into the formatting object. The per-sheet entries are filled
        // in as each sheet is read.
        JsonObject Done(JsonArray styles) => new()
        {
            ["styles"] = styles, ["cells"] = styled,
            ["widths"] = widthsOf, ["values"] = valuesOf, ["numbers"] = numbersOf
        };

        // A package with no workbook or no sheet list renders as empty text with an empty
        // formatting object.
        if (wb?.Workbook?.Sheets == null)
            return ("", Done([]));

        var book = new Book(wb);
        var lines = new List<string>();
        long length = 0;

        foreach (var sheet in wb.Workbook.Sheets.Elements<Spreadsheet.Sheet>())
        {
            // A sheet whose relationship leads to a part other than a worksheet, such as a chart
            // sheet, is left out of the text entirely.
            if (sheet.Id?.Value is not { } id || wb.GetPartById(id) is not WorksheetPart ws)
                continue;

            var name = sheet.Name?.Value ?? "";
            lines.Add("## " + name);

            var data = ws.Worksheet?.GetFirstChild<Spreadsheet.SheetData>();

            // Rows sorted by number, each mapping a column to the cell's text and the length of
            // its shown value, which sizes the column widths.
            var rows = new SortedDictionary<int, Dictionary<int, (string Text, int Width)>>();
            var values = new JsonObject();
            var numbers = new SortedDictionary<int, List<int>>();
            // The raw style index of each filled cell, turned into shared style numbers after the
            // loop.
            var styleAt = new Dictionary<(int Row, int Col), uint>();
            int last = 0;

            if (data != null)
            {
                var shared = SharedOf(data);

                foreach (var (r, row, c, col) in Placed(data))
                {
                    if (c is null)
                        continue;

                    var f = FormulaOf(c, col, row, shared);
                    var shown = book.Shown(c);

                    // A cell with no shown value and no formula is skipped, so its style is not
                    // reported either.
                    if (shown.Length == 0 && f is null)
                        continue;
                    // A cell with no style is recorded as style 0; StyleAt gives -1 for style 0
                    // when it has no bold, italic or number format.
                    styleAt[(row, col)] = c.StyleIndex?.Value ?? 0;
                    if (!rows.TryGetValue(row, out var cells))
                        rows[row] = cells = [];
                    // The text holds the formula where there is one, else the escaped shown value.
                    // The width always counts the shown value, so a formula column is sized by its
                    // results.
                    cells[col] = (f is null ? Escape(shown, col == 1) : Lined(f), Lined(shown).Length);
                    // For a formula cell the text shows only the formula, so its shown result goes
                    // into values under the cell's reference.
                    if (f is not null)
                        values[LettersOf(col) + row.ToString(CultureInfo.InvariantCulture)] = Lined(shown);
                    // A plain value with no type of its own is a number.
                    if (c.DataType is null && c.CellValue is not null)
                    {
                        if (!numbers.TryGetValue(col, out var list))
                            numbers[col] = list = [];
                        list.Add(row);
                    }
                    // The rightmost filled column, which sets the sheet's width.
                    last = Math.Max(last, col);
                }
            }

            // One empty row and column past the last ones holding anything.
            var height = Math.Min(Xlsx.ExcelRows, (rows.Count > 0 ? rows.Keys.Max() : 0) + 1);
            var width = Math.Min(Xlsx.ExcelColumns, last + 1);

            // An estimate of this sheet's share of the text: the title with "## " and its line
            // break, one tab or line break for each place in the grid, plus the cell texts. The
            // total runs across sheets, so cap limits the whole workbook.
            length += name.Length + 4 + (long)height * width
                + rows.Values.Sum(r => (long)r.Values.Sum(x => x.Text.Length));

            // Returns as soon as the total passes cap, before this sheet's rows are joined.
            if (length > cap)
                return null;

            var columns = ws.Worksheet?.GetFirstChild<Spreadsheet.Columns>()
                ?.Elements<Spreadsheet.Column>().ToList() ?? [];
            var sheetFormat = ws.Worksheet?.GetFirstChild<Spreadsheet.SheetFormatProperties>();

            // The first column entry whose Min to Max range covers the column; a missing Min or
            // Max counts as 0.
            Spreadsheet.Column? Column(int col) => columns.FirstOrDefault(
                x => (x.Min?.Value ?? 0) <= col && col <= (x.Max?.Value ?? 0));

            // Each width is the largest of three: the column's letter count, its width in the
            // file, and its widest shown value capped at 24. A column of 30-character values with
            // a file width of 8 gets 24; with a file width of 40 it gets 40.
            widthsOf[name] = new JsonArray(Enumerable.Range(1, width).Select(col =>
                (JsonNode?)Math.Max(Math.Max(Xlsx.LettersOf(col).Length, Xlsx.WidthOf(Column(col), sheetFormat)),
                        Math.Min(24, rows.Values.Select(r => r.TryGetValue(col, out var x) ? x.Width : 0).DefaultIfEmpty(0).Max()))).ToArray());

            var cellStyles = new JsonObject();

            // Only styles with bold, italic or a number format are reported. StyleAt numbers them
            // in order of first use across all sheets.
            foreach (var ((row, col), style) in styleAt)
                if (book.StyleAt(style) is var s && s >= 0)
                    cellStyles[Xlsx.LettersOf(col) + row.ToString(CultureInfo.InvariantCulture)] = s;
            // A sheet with nothing of a kind gets no key for it, so a reader must treat a missing
            // sheet name as empty.
            if (cellStyles.Count > 0)
                styled[name] = cellStyles;
            if (values.Count > 0)
                valuesOf[name] = values;
            if (numbers.Count > 0)
                numbersOf[name] = RunsOf(numbers);

            // Nothing between cells but a tab: every row as wide as the sheet.
            var empty = new Dictionary<int, (string Text, int Width)>();
            // Every row from 1 to height gets a line, empty rows too, so a line's place under its
            // title is its row number, which Parse relies on.
            for (int row = 1; row <= height; row++)
            {
                var shownCells = rows.GetValueOrDefault(row) ?? empty;
                lines.Add(string.Join('\t', Enumerable.Range(1, width).Select(col => shownCells.TryGetValue(col, out var c) ? c.Text : "")));
            }
        }

        return (string.Join("\n", lines), Done(book.Styles));
    }

    /// <summary>
    /// Every column's rows, as runs of adjacent rows.
    /// </summary>
    internal static JsonObject RunsOf(IDictionary<int, List<int>> numbers)
    {
        var result = new JsonObject();

        foreach (var (col, rows) in numbers)
        {
            // Sorted in place; each run of consecutive rows then becomes a [first, last] pair:
            // rows 2, 3, 4, 7 give [2, 4] and [7, 7].
            rows.Sort();
            var runs = new JsonArray();
            int i = 0;

            while (i < rows.Count)
            {
                int second = i;
                for (; second + 1 < rows.Count && rows[second + 1] == rows[second] + 1; second++) ;
                runs.Add(new JsonArray(rows[i], rows[second]));
                i = second + 1;
            }

            // Keyed by column letters, not by column number.
            result[LettersOf(col)] = runs;
        }

        return result;
    }

    /// <summary>
    /// Reads the workbook's shared strings, custom number codes, fonts and cell formats once, then
    /// answers Render's questions about each cell from them.
    /// </summary>
    private sealed class Book
    {
        /// <summary>
        /// Shared string items by position, as cells of type s index them.
        /// </summary>
        public readonly List<string> Strings = [];
        /// <summary>
        /// The number format id of each cell format, by style index.
        /// </summary>
        private readonly List<uint> numFmtOfStyle = [];
        /// <summary>
        /// Custom codes by id. A format with no code is stored as empty, which Format treats as
        /// General.
        /// </summary>
        private readonly Dictionary<uint, string?> codes = [];
        /// <summary>
        /// Each style's bold, italic and format object, null for a style with none of these.
        /// </summary>
        private readonly List<JsonObject?> formattingOfStyle = [];
        /// <summary>
        /// The styles reported to the caller, in order of first use.
        /// </summary>
        public readonly JsonArray Styles = [];
        /// <summary>
        /// Maps a cell format index to its place in Styles, so a style used by many cells is added
        /// once.
        /// </summary>
        private readonly Dictionary<uint, int> styleAt = [];

        public Book(WorkbookPart wb)
        {
            foreach (var i in wb.SharedStringTablePart?.SharedStringTable?.Elements<Spreadsheet.SharedStringItem>() ?? [])
                Strings.Add(ItemText(i));

            var styles = wb.WorkbookStylesPart?.Stylesheet;

            foreach (var f in styles?.NumberingFormats?.Elements<Spreadsheet.NumberingFormat>() ?? [])
                if (f.NumberFormatId?.Value is { } id)
                    codes[id] = f.FormatCode?.Value ?? "";

            var fonts = styles?.Fonts?.Elements<Spreadsheet.Font>().ToList() ?? [];

            foreach (var xf in styles?.CellFormats?.Elements<Spreadsheet.CellFormat>() ?? [])
            {
                numFmtOfStyle.Add(xf.NumberFormatId?.Value ?? 0);
                formattingOfStyle.Add(FormattingOf(xf, fonts));
            }
        }

        /// <summary>
        /// A style's own formatting: bold, italic and the number format.
        /// </summary>
        private static JsonObject? FormattingOf(Spreadsheet.CellFormat xf, List<Spreadsheet.Font> fonts)
        {
            var formatting = new JsonObject();
            // A font id past the end of the font list counts as no font.
            var font = xf.FontId?.Value is { } f && (int)f < fonts.Count ? fonts[(int)f] : null;

            // A bold element with no val attribute means bold; only an explicit false turns it
            // off. Italic works the same way.
            if (font?.Bold is { } bold && (bold.Val?.Value ?? true))
                formatting["bold"] = true;
            if (font?.Italic is { } italic && (italic.Val?.Value ?? true))
                formatting["italic"] = true;
            // Format 0, General, is left out, so a style with General and no bold or italic gets
            // null.
            if (xf.NumberFormatId?.Value is { } id and not 0)
                formatting["format"] = id;

            return formatting.Count > 0 ? formatting : null;
        }

        public int StyleAt(uint style)
        {
            // A style index outside the file's cell formats, or one with nothing to report, gives
            // -1.
            if ((int)style >= formattingOfStyle.Count || formattingOfStyle[(int)style] is not { } formatting)
                return -1;

            if (!styleAt.TryGetValue(style, out var n))
            {
                styleAt[style] = n = Styles.Count;
                Styles.Add(formatting);
            }

            return n;
        }

        /// <summary>
        /// Plain text is a single text child. Rich text has none, and its runs' texts are joined
        /// with their formatting dropped.
        /// </summary>
        public static string ItemText(OpenXmlElement item) =>
            item.GetFirstChild<Spreadsheet.Text>()?.Text
            ?? string.Concat(item.Elements<Spreadsheet.Run>().Select(r => r.Text?.Text ?? ""));

        /// <summary>
        /// Shows a cell by its type attribute: shared and inline strings as text, booleans as TRUE
        /// or FALSE, errors and formula strings as stored, and untyped values as numbers through
        /// their format.
        /// </summary>
        public string Shown(Spreadsheet.Cell c)
        {
            var raw = c.CellValue?.Text;

            if (c.DataType?.Value is { } t)
            {
                // A bad or out-of-range index shows as empty rather than failing the render.
                if (t.Equals(Spreadsheet.CellValues.SharedString))
                    return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i >= 0 && i < Strings.Count ? Strings[i] : "";
                if (t.Equals(Spreadsheet.CellValues.InlineString))
                    return c.InlineString is { } s ? ItemText(s) : "";
                // Any stored value other than "1" shows FALSE; no stored value shows empty.
                if (t.Equals(Spreadsheet.CellValues.Boolean))
                    return raw == "1" ? "TRUE" : raw == null ? "" : "FALSE";
                // A formula cell with no stored result shows "?", which then stands as its result
                // in the formatting's values.
                if (t.Equals(Spreadsheet.CellValues.Error) || t.Equals(Spreadsheet.CellValues.String))
                    return raw ?? (c.CellFormula is null ? "" : "?");
            }

            if (raw == null)
                return c.CellFormula is null ? "" : "?";

            // A value that doesn't parse as a number shows as stored; a cell of type d holding
            // date text comes out that way.
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return raw;

            var style = c.StyleIndex?.Value ?? 0;
            // A style index past the list counts as General.
            var id = (int)style < numFmtOfStyle.Count ? numFmtOfStyle[(int)style] : 0;
            return Xlsx.Format(v, id, codes.GetValueOrDefault(id));
        }
    }

    // --- writing -----------------------------------------------------------

    /// <summary>
    /// A page: its name, every cell that isn't empty by where it stands, and
    /// the formatting asked of its cells.
    /// </summary>
    internal sealed class Page
    {
        /// <summary>
        /// The title after "## ", compared exactly when sheets are matched.
        /// </summary>
        public string Name = "";
        /// <summary>
        /// Cells keyed by A1 reference, holding the text as written, escapes included; empty cells
        /// are left out.
        /// </summary>
        public readonly Dictionary<string, string> Cells = [];
        /// <summary>
        /// The asked formatting, keyed by A1 reference.
        /// </summary>
        public readonly Dictionary<string, CellFormatting> Formatting = [];
    }

    /// <summary>
    /// The formatting asked of one cell: whatever is not asked is left as it is.
    /// </summary>
    internal sealed record CellFormatting(bool? Bold, bool? Italic, uint? Format);

    /// <summary>
    /// One insert or delete of a sheet's rows or columns, From to To.
    /// </summary>
    private sealed record Move(string Sheet, bool Rows, int From, int To, bool Insert)
    {
        /// <summary>
        /// From and To are inclusive, so a move of 5 to 6 covers 2.
        /// </summary>
        public int Count => To - From + 1;

        /// <summary>
        /// The move as a line of the text's moves.
        /// </summary>
        public string Line => $"{Sheet}!" + (Rows ? $"{From}:{To}" : LettersOf(From) + ":" + LettersOf(To))
            + (Insert ? " insert" : " delete");

        /// <summary>
        /// Where one row or column stands after the move, `null` if it is
        /// deleted.
        /// </summary>
        public int? One(int x) => Insert ? x >= From ? x + Count : x
            : x < From ? x : x > To ? x - Count : (int?)null;

        /// <summary>
        /// Where a run's both ends stand after the move, `null` if none of it
        /// is kept.
        /// </summary>
        public (int A, int Z)? Span(int a, int z)
        {
            // An insert pushes each end at or past From on by Count: rows 3 to 8 with 5 to 6
            // inserted become 3 to 10.
            if (Insert)
                return (a >= From ? a + Count : a, z >= From ? z + Count : z);

            // For a delete, an end inside the deleted block snaps to its edge, the start to From
            // and the end to From - 1. Deleting 5 to 6 turns 3 to 8 into 3 to 6, and turns 5 to 6
            // itself into 5 to 4, which is empty.
            int start = a < From ? a : a > To ? a - Count : From;
            int end = z < From ? z : z > To ? z - Count : From - 1;

            if (end < start)
                return null;

            return (start, end);
        }
    }

    /// <summary>
    /// One edit of a workbook's sheets: a sheet inserted after `Other`,
    /// renamed to `Other`, or deleted.
    /// </summary>
    private sealed record SheetMove(string Sheet, string Command, string Other)
    {
        /// <summary>
        /// Written in the forms SheetLine matches, so MovesOf reads the line back as this record.
        /// </summary>
        public string Line => Command switch
        {
            "insert" => Sheet + "!sheet insert after " + Other,
            "rename" => Sheet + "!sheet rename " + Other,
            _ => Sheet + "!sheet delete",
        };
    }

    /// <summary>
    /// A blank workbook with one sheet named "Sheet1", macro-enabled when
    /// `macros` is asked.
    /// </summary>
    public static byte[] Blank(bool macros)
    {
        using var stream = new MemoryStream();

        // The document is disposed before ToArray, which saves its parts into the stream first.
        using (var doc = SpreadsheetDocument.Create(stream, macros
            ? DocumentFormat.OpenXml.SpreadsheetDocumentType.MacroEnabledWorkbook
            : DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Spreadsheet.Workbook();

            var ws = wb.AddNewPart<WorksheetPart>();
            ws.Worksheet = new Spreadsheet.Worksheet(new Spreadsheet.SheetData());

            // The relationship id ties the sheet entry to its worksheet part.
            wb.Workbook.AppendChild(new Spreadsheet.Sheets(new Spreadsheet.Sheet
            {
                Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "Sheet1"
            }));

            // Adds the default stylesheet, with the font and cell format that Restyled needs.
            StylesOf(wb);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Replays the text's moves in the file, renders it again and writes only the cells whose
    /// values differ, plus every formatting line. Returns whether anything was written, so Write
    /// can leave an unchanged file alone. Throws InvalidDataException when sheet names disagree or
    /// an array formula would change.
    /// </summary>
    private static bool Apply(SpreadsheetDocument doc, string text)
    {
        var wb = doc.WorkbookPart ?? throw new InvalidDataException("The workbook has no sheets.");
        // Moves run in the order they are listed, each on the workbook as the previous one left
        // it, the order MovedText and SheetText append them in.
        var moves = MovesOf(text);

        foreach (var m in moves)
            if (m is Move move)
                MoveInFile(wb, move);
            else
                SheetInFile(wb, (SheetMove)m);

        // Another render, now the sheets are laid out as the moves say:
        // the text tells the cells apart by position, which the moves have changed.
        var now = Parse(Render(doc)!.Value.Text).ToDictionary(p => p.Name);
        // Parse throws on a malformed line only after the moves have changed the open document;
        // Write then discards its copy.
        var wanted = Parse(text);

        // Names must agree both ways, since the moves have already inserted, renamed or deleted
        // sheets.
        foreach (var page in wanted)
            if (!now.ContainsKey(page.Name))
                throw new InvalidDataException("No sheet " + page.Name + " in the workbook: sheets are not added or renamed here.");

        foreach (var name in now.Keys)
            if (!wanted.Any(p => p.Name == name))
                throw new InvalidDataException("Sheet " + name + " is missing from the text: sheets are not taken away here.");

        // A move alone counts as a change even when no cell differs.
        bool wroteAnything = moves.Count > 0;

        // Any move can change what formulas come to, so moves also drop the calculation chain and
        // ask for a full recalculation.
        bool recalculate = moves.Count > 0;

        foreach (var page in wanted)
        {
            var was = Wanted(now[page.Name]);
            var want = Wanted(page);
            // A cell missing from either map compares as "v", an empty value, so a cell present on
            // one side only counts as changed. The changes are ordered by row, then by column.
            var changed = was.Keys.Union(want.Keys)
                .Where(c => (was.GetValueOrDefault(c) ?? "v") != (want.GetValueOrDefault(c) ?? "v"))
                .OrderBy(c => Place(c).Row).ThenBy(c => Place(c).Column).ToList();

            if (changed.Count == 0 && page.Formatting.Count == 0)
                continue; // nothing of this sheet's, so its file stays untouched

            // A changed cell that holds or would hold an array or data table formula stops the
            // whole write.
            foreach (var k in changed)
                if ((was.GetValueOrDefault(k) ?? "").StartsWith("f{") || (want.GetValueOrDefault(k) ?? "").StartsWith("f{"))
                    throw new InvalidDataException(page.Name + "!" + k + " holds an array formula: those are written in Excel.");

            var sheet = wb.Workbook!.Sheets!.Elements<Spreadsheet.Sheet>()
                .First(s => s.Name?.Value == page.Name);
            // The sheet names were checked above, so this lookup finds a sheet.
            var part = (WorksheetPart)wb.GetPartById(sheet.Id!.Value!);
            var data = part.Worksheet!.GetFirstChild<Spreadsheet.SheetData>()
                ?? part.Worksheet.AppendChild(new Spreadsheet.SheetData());

            // CellAt finds rows and cells only by RowIndex and CellReference, so any without them
            // get them first.
            Numbered(data);

            // A changed formula turns the sheet's shared formulas into single ones.
            if (changed.Any(c => (was.GetValueOrDefault(c) ?? "").StartsWith('f')
                    || (want.GetValueOrDefault(c) ?? "").StartsWith('f')))
            {
                // Later cells of a shared formula hold no text of their own, so changing or
                // clearing the first cell would change them all. Writing each one out first keeps
                // them as they were.
                Unshare(data);
                recalculate = true;
            }

            foreach (var change in changed)
            {
                // A cell missing from the wanted text becomes "v", an empty value, which SetValue
                // clears.
                var value = want.GetValueOrDefault(change) ?? "v";
                // Only a nonempty wanted value creates a missing cell; clearing a cell that
                // doesn't exist does nothing.
                var cell = CellAt(data, change, value != "v");

                if (cell is null)
                    continue;

                // A format asked on a formatting line overrides the format a typed value or the
                // cell above would give.
                var format = page.Formatting.GetValueOrDefault(change)?.Format;

                // The value is "f=..." here, because "f{" values were refused above. [2..] drops
                // the prefix and the '='; the formula's line breaks and tags are shown lined.
                if (value[0] == 'f')
                    SetFormula(cell, Unlined(value[2..]));
                else
                {
                    // The cell's format before the new value is written; 0 is General.
                    var formatId = FormatOf(wb, cell);
                    // True when the old value was an untyped number shown through a format that is
                    // neither General nor a date. SetValue then also tries the typed text stripped
                    // to its digits, so "1,234 kg" in such a cell, with ',' as Thou, still writes
                    // 1234.
                    var formattedNumber = cell.DataType is null && cell.CellValue is not null && formatId != 0 && !Dated(wb, cell);
                    // Taken from the asked format if there is one, else from the cell's own code,
                    // so 50 typed into a percent cell is stored as 0.5.
                    var percent = Percent(format is { } asked ? BuiltIn(asked) : CodeOf(wb, cell));
                    // The value is kept as text where the cell's format is "@" or the written
                    // value starts with an apostrophe, which Unescape then takes off: '007 stays
                    // the text 007.
                    var (builtin, code) = SetValue(cell, Unescape(value[1..]), formattedNumber, CodeOf(wb, cell) == "@" || value.StartsWith("v'", StringComparison.Ordinal), percent);
                    // A builtin of 0 means text, a boolean, a plain number or a cleared cell,
                    // which add no format. Otherwise the typed format goes only to a General cell:
                    // 12% typed into a General cell gets format 9, while a cell already formatted
                    // keeps its format. A custom code, as for dollars and euros, is found or added
                    // through FormatId.
                    if (builtin != 0)
                    {
                        // A typed value's own format, where the cell has none yet.
                        if (formatId == 0)
                            cell.StyleIndex = Restyled(wb, cell.StyleIndex?.Value ?? 0, code is null ? builtin : FormatId(wb, code, builtin), null, null);
                    }
                }

                // Parent is null where SetValue removed an emptied cell with no style.
                if (cell.Parent is not null && format is null)
                    FormatFromAbove(wb, data, cell, change);
            }

            // Every formatting line is applied, creating the cell if needed, whether or not the
            // cell's value changed.
            foreach (var (reference, asked) in page.Formatting)
            {
                // The reference came through FormattingLine and create is true, so a cell always
                // comes back.
                var cell = CellAt(data, reference, true)!;
                cell.StyleIndex = Restyled(wb, cell.StyleIndex?.Value ?? 0, asked.Format, asked.Bold, asked.Italic);
            }

            // Only sheets with changes are saved here, so other worksheet parts are left as the
            // moves left them.
            part.Worksheet.Save();
            wroteAnything = true;
        }

        if (!wroteAnything)
            return false;

        // The calculation chain lists formula cells by place, which moves and new formulas change,
        // so it is dropped.
        if (recalculate)
        {
            var chain = wb.CalculationChainPart;
            if (chain is not null)
                wb.DeletePart(chain);
        }

        // Restyled and FormatId change the stylesheet in memory; this writes it.
        wb.WorkbookStylesPart?.Stylesheet?.Save();

        // Excel recalculates the whole workbook when it next opens it.
        wb.Workbook!.CalculationProperties ??= new();
        wb.Workbook.CalculationProperties.FullCalculationOnLoad = true;
        wb.Workbook.Save();
        return true;
    }

    /// <summary>
    /// The number format id of a cell's style.
    /// </summary>
    private static uint FormatOf(WorkbookPart wb, Spreadsheet.Cell cell) =>
        wb.WorkbookStylesPart?.Stylesheet?.CellFormats
            ?.Elements<Spreadsheet.CellFormat>().ElementAtOrDefault((int)(cell.StyleIndex?.Value ?? 0))?.NumberFormatId?.Value ?? 0;

    /// <summary>
    /// The number format code of a cell: the workbook's own, or the built-in
    /// one's.
    /// </summary>
    private static string? CodeOf(WorkbookPart wb, Spreadsheet.Cell cell)
    {
        // A custom code under the id wins; else the built-in code, or null for an id neither
        // knows.
        uint id = FormatOf(wb, cell);
        return wb.WorkbookStylesPart?.Stylesheet?.NumberingFormats
            ?.Elements<Spreadsheet.NumberingFormat>().FirstOrDefault(f => f.NumberFormatId?.Value == id)?.FormatCode?.Value
            ?? BuiltIn(id);
    }

    /// <summary>
    /// Whether a cell's number format is a date or a time.
    /// </summary>
    private static bool Dated(WorkbookPart wb, Spreadsheet.Cell cell)
    {
        string? code = CodeOf(wb, cell);
        if (code is null) return false;

        try
        {
            // A code that fails to parse counts as not a date, so Apply treats the cell as a
            // formatted number.
            var fmt = new NumberFormat(code);
            return fmt.IsValid && (fmt.IsDateTimeFormat || fmt.IsTimeSpanFormat);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The code 0.0% counts as percent, while 0 "%" with the sign in quotes does not.
    /// </summary>
    private static bool Percent(string? code)
    {
        if (code is null) return false;

        // Quoted text, escapes and bracketed parts are no percent sign.
        return Regex.Replace(code, @"""[^""]*""|\\.|\[[^\]]*\]", "").Contains('%');
    }

    /// <summary>
    /// A1 references with optional $ marks. The lookbehind skips a match inside a longer name, and
    /// the lookahead skips a function name: in LOG10( neither LOG10 nor OG10 matches. Lowercase
    /// letters never match.
    /// </summary>
    private static readonly Regex Reference = new(@"(?<![A-Za-z0-9_.$])(\$?)([A-Z]{1,3})(\$?)([1-9][0-9]*)(?![A-Za-z0-9_(])");

    /// <summary>
    /// A sheet, '!', a reference and one or more key=number pairs for bold, italic or format; the
    /// sheet group backtracks to the last '!' that leaves a valid reference.
    /// </summary>
    private static readonly Regex FormattingLine = new(@"^(.*)!([A-Z]{1,3}[1-9][0-9]*) ((?:(?:bold|italic|format)=\d+ ?)+)$");
    /// <summary>
    /// Rows as numbers or columns as letters, both inclusive, followed by insert or delete.
    /// </summary>
    private static readonly Regex MoveLine = new(@"^(.*)!(?:([1-9][0-9]*):([1-9][0-9]*)|([A-Z]{1,3}):([A-Z]{1,3})) (insert|delete)$");
    private static readonly Regex SheetLine = new(@"^(.*)!sheet (?:insert after (.+)|rename (.+)|delete)$");

    /// <summary>
    /// A cell, a range, whole columns or whole rows, with or without a sheet
    /// name before them.
    /// </summary>
    private static readonly Regex PlaceRef = new(@"(?<![\p{L}\p{N}_.$'!])(?:(?<s>'(?:[^']|'')+'|[\p{L}_][\p{L}\p{N}_.]*)!)?(?:(?<a>\$?)(?<c1>[A-Za-z]{1,3})(?<b>\$?)(?<r1>[0-9]+)(?::(?<e>\$?)(?<c2>[A-Za-z]{1,3})(?<f>\$?)(?<r2>[0-9]+))?|(?<g>\$?)(?<k1>[A-Za-z]{1,3}):(?<h>\$?)(?<k2>[A-Za-z]{1,3})|(?<i>\$?)(?<w1>[0-9]+):(?<j>\$?)(?<w2>[0-9]+))(?![\p{L}\p{N}_(!])");

    // A column's width in characters: none for a hidden one.
    private static int WidthOf(Spreadsheet.Column? column, Spreadsheet.SheetFormatProperties? sheet)
    {
        // A hidden column gives 0, so Render then sizes it by its letters or its values.
        if (column?.Hidden?.Value == true)
            return 0;

        var width = column?.Width?.Value ?? sheet?.DefaultColumnWidth?.Value;
        // Where neither the column nor the sheet gives a width, the sheet's base width is used as
        // it stands, or 8 where that is missing too.
        return width is { } w ? Math.Max(0, (int)Math.Round(w - 0.7142857142857143)) : (int)(sheet?.BaseColumnWidth?.Value ?? 8);
    }

    /// <summary>
    /// The moves a text asks for.
    /// </summary>
    private static List<object> MovesOf(string text) =>
        [.. text.Replace("\r", "").Split('\n')
            .SkipWhile(l => l != MovesTitle).Skip(1)
            .TakeWhile(l => !l.StartsWith("## ", StringComparison.Ordinal))
            .Select(l => SheetLine.Match(l) is var s && s.Success
                ? (object)new SheetMove(s.Groups[1].Value,
                    s.Groups[2].Success ? "insert" : s.Groups[3].Success ? "rename" : "delete",
                    s.Groups[2].Success ? s.Groups[2].Value : s.Groups[3].Success ? s.Groups[3].Value : null)
                : MoveLine.Match(l) is var m && m.Success
                    ? !m.Groups[2].Success
                        ? new Move(m.Groups[1].Value, false, ColumnOf(m.Groups[4].Value), ColumnOf(m.Groups[5].Value), m.Groups[6].Value == "insert")
                        : new Move(m.Groups[1].Value, true, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture), m.Groups[6].Value == "insert")
                    : null).OfType<object>()];

    /// <summary>
    /// A rendered text read back into its pages.
    /// </summary>
    internal static List<Page> Parse(string text)
    {
        var pages = new List<Page>();
        Page? page = null;
        // Once the formatting title is seen, every later line is read as formatting, even a moves
        // title. Sections must therefore come as sheets, then moves, then formatting.
        bool moves = false;
        bool formatting = false;
        // The row counter restarts under each title, so a line's place under its title is its row
        // number.
        int line = 0, rows = 0;

        foreach (var t in text.Replace("\r", "").Split('\n'))
        {
            // Line numbers are only the error messages' own.
            line++;

            if (t == FormattingTitle)
                formatting = true;
            else if (t == MovesTitle)
                moves = true;
            else if (moves && !formatting)
            {
                // Move lines are only checked here; MovesOf reads them.
                if (t.Length > 0 && !MoveLine.IsMatch(t) && !SheetLine.IsMatch(t))
                    throw new InvalidDataException($"Line {line}: a move is written as Sheet!5:6 insert, Sheet!C:D delete, Sheet!sheet rename Other.");
            }
            else if (formatting)
            {
                var l = FormattingLine.Match(t);

                // A line naming a sheet the text doesn't have fails the same way as a malformed
                // line; an empty line is skipped.
                if (t.Length == 0 || (page = l.Success ? pages.FirstOrDefault(p => p.Name == l.Groups[1].Value) : null) is null)
                {
                    if (t.Length > 0)
                        throw new InvalidDataException($"Line {line}: formatting is asked of a cell of a sheet, as Sheet!B4 bold=1.");
                }
                else
                {
                    // A key given twice, as in bold=1 bold=0, makes ToDictionary throw.
                    var asked = l.Groups[3].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('=')).ToDictionary(p => p[0], p => uint.Parse(p[1], CultureInfo.InvariantCulture));
                    // Any nonzero number asks for on and 0 for off; a missing key leaves that part
                    // of the cell as it is.
                    bool? Asked(string k) => asked.TryGetValue(k, out var v) ? v != 0 : null;

                    page.Formatting[l.Groups[2].Value] = new(Asked("bold"), Asked("italic"),
                        asked.TryGetValue("format", out var f) ? f : null);
                }
            }
            else if (t.StartsWith("## ", StringComparison.Ordinal))
            {
                // A title starts a new page; rows restart at 1.
                pages.Add(page = new() { Name = t[3..] });
                rows = 0;
            }
            else
            {
                if (page is null)
                    throw new InvalidDataException($"Line {line} is before the first sheet's title (## Name).");
                if (++rows > ExcelRows)
                    throw new InvalidDataException($"Line {line}: Excel's last row is {ExcelRows}.");

                var cols = t.Split('\t');
                if (cols.Length > ExcelColumns)
                    throw new InvalidDataException($"Line {line}: Excel's last column is XFD.");

                // Only nonempty fields are kept, so an empty field between tabs means an empty
                // cell.
                for (int c = 1; c <= cols.Length; c++)
                    if (cols[c - 1].Length > 0)
                        page.Cells[LettersOf(c) + rows.ToString(CultureInfo.InvariantCulture)] = cols[c - 1];
            }
        }

        return pages;
    }

    private static Dictionary<string, string> Wanted(Page page)
    {
        // Prefixes each cell with f for a formula and v for a value, so the two never compare
        // equal, and Apply picks its writing path from the first character. A value that starts
        // with '=' was escaped with an apostrophe and stays a v value.
        var values = new Dictionary<string, string>();
        foreach (var (c, f) in page.Cells)
            values[c] = f.StartsWith('=') || f.StartsWith("{=", StringComparison.Ordinal) ? "f" + f
                : "v" + f;
        return values;
    }

    /// <summary>
    /// One leading apostrophe, whether Escape added it or it was typed to force text, comes off
    /// before the tags are turned back.
    /// </summary>
    private static string Unescape(string s) => Unlined(s.StartsWith('\'') ? s[1..] : s);

    internal static string Unlined(string s)
    {
        // A backslash before a tag keeps the tag as it is written.
        var result = new StringBuilder(s.Length);

        // One pass: \<br> gives a literal <br>, <br> a line break and <tab> a tab; anything else
        // is copied, including a backslash before other text.
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && TagAt(s, i + 1) is { } escaped)
            {
                result.Append(escaped);
                // Moves to the escaped tag's last character; the loop's own i++ then passes it,
                // the backslash having been the first character skipped.
                i += escaped.Length;
                continue;
            }

            if (TagAt(s, i) is { } tag)
            {
                result.Append(tag == "<br>" ? '\n' : '\t');
                // Moves to the tag's last character, which the loop's i++ then passes.
                i += tag.Length - 1;
            }
            else
            {
                result.Append(s[i]);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// A tag cut off by the end of the text does not match.
    /// </summary>
    private static string? TagAt(string s, int i) =>
        string.CompareOrdinal(s, i, "<br>", 0, 4) == 0 ? "<br>"
        : string.CompareOrdinal(s, i, "<tab>", 0, 5) == 0 ? "<tab>"
        : null;

    /// <summary>
    /// Writes the text into the workbook at path and returns the file as read back afterwards, with
    /// its size. All changes go to a copy beside the file, so a failure before the final move
    /// leaves the file as it was.
    /// </summary>
    public static JsonObject Write(string path, string text)
    {
        var original = new FileInfo(path);
        if (!original.Exists)
            throw new FileNotFoundException("No such file: " + path);

        // The changes go into a hidden copy beside the file, which then
        // replaces it.
        var working = Path.Combine(original.DirectoryName!, "~" + original.Name + ".saving");
        try
        {
            // Shared read, so the copy can be taken while Excel has the file open.
            using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var copy = new FileStream(working, FileMode.Create, FileAccess.Write))
                source.CopyTo(copy);
            File.SetAttributes(working, FileAttributes.Hidden);

            bool changed;
            // The document is disposed, saving Apply's changes into the copy, before StoreValues
            // opens the copy again.
            using (var doc = SpreadsheetDocument.Open(working, true))
                changed = Apply(doc, text);

            // An unchanged result skips the values, the move and the file's replacement; the copy
            // is then deleted below.
            if (changed)
            {
                // The values Excel stores next to every formula, computed now.
                StoreValues(working);

                // The copy takes the original's attributes without hidden, so the replaced file
                // keeps them.
                File.SetAttributes(working, original.Attributes & ~FileAttributes.Hidden);

                try
                {
                    // Overwrites the original. A file locked by another program, or a read-only
                    // one, fails here with the message below.
                    File.Move(working, path, true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    throw new IOException(original.Name + " could not be written: it is open in another program, Excel perhaps, or read only. Close it there first.");
                }
            }
        }
        finally
        {
            // The copy is removed after a failure and after an unchanged run, read-only mark and
            // all. After a move it no longer exists.
            if (File.Exists(working))
            {
                // Attributes are reset first, since a read-only copy could not be deleted.
                File.SetAttributes(working, FileAttributes.Normal);
                File.Delete(working);
            }
        }

        // Read fresh from disk, so the caller gets the text as the file now shows it, with the
        // values StoreValues stored.
        var (textOut, formatting) = Read(path, long.MaxValue)!.Value;
        return new JsonObject { ["path"] = path, ["size"] = new FileInfo(path).Length, ["text"] = textOut, ["formatting"] = formatting };
    }

    /// <summary>
    /// A typed value with no number format of its own takes that of the
    /// nearest filled cell above it.
    /// </summary>
    private static void FormatFromAbove(WorkbookPart wb, Spreadsheet.SheetData data, Spreadsheet.Cell cell, string reference)
    {
        // Only a General cell holding a formula or an untyped number qualifies; text, booleans and
        // emptied cells stay General.
        if (FormatOf(wb, cell) != 0 || cell.CellFormula is null && (cell.DataType is not null || cell.CellValue is null))
            return;

        var (col, row) = Place(reference);
        // Rows above that have an index, nearest first. The first one whose cell in this column
        // holds a value or formula decides, so empty rows in between are passed over, while a
        // filled cell in General ends the search with nothing taken.
        var above = data.Elements<Spreadsheet.Row>()
            .Where(r => r.RowIndex is not null && r.RowIndex.Value < (uint)row)
            .Reverse()
            .Select(r => r.Elements<Spreadsheet.Cell>().FirstOrDefault(c => Place(c.CellReference?.Value ?? "").Column == col))
            .FirstOrDefault(c => c?.CellValue is not null || c?.CellFormula is not null);

        if (above is null)
            return;

        var id = FormatOf(wb, above);

        if (id == 0)
            return;

        // Only the number format changes; bold and italic stay as they are.
        cell.StyleIndex = Restyled(wb, cell.StyleIndex?.Value ?? 0, id, null, null);

        // A number typed into a percent format is a hundredth of itself.
        if (cell.CellFormula is null && Percent(CodeOf(wb, cell))
            && double.TryParse(cell.CellValue?.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            cell.CellValue = new Spreadsheet.CellValue((v / 100).ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The style that is `style` with the asked format, bold and italic:
    /// an existing one where there is one alike.
    /// </summary>
    private static uint Restyled(WorkbookPart wb, uint style, uint? format, bool? bold, bool? italic)
    {
        // Makes sure a stylesheet with fonts and cell formats exists.
        var styles = StylesOf(wb);
        // Works on a clone of the cell's format, so other cells that share that style are
        // untouched. A style index past the list starts from an empty format.
        var xf = (Spreadsheet.CellFormat)(styles.CellFormats!.Elements<Spreadsheet.CellFormat>().ElementAtOrDefault((int)style)
            ?? new Spreadsheet.CellFormat()).CloneNode(true);

        if (format is { } id)
        {
            xf.NumberFormatId = id;
            xf.ApplyNumberFormat = true;
        }

        if (bold.HasValue || italic.HasValue)
        {
            // The font is cloned the same way, so other styles that use it keep their bold and
            // italic.
            var font = (Spreadsheet.Font)(styles.Fonts!.Elements<Spreadsheet.Font>().ElementAtOrDefault((int)(xf.FontId?.Value ?? 0))
                ?? new Spreadsheet.Font()).CloneNode(true);

            if (bold.HasValue)
                font.Bold = bold.Value ? new Spreadsheet.Bold() : null;
            if (italic.HasValue)
                font.Italic = italic.Value ? new Spreadsheet.Italic() : null;

            // IndexIn reuses an identical font or appends this one.
            xf.FontId = IndexIn(styles.Fonts, font);
            xf.ApplyFont = true;
        }

        // An identical cell format is reused, so asking the same formatting of many cells adds at
        // most one format.
        return IndexIn(styles.CellFormats, xf);
    }

    /// <summary>
    /// The id of a number format code in the workbook, added where it is
    /// missing: under `id` if that is free and built in, else the first
    /// free custom id.
    /// </summary>
    private static uint FormatId(WorkbookPart wb, string code, uint id)
    {
        var styles = StylesOf(wb);
        var formats = styles.NumberingFormats ??= new Spreadsheet.NumberingFormats();
        var list = formats.Elements<Spreadsheet.NumberingFormat>().ToList();

        // An existing entry with the same code is reused, whatever its id.
        if (list.FirstOrDefault(f => f.FormatCode?.Value == code)?.NumberFormatId?.Value is { } known)
            return known;

        var taken = list.Select(f => f.NumberFormatId?.Value ?? 0).ToHashSet();

        // The suggested id is kept only if it is below 164 and no entry uses it. Otherwise the
        // lowest free id from 164 up is taken: with 164 and 165 in use, 166.
        if (id >= 164 || taken.Contains(id))
            for (id = 164; taken.Contains(id); id++) ;

        formats.AppendChild(new Spreadsheet.NumberingFormat { NumberFormatId = id, FormatCode = code });
        // The count attribute is kept in step with the entries.
        formats.Count = (uint)(list.Count + 1);
        return id;
    }

    /// <summary>
    /// Where an element alike stands in a list, appended where none does.
    /// </summary>
    private static uint IndexIn(OpenXmlCompositeElement list, OpenXmlElement e)
    {
        var items = list.ChildElements.ToList();
        // Alike means the same OuterXml, attribute order included.
        int at = items.FindIndex(x => x.OuterXml == e.OuterXml);

        if (at >= 0)
            return (uint)at;

        list.AppendChild(e);
        // Count is set as a plain attribute, so the same code serves fonts and cell formats alike.
        list.SetAttribute(new OpenXmlAttribute("count", "", (items.Count + 1).ToString(CultureInfo.InvariantCulture)));
        return (uint)items.Count;
    }

    /// <summary>
    /// The workbook's stylesheet, made where there is none, with a font and a
    /// cell format at least.
    /// </summary>
    private static Spreadsheet.Stylesheet StylesOf(WorkbookPart wb)
    {
        var part = wb.WorkbookStylesPart ?? wb.AddNewPart<WorkbookStylesPart>();

        // A new stylesheet gets one font, the two fills none and gray125, one border and one
        // default cell format, so index 0 of each exists.
        var styles = part.Stylesheet ??= new Spreadsheet.Stylesheet(
            new Spreadsheet.Fonts(new Spreadsheet.Font(
                new Spreadsheet.FontSize { Val = 11d },
                new Spreadsheet.FontName { Val = "Calibri" })),
            new Spreadsheet.Fills(
                new Spreadsheet.Fill(new Spreadsheet.PatternFill { PatternType = Spreadsheet.PatternValues.None }),
                new Spreadsheet.Fill(new Spreadsheet.PatternFill { PatternType = Spreadsheet.PatternValues.Gray125 })),
            new Spreadsheet.Borders(new Spreadsheet.Border()),
            new Spreadsheet.CellFormats(new Spreadsheet.CellFormat()));

        // An existing stylesheet without fonts or cell formats gets a default entry, since
        // Restyled indexes into both.
        styles.Fonts ??= new Spreadsheet.Fonts(new Spreadsheet.Font());
        styles.CellFormats ??= new Spreadsheet.CellFormats(new Spreadsheet.CellFormat());
        return styles;
    }

    /// <summary>
    /// Every shared formula of a sheet written into each of its cells alone.
    /// </summary>
    private static void Unshare(Spreadsheet.SheetData data)
    {
        // Shared texts are gathered before any cell is rewritten, since rewriting the first cell
        // removes the text its later cells read from.
        var shared = SharedOf(data);

        foreach (var (_, row, c, col) in Placed(data).ToList())
        {
            var f = c?.CellFormula;

            // Every cell of a shared group, the first included, gets a plain formula of its own
            // text. A new CellFormula carries no type, index or range, so the cell leaves its
            // group.
            if (c is not null && f?.FormulaType?.Value is { } type && type.Equals(Spreadsheet.CellFormulaValues.Shared)
                && FormulaOf(c, col, row, shared) is { } formula && formula.StartsWith('='))
                c.CellFormula = new Spreadsheet.CellFormula(formula[1..]);
        }
    }

    /// <summary>
    /// The cell at a reference, made in its place when `create` asks: a new
    /// cell takes its row's or column's style.
    /// </summary>
    private static Spreadsheet.Cell? CellAt(Spreadsheet.SheetData data, string reference, bool create)
    {
        var (col, row) = Place(reference);
        // Rows are found by RowIndex only, so the sheet must be numbered first.
        var r = data.Elements<Spreadsheet.Row>().FirstOrDefault(x => x.RowIndex is not null && (int)x.RowIndex.Value == row);

        if (r is null)
        {
            if (!create)
                return null;

            r = new Spreadsheet.Row { RowIndex = (uint)row };
            // A new row goes after the last row numbered below it, keeping rows in ascending order
            // in the xml.
            var before = data.Elements<Spreadsheet.Row>().LastOrDefault(x => (x.RowIndex?.Value ?? 0) < row);

            if (before is not null)
                before.InsertAfterSelf(r);
            else
                data.PrependChild(r);
        }

        var cell = r.Elements<Spreadsheet.Cell>().FirstOrDefault(c => c.CellReference?.Value == reference);

        if (cell is null)
        {
            if (!create)
                return null;

            // A new cell takes its row's style where the row has a custom format, else the style
            // of the column entry covering it, else none.
            uint? style = (r.CustomFormat?.Value ?? false)
                ? r.StyleIndex?.Value
                : (data.Parent as Spreadsheet.Worksheet)?.GetFirstChild<Spreadsheet.Columns>()
                    ?.Elements<Spreadsheet.Column>().FirstOrDefault(k => k.Min?.Value <= col && col <= k.Max?.Value)?.Style?.Value;

            cell = new Spreadsheet.Cell
            {
                CellReference = reference,
                StyleIndex = style is { } s ? new UInt32Value(s) : null,
            };

            // Placed after the last cell to its left, keeping cells in column order.
            var left = r.Elements<Spreadsheet.Cell>().LastOrDefault(c => Place(c.CellReference?.Value ?? "").Column < col);

            if (left is not null)
                left.InsertAfterSelf(cell);
            else
                r.PrependChild(cell);

            // Spans is an optional hint of the row's column range and is cleared, since the new
            // cell may fall outside it.
            r.Spans = null;
        }

        return cell;
    }

    private static void SetFormula(Spreadsheet.Cell cell, string formula)
    {
        // The cell then holds a formula with no stored result, until StoreValues or Excel supplies
        // one.
        cell.CellValue = null;
        cell.InlineString = null;
        cell.DataType = null;
        cell.CellFormula = new Spreadsheet.CellFormula(formula);
    }

    /// <summary>
    /// Writes a typed value into a cell: a number, date or time where it reads
    /// as one, a truth value, or else text. Returns the built-in format the
    /// value was written in, and its code where it is a custom one.
    /// </summary>
    private static (uint, string?) SetValue(Spreadsheet.Cell cell, string text, bool formatted, bool asText, bool percent)
    {
        cell.CellFormula = null;
        cell.CellValue = null;
        cell.InlineString = null;
        cell.DataType = null;

        // An empty value clears the cell. A cell with no style is taken out of its row, while a
        // styled one stays to keep its formatting.
        if (text.Length == 0)
        {
            if (cell.StyleIndex is null)
                cell.Remove();
            return (0, null);
        }

        // Typed reads the text as written. Only where that fails and the cell held a formatted
        // number is the bare digit form tried.
        if (!asText && (Typed(text) ?? (formatted ? Typed(Bare(text)) : null)) is { } typed)
        {
            // A plain number typed into a percent format is a hundredth of itself.
            var value = percent && typed.Builtin is 0 or 3 or 4 ? typed.Value / 100 : typed.Value;
            // "R" keeps the double's full precision in the stored text.
            cell.CellValue = new Spreadsheet.CellValue(value.ToString("R", CultureInfo.InvariantCulture));
            return (typed.Builtin, typed.Code);
        }

        // TRUE and FALSE in any case become booleans stored as 1 or 0.
        if (!asText && (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
        {
            cell.DataType = Spreadsheet.CellValues.Boolean;
            cell.CellValue = new Spreadsheet.CellValue(text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) ? "1" : "0");
            return (0, null);
        }

        // Anything else is an inline string with spaces preserved, so leading and trailing spaces
        // survive.
        cell.DataType = Spreadsheet.CellValues.InlineString;
        cell.InlineString = new Spreadsheet.InlineString(
            new Spreadsheet.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        return (0, null);
    }

    /// <summary>
    /// A value's digits, separators, percent and minus signs alone: brackets
    /// around it are a minus.
    /// </summary>
    private static string Bare(string text)
    {
        var s = text.Trim();
        bool bracketed = s.StartsWith('(') && s.EndsWith(')');
        // Keeps only digits, Dec, Thou, '%' and '-': "(1,234)" becomes 1,234, and being bracketed,
        // -1,234, which Typed reads as -1234.
        var bare = new string(s.Where(ch => char.IsDigit(ch) || Dec.Contains(ch) || Thou.Contains(ch) || ch is '%' or '-').ToArray()).Trim();
        return bracketed && !bare.StartsWith('-') ? "-" + bare : bare;
    }

    /// <summary>
    /// Every reference to the moved sheet in a formula, outside its string
    /// constants, moved along: a deleted one becomes #REF!. References with no
    /// sheet name are on `own`.
    /// </summary>
    private static string Shifted(string formula, string? own, Move m)
    {
        // The same quote split as in Moved: string constants are never rewritten.
        var text = formula.Split('"');

        for (int i = 0; i < text.Length; i += 2)
            text[i] = PlaceRef.Replace(text[i], x =>
            {
                string Group(string n) => x.Groups[n].Value;
                int Number(string n) => int.Parse(Group(n), CultureInfo.InvariantCulture);
                int Letters(string n) => ColumnOf(Group(n).ToUpperInvariant());

                var s = x.Groups["s"];
                // A reference without a sheet prefix belongs to own. For defined names own is
                // null, so only prefixed references there can match.
                var sheet = !s.Success ? own
                    : s.Value.StartsWith('\'') ? s.Value[1..^1].Replace("''", "'") : s.Value;

                // Sheet names compare without regard to case.
                if (!string.Equals(sheet, m.Sheet, StringComparison.OrdinalIgnoreCase))
                    return x.Value;

                var prefix = s.Success ? s.Value + "!" : "";

                // A cell or a cell range: the pair on the moved axis goes through Span, a single
                // cell as a range of one.
                if (x.Groups["c1"].Success)
                {
                    bool range = x.Groups["c2"].Success;
                    int c1 = Letters("c1"), r1 = Number("r1");
                    int c2 = range ? Letters("c2") : c1, r2 = range ? Number("r2") : r1;

                    // A range wholly deleted becomes #REF!, keeping any sheet prefix. Deleting
                    // rows 2 to 3 turns A2:B3 into #REF! and A1:B5 into A1:B3.
                    if (m.Span(m.Rows ? r1 : c1, m.Rows ? r2 : c2) is not { } span)
                        return prefix + "#REF!";

                    // An unchanged reference keeps its exact text, lowercase letters included.
                    if (span == (m.Rows ? (r1, r2) : (c1, c2)))
                        return x.Value;

                    if (m.Rows)
                        (r1, r2) = span;
                    else
                        (c1, c2) = span;

                    // Dollar marks are kept but do not stop the move, so absolute references move
                    // as well. A moved reference comes out with uppercase letters.
                    var first = Group("a") + LettersOf(c1) + Group("b") + r1.ToString(CultureInfo.InvariantCulture);
                    return prefix + (range ? first + ":" + Group("e") + LettersOf(c2) + Group("f") + r2.ToString(CultureInfo.InvariantCulture) : first);
                }

                // Whole columns move with columns only, whole rows with rows only.
                if (x.Groups["k1"].Success != !m.Rows)
                    return x.Value;

                // Whole rows such as 5:7 and whole columns such as C:D go through Span the same
                // way.
                var (a, z) = m.Rows ? (Number("w1"), Number("w2")) : (Letters("k1"), Letters("k2"));

                if (m.Span(a, z) is not { } moved)
                    return prefix + "#REF!";

                if (moved == (a, z))
                    return x.Value;

                return m.Rows
                    ? prefix + Group("i") + moved.A.ToString(CultureInfo.InvariantCulture) + ":" + Group("j") + moved.Z.ToString(CultureInfo.InvariantCulture)
                    : prefix + Group("g") + LettersOf(moved.A) + ":" + Group("h") + LettersOf(moved.Z);
            });

        return string.Join('"', text);
    }

    /// <summary>
    /// Why a sheet's rows and columns are not moved here, or null where they are.
    /// </summary>
    private static string? Unmovable(WorkbookPart wb, WorksheetPart part)
    {
        var sheet = part.Worksheet!;
        // Names of elements under the sheet's extension list, where some features are stored apart
        // from the main sheet elements.
        var extended = sheet.GetFirstChild<Spreadsheet.WorksheetExtensionList>()
            ?.Descendants().Select(e => e.LocalName).ToHashSet() ?? [];

        // Checked in a fixed order, and the first found is named: charts or pivot tables anywhere
        // in the workbook, array formulas anywhere, then this sheet's tables, conditional
        // formatting, data validation, sparklines, comments and drawings.
        var what = Charted(wb) ?? (HasArrays(wb) ? "array formulas"
            : part.TableDefinitionParts.Any() ? "Excel tables"
            : sheet.Elements<Spreadsheet.ConditionalFormatting>().Any() || extended.Contains("conditionalFormattings") ? "conditional formatting"
            : sheet.GetFirstChild<Spreadsheet.DataValidations>() is not null || extended.Contains("dataValidations") ? "data validation"
            : extended.Contains("sparklineGroups") ? "sparklines"
            : part.WorksheetCommentsPart is not null ? "comments"
            : part.DrawingsPart is not null || part.VmlDrawingParts.Any() ? "pictures or shapes"
            : null);

        return what is null ? null
            : "The workbook has " + what + ", whose places are not moved here: insert or delete these rows and columns in Excel.";
    }

    /// <summary>
    /// Charts on any worksheet or any chart sheet, then pivot caches, across the whole workbook.
    /// </summary>
    private static string? Charted(WorkbookPart wb) =>
        wb.WorksheetParts.Any(p => p.DrawingsPart?.ChartParts.Any() == true) || wb.ChartsheetParts.Any() ? "charts"
        : wb.PivotTableCacheDefinitionParts.Any() ? "pivot tables"
        : null;

    /// <summary>
    /// Array formulas on any sheet count, not only on the sheet being changed.
    /// </summary>
    private static bool HasArrays(WorkbookPart wb) =>
        wb.WorksheetParts.Any(p => p.Worksheet!.Descendants<Spreadsheet.CellFormula>()
            .Any(f => f.FormulaType?.Value is { } type && type.Equals(Spreadsheet.CellFormulaValues.Array)));

    /// <summary>
    /// The text with a sheet's rows or columns inserted or deleted: its cells,
    /// its formatting lines and the formulas referring to them moved along,
    /// and the move added to the text's moves.
    /// </summary>
    public static JsonObject MovedText(string? path, string text, string sheet, bool rows, int from, int to, bool insert)
    {
        // Changes only the text; the file is opened just to refuse a sheet whose contents can't be
        // moved. The move line appended at the end is what Apply later replays in the file.
        var m = new Move(sheet, rows, from, to, insert);

        // Without a path nothing is refused and formulas are not shifted; only the cells and
        // formatting lines move.
        if (path != null)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = SpreadsheetDocument.Open(stream, false);
            var wb = doc.WorkbookPart!;
            var found = wb.Workbook!.Sheets!.Elements<Spreadsheet.Sheet>().FirstOrDefault(x => x.Name?.Value == sheet);

            if (found is not null && Unmovable(wb, (WorksheetPart)wb.GetPartById(found.Id!.Value!)) is { } refused)
                throw new InvalidDataException(refused);
        }

        var lines = text.Replace("\r", "").Split('\n').ToList();

        // The index of the next line starting with "## " after title, or the end; the moves and
        // formatting titles count as such lines.
        int End(int title)
        {
            int i = title + 1;
            for (; i < lines.Count && !lines[i].StartsWith("## ", StringComparison.Ordinal); i++) ;
            return i;
        }

        // The first title that matches exactly.
        int start = lines.IndexOf("## " + sheet);

        if (start < 0)
            throw new InvalidDataException("No sheet " + sheet + " in the text.");

        int end = End(start);

        // Rows are lines, row r being line start + r. Inserted lines hold as many tabs as the
        // sheet's first line and go no later than the sheet's end. A delete removes lines start +
        // from to start + to, clipped to the sheet's last line.
        if (rows && insert)
            lines.InsertRange(Math.Min(start + from, end), Enumerable.Repeat(
                new string('\t', start + 1 < end ? lines[start + 1].Count(ch => ch == '\t') : 0), m.Count));
        else if (rows)
            lines.RemoveRange(start + from, Math.Max(0, Math.Min(start + to, end - 1) - (start + from) + 1));
        else
            for (int l = start + 1; l < end; l++)
            {
                // Columns are tab-separated fields; a line with fewer fields than From is left
                // alone.
                var cells = lines[l].Split('\t').ToList();

                if (from - 1 >= cells.Count)
                    continue;

                if (insert)
                    cells.InsertRange(from - 1, Enumerable.Repeat("", m.Count));
                else
                    cells.RemoveRange(from - 1, Math.Min(to, cells.Count) - (from - 1));

                lines[l] = string.Join('\t', cells);
            }

        string? name = null;
        bool formatting = false;

        // A second pass fixes this sheet's formatting lines and shifts formulas on every sheet,
        // since a formula anywhere may refer to the moved sheet. Formulas are shifted with their
        // own sheet as the default, so unprefixed references move only on the moved sheet.
        for (int n = 0; n < lines.Count; n++)
        {
            var line = lines[n];

            // The formatting section runs to the end of the text. The moves title clears the
            // current sheet, so move lines are never shifted as formulas.
            if (line == FormattingTitle)
                formatting = true;
            else if (line == MovesTitle)
                name = null;
            else if (formatting)
            {
                var f = FormattingLine.Match(line);

                // Only the moved sheet's formatting lines change.
                if (!f.Success || f.Groups[1].Value != sheet)
                    continue;

                var (col, row) = Place(f.Groups[2].Value);

                // A line for a deleted row or column is dropped; n-- keeps the loop on the line
                // that slides into its place.
                if ((rows ? m.One(row) : m.One(col)) is not { } moved)
                {
                    lines.RemoveAt(n--);
                    continue;
                }

                // A row move changes the row number and a column move the letters; the asked keys
                // stay as written.
                lines[n] = $"{sheet}!{LettersOf(rows ? col : moved)}{(rows ? moved : row).ToString(CultureInfo.InvariantCulture)} {f.Groups[3].Value}";
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
                name = line[3..];
            else if (name != null && path != null)
                lines[n] = string.Join('\t', line.Split('\t').Select(cell =>
                    cell.StartsWith('=') || cell.StartsWith("{=", StringComparison.Ordinal) ? Shifted(cell, name, m) : cell));
        }

        // The move goes at the end of the moves section, or ahead of the formatting section where
        // there is none yet, or at the end of the text, so moves keep the order they were made in.
        int moves = lines.IndexOf(MovesTitle);

        if (moves >= 0)
            lines.Insert(End(moves), m.Line);
        else if (lines.IndexOf(FormattingTitle) is var at && at >= 0)
            lines.InsertRange(at, [MovesTitle, m.Line]);
        else
            lines.AddRange([MovesTitle, m.Line]);

        return new JsonObject { ["text"] = string.Join("\n", lines) };
    }

    /// <summary>
    /// Moves a sheet's rows or columns in the file: its cells, column widths,
    /// merged cells, links, filter and the workbook's defined names.
    /// </summary>
    private static void MoveInFile(WorkbookPart wb, Move m)
    {
        var sheet = wb.Workbook!.Sheets!.Elements<Spreadsheet.Sheet>().FirstOrDefault(s => s.Name?.Value == m.Sheet)
            ?? throw new InvalidDataException("No sheet " + m.Sheet + " in the workbook: sheets are not added or renamed here.");
        var part = (WorksheetPart)wb.GetPartById(sheet.Id!.Value!);

        // Refused before anything changes, so a refused move leaves the document as it was.
        if (Unmovable(wb, part) is { } refused)
            throw new InvalidDataException(refused);

        var ws = part.Worksheet!;
        var data = ws.GetFirstChild<Spreadsheet.SheetData>() ?? ws.AppendChild(new Spreadsheet.SheetData());

        // Gives every row and cell an explicit place, which the loops below read without checking
        // for null.
        Numbered(data);
        // Cell formulas are not rewritten here. Apply compares them afterwards with the wanted
        // text and writes those that differ, and unsharing first gives each cell its own formula
        // text for that comparison.
        Unshare(data);

        // A reference moved along, or null where it is gone: a merge of one
        // cell is gone as well.
        string? Kept(string reference, bool merge = false)
        {
            // The reference is read as a formula on the moved sheet.
            var shifted = Shifted(reference, m.Sheet, m);
            // A merge that shrinks to one cell, as A2:A3 to A2:A2 when row 3 is deleted, is
            // dropped too.
            return shifted.Contains("#REF!") || merge && shifted.Split(':') is [var first, var last] && first == last
                ? null : shifted;
        }

        foreach (var row in data.Elements<Spreadsheet.Row>().ToList())
        {
            // Numbered has set RowIndex on every row.
            int index = (int)row.RowIndex!.Value;

            // A row move gives each row its new number or removes it with its cells; a column move
            // keeps the row's number and moves the cells within it.
            if ((m.Rows ? m.One(index) : index) is not { } to)
            {
                row.Remove();
                continue;
            }

            row.RowIndex = (uint)to;
            // Spans would no longer match the row's cells.
            row.Spans = null;

            foreach (var cell in row.Elements<Spreadsheet.Cell>().ToList())
            {
                int col = Place(cell.CellReference!.Value!).Column;

                if ((m.Rows ? col : m.One(col)) is { } moved)
                    cell.CellReference = LettersOf(moved) + to.ToString(CultureInfo.InvariantCulture);
                else
                    cell.Remove();
            }
        }

        // Column width entries move or shrink with a column move. An entry wholly deleted goes,
        // and an empty column list is removed.
        if (!m.Rows && ws.GetFirstChild<Spreadsheet.Columns>() is { } columns)
        {
            foreach (var column in columns.Elements<Spreadsheet.Column>().ToList())
            {
                if (m.Span((int)(column.Min?.Value ?? 0), (int)(column.Max?.Value ?? 0)) is { } span)
                {
                    column.Min = (uint)span.A;
                    column.Max = (uint)span.Z;
                }
                else
                {
                    column.Remove();
                }
            }

            if (!columns.HasChildren)
                columns.Remove();
        }

        if (ws.GetFirstChild<Spreadsheet.MergeCells>() is { } merges)
        {
            foreach (var merge in merges.Elements<Spreadsheet.MergeCell>().ToList())
            {
                if (merge.Reference?.Value is { } reference && Kept(reference, true) is { } kept)
                    merge.Reference = kept;
                else
                    merge.Remove();
            }

            // The count is kept in step, and an empty list is removed.
            if (merges.HasChildren)
                merges.Count = (uint)merges.ChildElements.Count;
            else
                merges.Remove();
        }

        // A hyperlink whose place is deleted is removed rather than set to #REF!.
        if (ws.GetFirstChild<Spreadsheet.Hyperlinks>() is { } links)
        {
            foreach (var link in links.Elements<Spreadsheet.Hyperlink>().ToList())
            {
                if (link.Reference?.Value is { } reference && Kept(reference) is { } kept)
                    link.Reference = kept;
                else
                    link.Remove();
            }

            if (!links.HasChildren)
                links.Remove();
        }

        if (ws.GetFirstChild<Spreadsheet.AutoFilter>() is { } filter)
        {
            if (filter.Reference?.Value is { } reference && Kept(reference) is { } kept)
                filter.Reference = kept;
            else
                filter.Remove();
        }

        // The stored used range would no longer be right, so it is removed.
        ws.GetFirstChild<Spreadsheet.SheetDimension>()?.Remove();
        ws.Save();

        // Defined names are shifted with no own sheet, so only their sheet-qualified references
        // move.
        foreach (var defined in wb.Workbook.DefinedNames?.Elements<Spreadsheet.DefinedName>() ?? [])
            if (defined.Text is { } text)
                defined.Text = Shifted(text, null, m);
    }

    /// <summary>
    /// A sheet's name as a formula writes it: quoted where it must be.
    /// </summary>
    private static string SheetRef(string name) =>
        !Regex.IsMatch(name, @"^[\p{L}_][\p{L}\p{N}_.]*$")
            || Regex.IsMatch(name, @"^(?:[A-Za-z]{1,3}[0-9]+|[Rr][0-9]*(?:[Cc][0-9]*)?|[Cc][0-9]*)$")
            ? "'" + name.Replace("'", "''") + "'" : name;

    /// <summary>
    /// Every reference to sheet `old` in a formula given its new name, or
    /// #REF! where the sheet is deleted.
    /// </summary>
    private static string Renamed(string formula, string old, string? newName)
    {
        var text = formula.Split('"');

        for (int i = 0; i < text.Length; i += 2)
            text[i] = PlaceRef.Replace(text[i], x =>
            {
                var s = x.Groups["s"];

                // Only a prefixed reference names a sheet; an unprefixed one is left.
                if (!s.Success)
                    return x.Value;

                var sheet = s.Value.StartsWith('\'') ? s.Value[1..^1].Replace("''", "'") : s.Value;

                if (!string.Equals(sheet, old, StringComparison.OrdinalIgnoreCase))
                    return x.Value;

                // A deleted sheet's reference becomes #REF! with no prefix. A renamed one keeps
                // everything after '!' and gets the new name, quoted where SheetRef needs it, as
                // in 'My Sheet'!A1.
                return newName is null ? "#REF!" : SheetRef(newName) + "!" + x.Value[(s.Value.Length + 1)..];
            });

        return string.Join('"', text);
    }

    /// <summary>
    /// Why Excel would refuse a sheet's name, or null where it takes it.
    /// </summary>
    private static string? NameRefused(string name, IEnumerable<string> taken)
    {
        // The rules are checked in order, and the first one broken is reported.
        if (name.Trim().Length == 0)
            return "a sheet needs a name";
        if (name.Length > 31)
            return "a sheet's name has 31 letters at most";
        if (name.IndexOfAny(['[', ']', ':', '*', '?', '/', '\\']) >= 0)
            return "a sheet's name holds none of [ ] : * ? / \\";
        if (name.StartsWith('\'') || name.EndsWith('\''))
            return "a sheet's name does not begin or end with '";
        if (name.Equals("History", StringComparison.OrdinalIgnoreCase))
            return "History is a name Excel keeps for itself";
        // Taken names compare without regard to case, so "sheet1" clashes with Sheet1.
        if (taken.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return "there is a sheet " + name + " already";
        return null;
    }

    /// <summary>
    /// The text with a sheet inserted after `sheet`, or `sheet` renamed or
    /// deleted: its formatting lines and the formulas referring to it changed
    /// along, and the edit added to the text's moves.
    /// </summary>
    public static JsonObject SheetText(string path, string text, string command, string sheet, string? name)
    {
        var lines = text.Replace("\r", "").Split('\n').ToList();
        var sheets = new List<string>();

        // Sheet names come from the titles ahead of the moves or formatting section.
        foreach (var line in lines)
        {
            if (line == MovesTitle || line == FormattingTitle)
                break;
            if (line.StartsWith("## ", StringComparison.Ordinal))
                sheets.Add(line[3..]);
        }

        if (!sheets.Contains(sheet))
            throw new InvalidDataException("No sheet " + sheet + " in the text.");

        // Only renames and deletes read the file, to refuse workbooks whose charts, pivot tables
        // or array formulas refer to sheets.
        if (command != "insert")
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = SpreadsheetDocument.Open(stream, false);

            if ((Charted(doc.WorkbookPart!) ?? (HasArrays(doc.WorkbookPart!) ? "array formulas" : null)) is { } held)
                throw new InvalidDataException("The workbook has " + held + ", which hold its sheets' places where they are not changed here: rename or delete this sheet in Excel.");
        }

        if (command == "delete" && sheets.Count == 1)
            throw new InvalidDataException("A workbook keeps one sheet at least.");

        // An insert is checked against every name. A rename leaves out the sheet's own, so it may
        // change only the case.
        if (command != "delete"
            && NameRefused(name ?? "", sheets.Where(t => command == "insert" || t != sheet)) is { } refused)
            throw new InvalidDataException("Not a name for a sheet: " + refused + ".");

        int start = lines.IndexOf("## " + sheet);
        int end = start + 1;
        // The sheet runs from its title to the next line starting with "## ".
        for (; end < lines.Count && !lines[end].StartsWith("## ", StringComparison.Ordinal); end++) ;

        // An inserted sheet is a title and one empty line after the given sheet's rows.
        if (command == "insert")
            lines.InsertRange(end, ["## " + name, ""]);
        else if (command == "rename")
            lines[start] = "## " + name;
        else
            lines.RemoveRange(start, end - start);

        string? renamed = command == "rename" ? name : null;

        // An insert changes no references, so only renames and deletes rewrite the text.
        if (command != "insert")
        {
            bool formatting = false;
            bool moves = false;

            // Formatting lines of the sheet are renamed or dropped, and formulas on every
            // remaining sheet get the new name or #REF!; titles and move lines stay.
            for (int r = 0; r < lines.Count; r++)
            {
                var line = lines[r];

                if (line == FormattingTitle)
                    formatting = true;
                else if (line == MovesTitle)
                    moves = true;
                else if (formatting)
                {
                    var f = FormattingLine.Match(line);

                    if (!f.Success || f.Groups[1].Value != sheet)
                        continue;

                    // r-- keeps the loop on the line that slides into the dropped line's place.
                    if (renamed is null)
                        lines.RemoveAt(r--);
                    else
                        lines[r] = $"{renamed}!{f.Groups[2].Value} {f.Groups[3].Value}";
                }
                else if (!moves && !line.StartsWith("## ", StringComparison.Ordinal))
                    lines[r] = string.Join('\t', line.Split('\t').Select(cell =>
                        cell.StartsWith('=') || cell.StartsWith("{=", StringComparison.Ordinal) ? Renamed(cell, sheet, renamed) : cell));
            }
        }

        // For an insert the line names the new sheet after the given one; otherwise it names the
        // given sheet and its new name, with none for a delete.
        var move = new SheetMove(command == "insert" ? name! : sheet, command, command == "insert" ? sheet : name!).Line;
        int at = lines.IndexOf(MovesTitle);

        // Appended the same way MovedText appends, so moves keep their order.
        if (at >= 0)
        {
            int w = at + 1;
            for (; w < lines.Count && !lines[w].StartsWith("## ", StringComparison.Ordinal); w++) ;
            lines.Insert(w, move);
        }
        else if (lines.IndexOf(FormattingTitle) is var x && x >= 0)
            lines.InsertRange(x, [MovesTitle, move]);
        else
            lines.AddRange([MovesTitle, move]);

        return new JsonObject { ["text"] = string.Join("\n", lines) };
    }

    /// <summary>
    /// Inserts, renames or deletes a sheet in the file, with the defined
    /// names and formulas that refer to it.
    /// </summary>
    private static void SheetInFile(WorkbookPart wb, SheetMove s)
    {
        var book = wb.Workbook!;
        var sheets = book.Sheets!.Elements<Spreadsheet.Sheet>().ToList();
        var target = s.Command == "insert" ? s.Other : s.Sheet;
        // The position in the sheet list, which local defined names and workbook views count by.
        int at = sheets.FindIndex(x => x.Name?.Value == target);

        if (at < 0)
            throw new InvalidDataException("No sheet " + target + " in the workbook.");

        if (s.Command == "insert")
        {
            var added = wb.AddNewPart<WorksheetPart>();
            added.Worksheet = new Spreadsheet.Worksheet(new Spreadsheet.SheetData());
            added.Worksheet.Save();

            // The new sheet's id is one past the largest, so it repeats none in use.
            sheets[at].InsertAfterSelf(new Spreadsheet.Sheet
            {
                Id = wb.GetIdOfPart(added),
                SheetId = sheets.Max(x => x.SheetId?.Value ?? 0) + 1,
                Name = s.Sheet,
            });

            // Positions past the insert move up by one: with the new sheet after position 2, a
            // name local to position 3 now points at 4.
            Recounted(book, i => i > at ? i + 1 : i, sheets.Count + 1);
            return;
        }

        // Renames and deletes refuse workbooks with charts, pivot tables or array formulas, as
        // SheetText does.
        if ((Charted(wb) ?? (HasArrays(wb) ? "array formulas" : null)) is { } held)
            throw new InvalidDataException("The workbook has " + held + ", which hold its sheets' places where they are not changed here: rename or delete this sheet in Excel.");

        var renamed = s.Command == "rename" ? s.Other : null;

        foreach (var defined in book.DefinedNames?.Elements<Spreadsheet.DefinedName>().ToList() ?? [])
        {
            // On a delete, names local to the deleted sheet go with it.
            if (renamed is null && defined.LocalSheetId?.Value is { } local && (int)local == at)
            {
                defined.Remove();
                continue;
            }

            // Other names get the new sheet name, or #REF! on a delete.
            if (defined.Text is { } formula)
                defined.Text = Renamed(formula, s.Sheet, renamed);
        }

        if (book.DefinedNames is { HasChildren: false } empty)
            empty.Remove();

        foreach (var part in wb.WorksheetParts)
        {
            // Formula texts outside cells, such as those of conditional formatting and data
            // validation, are renamed on every sheet. Cell formulas are left to Apply, which
            // writes them from the text that SheetText changed.
            foreach (var e in part.Worksheet!.Descendants<OpenXmlLeafTextElement>()
                .Where(x => x is not Spreadsheet.CellFormula && x.LocalName is "formula" or "formula1" or "formula2" or "f"))
                e.Text = Renamed(e.Text, s.Sheet, renamed);

            part.Worksheet.Save();
        }

        if (renamed is not null)
        {
            sheets[at].Name = renamed;
            return;
        }

        // The sheet's entry and its part go, and positions past it move down by one.
        var gone = wb.GetPartById(sheets[at].Id!.Value!);
        sheets[at].Remove();
        wb.DeletePart(gone);
        Recounted(book, i => i > at ? i - 1 : i, sheets.Count - 1);
    }

    /// <summary>
    /// The sheet positions of the defined names and workbook views, after a
    /// sheet came or went.
    /// </summary>
    private static void Recounted(Spreadsheet.Workbook book, Func<int, int> to, int count)
    {
        // Clamped to 0 through count - 1: deleting the last of three sheets while it is the active
        // tab leaves tab 2, which is clamped to 1.
        uint Kept(uint f) => (uint)Math.Clamp(to((int)f), 0, count - 1);

        foreach (var defined in book.DefinedNames?.Elements<Spreadsheet.DefinedName>() ?? [])
            if (defined.LocalSheetId?.Value is { } id)
                defined.LocalSheetId = Kept(id);

        foreach (var view in book.BookViews?.Elements<Spreadsheet.WorkbookView>() ?? [])
        {
            if (view.ActiveTab?.Value is { } tab)
                view.ActiveTab = Kept(tab);
            if (view.FirstSheet?.Value is { } first)
                view.FirstSheet = Kept(first);
        }
    }

    /// <summary>
    /// What every formula of the text comes to, worked out on a copy of the
    /// workbook the file stays untouched by.
    /// </summary>
    public static JsonObject Calculate(string path, string text)
    {
        // The file is copied into memory and Apply changes only that copy, so nothing is written
        // to disk.
        using var copy = new MemoryStream();

        using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            source.CopyTo(copy);

        var result = new JsonObject();

        using (var doc = SpreadsheetDocument.Open(copy, true))
        {
            // Apply's result is ignored, so an unchanged text still reports its formulas' values.
            Apply(doc, text);
            var formatting = Render(doc)!.Value.Formatting;

            // With moves the whole formatting object is returned, since positions changed;
            // otherwise only the runs of number cells.
            if (MovesOf(text).Count > 0)
            {
                result["formatting"] = formatting;
            }
            else
            {
                var numbers = formatting["numbers"];
                formatting.Remove("numbers");
                result["numbers"] = numbers;
            }
        }

        // Rewound for ClosedXML; disposing the document above saved the edited package into the
        // stream.
        copy.Position = 0;
        var cells = new JsonArray();

        foreach (var (sheet, cell, value, id, code) in Computed(copy))
            cells.Add(new JsonObject
            {
                ["sheet"] = sheet,
                ["cell"] = cell,
                ["shown"] = Lined(ShownOf(value, id, code)),
                ["number"] = value.IsUnifiedNumber,
            });

        result["cells"] = cells;
        return result;
    }

    /// <summary>
    /// Every formula cell of a workbook with its recalculated value and number
    /// format.
    /// </summary>
    private static List<(string Sheet, string Cell, XLCellValue Value, uint Format, string? Code)> Computed(Stream workbook)
    {
        var result = new List<(string Sheet, string Cell, XLCellValue Value, uint Format, string? Code)>();

        using var book = new XLWorkbook(workbook);
        // Recalculates every formula in memory; the file behind the stream is not written.
        book.RecalculateAllFormulas();

        foreach (var sheet in book.Worksheets)
            foreach (var cell in sheet.CellsUsed(c => c.HasFormula))
            {
                var format = cell.Style.NumberFormat;
                // A relative address such as B3, the same text as the CellReference that
                // StoreValues matches.
                result.Add((sheet.Name, cell.Address.ToStringRelative(), cell.Value,
                    (uint)Math.Max(0, format.NumberFormatId), string.IsNullOrEmpty(format.Format) ? null : format.Format));
            }

        return result;
    }

    /// <summary>
    /// Numbers go through the same Format as rendering, with the format ClosedXML reports for the
    /// cell.
    /// </summary>
    private static string ShownOf(XLCellValue v, uint id, string? code) =>
        v.IsUnifiedNumber ? Format(v.GetUnifiedNumber(), id, code)
        : v.IsText ? v.GetText()
        : v.IsBoolean ? v.GetBoolean() ? "TRUE" : "FALSE"
        : v.IsError ? ErrorOf(v) ?? "?"
        : "";

    // #NAME? is the calculation's own, for a function it doesn't know.
    private static string? ErrorOf(XLCellValue v)
    {
        var error = v.ToString();
        // ShownOf then shows "?" and Cached stores no value for that cell.
        return error == "#NAME?" ? null : error;
    }

    /// <summary>
    /// Stores the recalculated value next to every formula of a file, where it
    /// differs from the one stored: nothing when the file cannot be calculated.
    /// </summary>
    private static void StoreValues(string path)
    {
        Dictionary<(string, string), XLCellValue> values;

        // Any failure to load or calculate leaves the file as Apply left it, without new stored
        // values.
        try
        {
            using var stream = File.OpenRead(path);
            values = Computed(stream).ToDictionary(x => (x.Sheet, x.Cell), x => x.Value);
        }
        catch (Exception)
        {
            return;
        }

        using var doc = SpreadsheetDocument.Open(path, true);
        var wb = doc.WorkbookPart!;

        foreach (var sheet in wb.Workbook!.Sheets!.Elements<Spreadsheet.Sheet>())
        {
            if (sheet.Id?.Value is not { } id || wb.GetPartById(id) is not WorksheetPart part)
                continue;

            var name = sheet.Name?.Value ?? "";

            // Cells are matched by sheet name and reference; a formula cell that ClosedXML didn't
            // report is left as it is.
            foreach (var cell in part.Worksheet!.Descendants<Spreadsheet.Cell>().Where(c => c.CellFormula is not null))
                if (cell.CellReference?.Value is { } reference
                    && values.TryGetValue((name, reference), out var value) && !Same(cell, value))
                    Cached(cell, value);

            part.Worksheet.Save();
        }
    }

    private static bool Same(Spreadsheet.Cell c, XLCellValue v)
    {
        var type = c.DataType?.Value;
        var raw = c.CellValue?.Text;

        // A number matches only an untyped cell that holds the same double.
        if (v.IsUnifiedNumber)
            return type is null && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                && d == v.GetUnifiedNumber();

        if (raw is null || type is not { } t)
            return false;

        if (v.IsText)
            return t.Equals(Spreadsheet.CellValues.String) && raw == v.GetText();

        if (v.IsBoolean)
            return t.Equals(Spreadsheet.CellValues.Boolean) && raw == (v.GetBoolean() ? "1" : "0");

        // An unknown-function error never matches, so such a cell is always rewritten by Cached,
        // with no value.
        return v.IsError && t.Equals(Spreadsheet.CellValues.Error) && raw == ErrorOf(v);
    }

    private static void Cached(Spreadsheet.Cell c, XLCellValue v)
    {
        // Type and value are cleared first, so an unknown-function error leaves the cell with no
        // stored value.
        c.CellValue = null;
        c.DataType = null;

        if (v.IsUnifiedNumber)
        {
            c.CellValue = new Spreadsheet.CellValue(v.GetUnifiedNumber().ToString("R", CultureInfo.InvariantCulture));
        }
        else if (v.IsText)
        {
            c.DataType = Spreadsheet.CellValues.String;
            c.CellValue = new Spreadsheet.CellValue(v.GetText());
        }
        else if (v.IsBoolean)
        {
            c.DataType = Spreadsheet.CellValues.Boolean;
            c.CellValue = new Spreadsheet.CellValue(v.GetBoolean() ? "1" : "0");
        }
        else if (v.IsError && ErrorOf(v) is { } error)
        {
            c.DataType = Spreadsheet.CellValues.Error;
            c.CellValue = new Spreadsheet.CellValue(error);
        }
    }

    /// <summary>
    /// A typed value read as Excel reads it: a date or time, a fraction, a
    /// number in scientific, percent, dollar, euro or grouped writing. Returns
    /// the value, the built-in format it takes and a custom code where it
    /// needs one; null for text.
    /// </summary>
    private static (double Value, uint Builtin, string? Code)? Typed(string text)
    {
        var s = text.Trim();

        // Date and time spellings come first, in DateSpellings order: 9:30 becomes the time
        // 0.3958333 with format 20 before any number pattern is tried.
        foreach (var (formats, builtin, style) in DateSpellings)
            if (DateTime.TryParseExact(s, formats, LocalCulture, style, out var date))
            {
                var serial = date.ToOADate();

                // A serial below 0 gives null, so the value stays text; the negated test catches
                // NaN as well.
                if (!(serial >= 0))
                    return null;

                return (serial, builtin, null);
            }

        // Brackets around the whole value mean negative: (12) is -12.
        bool negative = s.Length > 2 && s[0] == '(' && s[^1] == ')';

        if (negative)
            s = s[1..^1].Trim();

        string? money = null;

        // Takes a leading $ or €, and only the first one.
        void Money()
        {
            if (money == null && (s.StartsWith('$') || s.StartsWith('€')))
            {
                money = s[..1];
                s = s[1..].TrimStart();
            }
        }

        // The currency sign may come before or after the sign: $-5 and -$5 both read as -5 in
        // dollars.
        Money();

        if (!negative && (s.StartsWith('+') || s.StartsWith('-')))
        {
            negative = s[0] == '-';
            s = s[1..];
        }

        Money();

        // $(5) reads as negative too.
        if (money != null && !negative && s.Length > 2 && s[0] == '(' && s[^1] == ')')
        {
            negative = true;
            s = s[1..^1].Trim();
        }

        // A trailing € selects the euro format with the sign after the digits.
        bool after = money == null && s.EndsWith('€');

        if (after)
        {
            money = "€";
            s = s[..^1].TrimEnd();
        }

        // A percent sign counts only where there is no currency sign.
        bool percent = money == null && s.EndsWith('%');

        if (percent)
            s = s[..^1].TrimEnd();

        // A fraction is a whole part, a space and a numerator over a nonzero denominator: 1 1/2 is
        // 1.5.
        var fraction = money == null && !percent
            ? Regex.Match(s, "^([0-9]+) ([0-9]+)/([0-9]*[1-9][0-9]*)$")
            : Match.Empty;

        double Of(int group) => double.Parse(fraction.Groups[group].Value, CultureInfo.InvariantCulture);

        if (fraction.Success)
        {
            var whole = Of(1) + Of(2) / Of(3);
            // A denominator of two or more digits, leading zeros aside, takes format 13, and one
            // digit takes 12: 3 7/16 is 3.4375 in format 13.
            return (negative ? -whole : whole, fraction.Groups[3].Value.TrimStart('0').Length > 1 ? 13u : 12u, null);
        }

        var dec = Regex.Escape(Dec);
        var thou = Regex.Escape(Thou);
        // Scientific writing uses Dec as its point: 1.5E3 is 1500 where Dec is '.'.
        var scientific = money == null && !percent
            ? Regex.Match(s, $"^([0-9]+({dec}[0-9]*)?|{dec}[0-9]+)[eE][+-]?[0-9]+$")
            : Match.Empty;
        // A plain number is either ungrouped or grouped in threes with Thou, with an optional
        // decimal part: with ',' and '.', 1,234.5 matches and 1,23 does not.
        var plain = scientific.Success ? scientific
            : Regex.Match(s, $"^([0-9]+|[0-9]{{1,3}}({thou}[0-9]{{3}})+)?({dec}[0-9]*)?$");

        // At least one digit is needed, so a point alone is text. The separators are replaced so
        // that invariant parsing reads the number.
        if (!plain.Success || !s.Any(char.IsDigit)
            || !double.TryParse(s.Replace(Thou, "").Replace(Dec, "."),
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var number))
            return null;

        if (negative)
            number = -number;

        // Decimals count only with a digit after the point, so both 5. and 5 take a whole-number
        // format.
        bool decimals = !scientific.Success && plain.Groups[3].Length > 1;

        if (scientific.Success)
            return (number, 11u, null);

        // A percent is stored divided by 100: 12.5% is 0.125 in format 10, and 12% is 0.12 in
        // format 9.
        if (percent)
            return (number / 100, decimals ? 10u : 9u, null);

        // Dollars take built-in 8 or 6 together with their codes, which Apply adds to the workbook
        // where the cell is General.
        if (money == "$")
            return decimals
                ? (number, 8u, "\"$\"#,##0.00_);[Red]\\(\"$\"#,##0.00\\)")
                : (number, 6u, "\"$\"#,##0_);[Red]\\(\"$\"#,##0\\)");

        var digits = decimals ? "#,##0.00" : "#,##0";

        // Euros have no built-in id, so 164 is only a suggestion: FormatId finds the code or adds
        // it under the first free custom id.
        if (money == "€")
            return (number, 164u, after
                ? digits + "\\ [$€-1];[Red]\\-" + digits + "\\ [$€-1]"
                : "[$€-2]\\ " + digits + ";[Red]\\-[$€-2]\\ " + digits);

        // Grouped plain numbers take 3 or 4 and ungrouped ones 0, General: 1,234 takes 3 and
        // 1234.5 takes 0.
        return (number, plain.Groups[2].Success ? decimals ? 4u : 3u : 0u, null);
    }
}
