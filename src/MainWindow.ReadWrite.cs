/*
 * Reads an ELF file's header, loadable segments and in-memory sections into a JsonObject, and
 * picks the first format whose reader accepts a file. It also encodes text strictly in UTF-8 or a
 * code page, and overwrites a file either whole at the same length or segment by segment for ELF.
 * WriteElf relies on ReadElf: it re-reads the file and maps each given segment to a file offset,
 * the same way the segments were first found. The rest of the file holds shared static settings,
 * tool methods that pass a name and arguments to AskUi, and a helper that opens a network
 * enumeration.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace lorneNix;

public sealed partial class MainWindow : Form
{
    /// <summary>Every loadable piece of an ELF object file: where it ends up in memory and where its bytes are.</summary>
    internal static JsonObject ReadElf(FileInfo info, JsonObject result)
    {
        // Truncated or malformed input makes a read, index or cast throw; the filtered catch turns
        // these into a null result, the same as a missing magic number.
        try
        {
            using Stream stream = info.OpenRead();
            byte[] head = Bytes(stream, 0, 16);
            if (head[0] != 0x7f || head[1] != 'E' || head[2] != 'L' || head[3] != 'F') return null;
            // Byte 4 is the class and byte 5 the data order; only the value 2 selects 64-bit or
            // big-endian, and any other value falls back to 32-bit or little-endian.
            bool wide = head[4] == 2, big = head[5] == 2;

            // The header is read again at its full size for the class, 52 or 64 bytes, because its
            // later field offsets differ between classes.
            byte[] hdr = Bytes(stream, 0, wide ? 64 : 52);
            // ClassWord takes the 32-bit offset as a 4-byte field and the 64-bit offset as an
            // 8-byte field, so e_phoff is at 28 or 32.
            long phoff = (long)ClassWord(hdr, 28, 32), shoff = (long)ClassWord(hdr, 32, 40);
            int phentsize = (int)U(hdr, wide ? 54 : 42, 2), phnum = (int)U(hdr, wide ? 56 : 44, 2);
            int shentsize = (int)U(hdr, wide ? 58 : 46, 2), shnum = (int)U(hdr, wide ? 60 : 48, 2), shstr = (int)U(hdr, wide ? 62 : 50, 2);

            var segments = new List<(ulong offset, ulong lma, ulong size)>();
            for (int i = 0; i < phnum; i++)
            {
                byte[] p = Bytes(stream, phoff + (long)i * phentsize, phentsize);
                if (U(p, 0, 4) != 1) continue;                   // PT_LOAD
                // File size, file offset and physical address are at 32/8/24 in a 64-bit entry and
                // at 16/4/12 in a 32-bit one; segments with no file bytes are dropped.
                ulong size = wide ? U(p, 32, 8) : U(p, 16, 4);
                if (size > 0) segments.Add((wide ? U(p, 8, 8) : U(p, 4, 4),
                                            wide ? U(p, 24, 8) : U(p, 12, 4), size));
            }

            var sections = new JsonArray();
            // Sections are listed only when there is a section table and the name-table index lies
            // inside it.
            if (shoff > 0 && shstr < shnum)
            {
                byte[][] headers = Enumerable.Range(0, shnum).Select(i => Section(i)).ToArray();
                // Holds the section-name string table, read from that section's own offset and
                // size.
                byte[] names = Bytes(stream, (long)ClassWord(headers[shstr], 16, 24), (int)ClassWord(headers[shstr], 20, 32));
                foreach (byte[] h in headers)
                {
                    ulong flags = ClassWord(h, 8, 8);
                    if ((flags & 2) == 0) continue;               // SHF_ALLOC: into memory
                    bool nobits = U(h, 4, 4) == 8;                // SHT_NOBITS: bss fills zeroes
                    ulong vma = ClassWord(h, 12, 16), offset = ClassWord(h, 16, 24), size = ClassWord(h, 20, 32);
                    int name = (int)U(h, 0, 4);
                    long? lma = null;
                    // A section's load address comes from the segment whose file range wholly
                    // holds it; for example, a segment at offset 0x1000 loaded at 0x8000000, and a
                    // section at offset 0x1400, gives 0x8000400. NOBITS sections have no file
                    // bytes, so their lma stays null.
                    if (!nobits)
                        foreach (var (segOffset, segLma, segSize) in segments)
                            if (offset >= segOffset && offset + size <= segOffset + segSize) { lma = (long)(segLma + offset - segOffset); break; }
                    // A name runs to the next zero byte, or to the end of the table when none
                    // follows.
                    int end = Array.IndexOf(names, (byte)0, name);
                    sections.Add(new JsonObject { ["name"] = Encoding.ASCII.GetString(names, name, (end < 0 ? names.Length : end) - name), ["vma"] = (long)vma, ["lma"] = lma,
                                                  ["size"] = (long)size, ["nobits"] = nobits, ["write"] = (flags & 1) != 0, ["exec"] = (flags & 4) != 0 });
                }
            }

            result["bits"] = wide ? 64 : 32; result["endian"] = big ? "big" : "little";
            result["machine"] = (int)U(hdr, 18, 2); result["entry"] = (long)ClassWord(hdr, 24, 24); result["sections"] = sections;
            // When all loadable bytes together exceed ReadCap, the result keeps the header fields
            // and sections but carries no segment data.
            if (segments.Sum(l => (long)l.size) > ReadCap) { result["kind"] = "too-big"; return result; }

            result["kind"] = "text";
            result["format"] = "elf";
            // Each segment's file bytes go out as base64, keyed by its load address, so WriteElf
            // can map them back.
            result["segments"] = new JsonArray(segments.Select(l => (JsonNode)new JsonObject { ["at"] = (long)l.lma, ["off"] = (long)l.offset, ["size"] = (long)l.size,
                ["data"] = Convert.ToBase64String(Bytes(stream, (long)l.offset, (int)l.size)) }).ToArray());
            return result;

            byte[] Section(int i) => Bytes(stream, shoff + (long)i * shentsize, shentsize);

            ulong U(byte[] b, int o, int n)
            {
                ulong value = 0;
                // Byte i of the field always lands at shift 8*i; big-endian only reverses which
                // byte is taken. The bytes 01 02 give 0x0201 little-endian and 0x0102 big-endian.
                for (int i = 0; i < n; i++) value |= (ulong)b[o + (big ? n - 1 - i : i)] << (8 * i);
                return value;
            }

            ulong ClassWord(byte[] b, int o32, int o64) => wide ? U(b, o64, 8) : U(b, o32, 4);

            // Seeking then ReadExactly throws EndOfStreamException when the file is shorter than
            // asked, which the catch above handles.
            static byte[] Bytes(Stream s, long offset, int count)
            {
                byte[] b = new byte[count];
                s.Position = offset; s.ReadExactly(b);
                return b;
            }
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException or IndexOutOfRangeException or OverflowException) { return null; }
    }

    /// <summary>The first format that reads the file, among those of its extension and those that take any file.</summary>
    private static JsonObject ReadFile(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("No such file: " + path);
        var result = new JsonObject { ["path"] = file.FullName, ["name"] = file.Name, ["size"] = file.Length };
        var source = new Source(file);
        string ext = file.Extension.ToLowerInvariant();
        // Formats are tried in the order of Formats.All; a format with no extensions takes any
        // file, and a null from Read passes the file on to the next one.
        foreach (Format format in Formats.All)
            if (format.Extensions.Length == 0 || format.Extensions.Contains(ext))
                if (format.Read(source, result) is { } content) return content;
        // Reached when every applicable format returned null.
        throw new InvalidOperationException("No format read the file.");
    }

    /// <summary>A Windows code page that throws on a character it cannot encode or decode.</summary>
    internal static Encoding AnsiPage(int page) => Encoding.GetEncoding(page, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

    /// <summary>Writes a file through the format the arguments name.</summary>
    private static JsonObject WriteByFormat(string path, JsonObject args) => Formats.Of((string)args["format"]).Write(path, args);

    /// <summary>The bytes a text means once written; UTF-8, or the page it announced.</summary>
    internal static byte[] Encoded(string name, string text, bool bom, int? ansi)
    {
        // A given code page wins over UTF-8, and the bom flag matters only for UTF-8.
        try { return ansi is { } page ? AnsiPage(page).GetBytes(text) : Utf8(text, bom); }
        catch (EncoderFallbackException lost)
        {
            // CharUnknown is zero when the character that failed is a surrogate pair, so the pair
            // is rebuilt from its two halves.
            string missing = lost.CharUnknown != 0 ? lost.CharUnknown.ToString() : new string(new[] { lost.CharUnknownHigh, lost.CharUnknownLow });
            throw new IOException($"{name} is written in ANSI {ansi}, which has no {missing} (line {1 + text.AsSpan(0, Math.Clamp(lost.Index, 0, text.Length)).Count('\n')}): nothing was written.");
        }
    }

    /// <summary>Overwrites a file with the given bytes; its length must stay the same.</summary>
    internal static JsonObject WriteBytes(string path, string data)
    {
        // Decoding comes first, so bad base64 throws before the file is looked at.
        byte[] bytes = Convert.FromBase64String(data);
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("No such file: " + path);
        if (file.Length != bytes.Length)
            throw new IOException($"{file.Name} holds {file.Length} bytes and {bytes.Length} were given; an image keeps its length.");
        File.WriteAllBytes(path, bytes);
        return new() { ["path"] = path, ["size"] = bytes.Length };
    }

    /// <summary>Into the file in place: each given segment over the loaded segment of the same address and length.</summary>
    internal static JsonObject WriteElf(string path, JsonArray segments)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("No such file: " + path);

        // The current file is read again so segments map to the offsets on disk now, not to those
        // from when it was first opened.
        JsonObject after = ReadElf(file, []);
        if (after is null || (string)after["format"] is not "elf") throw new IOException(file.Name + " is not an ELF whose loaded bytes can be read.");
        var loaded = after["segments"].AsArray().Select(s => (at: (long)s["at"], off: (long)s["off"], size: (long)s["size"])).ToList();

        var plan = new List<(long offset, byte[] bytes)>();
        foreach (JsonNode given in segments)
        {
            long at = (long)given["at"];
            byte[] bytes = Convert.FromBase64String((string)given["bytes"]);
            // A segment matches only on both address and exact length; all segments are mapped
            // before the stream opens, so one mismatch leaves the file untouched.
            int i = loaded.FindIndex(d => d.at == at && d.size == bytes.Length);
            if (i < 0) throw new IOException($"{file.Name} has no loaded segment of {bytes.Length} bytes at {at:X8}; it changed on the disk.");
            plan.Add((loaded[i].off, bytes));
        }

        using FileStream stream = new(path, FileMode.Open, FileAccess.Write, FileShare.Read);
        foreach (var (offset, bytes) in plan) { stream.Position = offset; stream.Write(bytes); }
        // Reports the length from the FileInfo taken before writing, which in-place writes do not
        // change.
        return new() { ["path"] = path, ["size"] = file.Length };
    }

    private static readonly Color PageBackground = Color.FromArgb(0x00, 0x00, 0x26);

    internal static readonly JsonSerializerOptions Readable = new() { WriteIndented = true };

    private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// The presence of a data folder beside the executable decides portable mode.
    /// </summary>
    private static readonly bool Portable = Directory.Exists(DataDir);

    private static readonly string AIFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix", "ai");

    private static readonly Guid FolderIdDownloads = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>
    /// Empty paths are dropped and trailing backslashes trimmed, and the set compares
    /// case-insensitively, so lookups must use paths trimmed the same way.
    /// </summary>
    private static readonly HashSet<string> GuardedFolders = new(Enumerable.Where(new[]
    {
        Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
    }.Concat(HomeFolders()), p => !string.IsNullOrEmpty(p)).Select(p => p.TrimEnd('\\')), StringComparer.OrdinalIgnoreCase);

    private static readonly object ToolsLock = new();
    private static JsonArray _toolsParsed = [];

    /// <summary>
    /// Writes no BOM and throws on invalid bytes instead of substituting characters.
    /// </summary>
    internal static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Each tool method forwards its name, and its arguments where it takes them, to AskUi; those
    /// without arguments ignore their parameter.
    /// </summary>
    private Task<JsonObject> GetPanelsTool(JsonObject a) => AskUi("get_panels");

    private Task<JsonObject> GetSelectionTool(JsonObject a) => AskUi("get_selection");

    private Task<JsonObject> MarkTool(JsonObject args) => AskUi("mark", args);

    private Task<JsonObject> ClearMarksTool(JsonObject a) => AskUi("clear_marks");

    private Task<JsonObject> ReadOpenFileTool(JsonObject args) => AskUi("read_open_file", args);

    private Task<JsonObject> ReadFileTool(JsonObject args) => AskUi("read_file", args);

    private Task<JsonObject> SuggestChangeTool(JsonObject args) => AskUi("suggest_change", args);

    private Task<JsonObject> SelectTool(JsonObject args) => AskUi("select", args);

    private Task<JsonObject> SortTool(JsonObject args) => AskUi("sort", args);

    private Task<JsonObject> FilterTool(JsonObject args) => AskUi("filter", args);

    private Task<JsonObject> RenameTool(JsonObject args) => AskUi("rename", args);

    private Task<JsonObject> NewFolderTool(JsonObject args) => AskUi("new_folder", args);

    private Task<JsonObject> NewFileTool(JsonObject args) => AskUi("new_file", args);

    private Task<JsonObject> CompressTool(JsonObject args) => AskUi("compress", args);

    private Task<JsonObject> ExtractTool(JsonObject args) => AskUi("extract", args);

    private Task<JsonObject> OpenWithTool(JsonObject args) => AskUi("open_with", args);

    private Task<JsonObject> FindInOpenFileTool(JsonObject args) => AskUi("find_in_open_file", args);

    private Task<JsonObject> ReplaceTool(JsonObject args) => AskUi("replace", args);

    private Task<JsonObject> EditOpenFileTool(JsonObject args) => AskUi("edit_open_file", args);

    private Task<JsonObject> FindFilesTool(JsonObject args) => AskUi("find_files", args);

    private Task<JsonObject> CompareTool(JsonObject args) => AskUi("compare", args);

    private Task<JsonObject> DeleteTool(JsonObject args) => AskUi("delete", args);

    private Task<JsonObject> CopyTool(JsonObject args) => AskUi("copy", args);

    private Task<JsonObject> MoveTool(JsonObject args) => AskUi("move", args);

    private Task<JsonObject> OpenInPanelTool(JsonObject args) => AskUi("open_in_panel", args);

    private static int OpenNetworkEnum(NETRESOURCE at, out nint handle)
    {
        // The structure is copied into unmanaged memory for the native call and freed in finally
        // once WNetOpenEnum returns; false means the fresh buffer holds no old structure to
        // release.
        int size = Marshal.SizeOf<NETRESOURCE>();
        nint buffer = Marshal.AllocHGlobal(size);
        try { Marshal.StructureToPtr(at, buffer, false); return WNetOpenEnum(RESOURCE_GLOBALNET, RESOURCETYPE_DISK, 0, buffer, out handle); }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private sealed class ZipLimitReached : Exception;
}
