using System.Buffers;
using System.Text;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using static lorneNix.MainWindow;

namespace lorneNix;

/// A format is a pair of functions between text and document models, together with the
/// extensions it handles and a kind description. Reading takes a source and returns a model;
/// writing takes a path and a model and returns a model. Search text and an optional blank
/// template belong to the same declaration.
internal sealed record Format(
	string Id,
	string[] Extensions,
	Func<string, string> Kind,
	Func<Source, JsonObject, JsonObject> Read,
	Func<string, JsonObject, JsonObject> Write,
	Func<string, string> SearchText,
	Func<string, byte[]>? Blank = null
);

/// A file as the interaction layer holds it: its `FileInfo`, the bytes read from it and the
/// text decoded from those bytes with its encoding facts. Bytes and text are read lazily,
/// when somebody first asks, and the decoded text is cached afterwards.
internal sealed class Source {

	public Source(FileInfo info) {
		Info = info;
		// Runs on the first read of Bytes.Value. Lazy<T> in its default mode caches the result, so
		// the file is read at most once per Source, and an exception thrown by the read is cached
		// too.
		Bytes = new(() => ReadShared(info.FullName));
		// Decodes the cached bytes, so asking for Text also reads the file if Bytes has not been
		// read yet.
		Text = new(() => Formats.Decode(Bytes.Value));
	}

	public FileInfo Info { get; }
	public Lazy<byte[]> Bytes { get; }
	public Lazy<(string Text, bool UTF8, int? Code)> Text { get; }
}

/// The registry of formats. ReadFile tries them in this order: the formats of an extension
/// first, then the ones that take any file, the last of which always answers.
internal static class Formats {
	public static IReadOnlyList<Format> All { get; } = new List<Format> {
		new("docx", [".docx", ".docm"], ext => ext == ".docm" ? "a macro-enabled Word document" : "a Word document",
			(source, result) => { var (text, shown) = Docx.ReadShown(source.Info.FullName); return Shown(result, "docx", text, shown); },
			(path, args) => Docx.Write(path, (string)args["text"], args["looks"] as JsonArray),
			Docx.Read, name => Docx.Blank(Extension(name) == ".docm")),
		new("xlsx", [".xlsx", ".xlsm"], ext => ext == ".xlsm" ? "a macro-enabled Excel workbook" : "an Excel workbook",
			(source, result) => Xlsx.Read(source.Info.FullName, ReadCap) is { } book ? Shown(result, "xlsx", book.Text, book.Formatting) : TooBig(result, "xlsx"),
			(path, args) => Xlsx.Write(path, (string)args["text"]),
			path => Xlsx.Read(path)?.Text, name => Xlsx.Blank(Extension(name) == ".xlsm")),
		new("csv", [".csv"], _ => "a CSV table", ReadCsv,
			(path, args) => Csv.Write(path, (string)args["text"], (bool?)args["bom"] ?? false, (int?)args["ansi"], (string)args["sep"]),
			SearchText),
		new("pdf", [".pdf"], _ => "a PDF document",
			(source, result) => Shown(result, "pdf", PdfText.Read(source.Info.FullName)),
			(path, _) => throw new NotSupportedException(Path.GetFileName(path) + " is a PDF, which is only read here."),
			PdfText.Read),
		new("elf", [], _ => "an ELF file",
			(source, result) => ReadElf(source.Info, result),
			(path, args) => WriteElf(path, args["segments"]?.AsArray() ?? []), null),
		new("text", [], _ => "a text file", ReadText,
			(path, args) => {
				byte[] bytes = Encoded(Path.GetFileName(path), (string)args["text"], (bool?)args["bom"] ?? false, (int?)args["ansi"]);
				File.WriteAllBytes(path, bytes);
				return new JsonObject { ["path"] = path, ["size"] = bytes.Length };
			},
			SearchText),
		new("bytes", [], _ => "a file",
			(source, result) => source.Info.Length > ReadCap ? TooBig(result, "bytes")
				: Shown(result, "bytes", null, data: Convert.ToBase64String(source.Bytes.Value)),
			(path, args) => WriteBytes(path, (string)args["data"]), null),
	};

	/// <summary>The format of a name or path by its extension; any other file is text.</summary>
	public static Format ByName(string name) => All.FirstOrDefault(f => f.Extensions.Contains(Extension(name))) ?? Of("text");

	public static Format Of(string id) => All.FirstOrDefault(f => f.Id == id) ?? All.First(f => f.Id == "text");

	/// <summary>
	/// Text from bytes, and how it was written: UTF-8 (a leading mark dropped), else the system's
	/// ANSI page, else nothing. Never throws.
	/// </summary>
	public static (string Text, bool UTF8, int? Code) Decode(byte[] bytes) {
		int skip = Bom(bytes) ? 3 : 0;
		try { return (StrictUtf8.GetString(bytes, skip, bytes.Length - skip), true, null); }
		catch (DecoderFallbackException) { }
		// GetACP is missing off Windows, and a page may be unknown or refuse a byte: no text then.
		try { int page = (int)GetACP(); return (AnsiPage(page).GetString(bytes, skip, bytes.Length - skip), false, page); }
		catch (Exception) { return ("", false, null); }
	}

	static string Extension(string name) => Path.GetExtension(name).ToLowerInvariant();

	static bool Bom(byte[] bytes) => bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble);

	/// <summary>The decoded text of bytes that are text: none holds a NUL byte, and some page decoded it.</summary>
	static string? TextIn(byte[] bytes, (string Text, bool UTF8, int? Code) decoded) =>
		Array.IndexOf(bytes, (byte)0) >= 0 || !decoded.UTF8 && decoded.Code == null ? null : decoded.Text;

	static string? SearchText(string path) { byte[] bytes = ReadShared(path); return TextIn(bytes, Decode(bytes)); }

	static JsonObject? ReadText(Source source, JsonObject result) {
		if (source.Info.Length > ReadCap) return TooBig(result, "text");
		if (TextIn(source.Bytes.Value, source.Text.Value) is not { } text) return null;
		return WrittenAs(Shown(result, "text", text), source);
	}

	static JsonObject? ReadCsv(Source source, JsonObject result) {
		if (source.Info.Length > ReadCap) return TooBig(result, "csv");
		if (TextIn(source.Bytes.Value, source.Text.Value) is not { } text) return null;
		var (shown, formatting, sep) = Csv.Read(text, source.Info.Name);
		result["sep"] = sep?.ToString();
		return WrittenAs(Shown(result, "csv", shown, formatting), source);
	}

	/// <summary>The facts a save needs to write the text back as it was: the UTF-8 mark, or the ANSI page.</summary>
	static JsonObject WrittenAs(JsonObject result, Source source) {
		result["bom"] = Bom(source.Bytes.Value);
		result["ansi"] = source.Text.Value.Code;
		return result;
	}

	static JsonObject Shown(JsonObject result, string format, string? text, JsonNode? formatting = null, string? data = null) {
		result["kind"] = "text";
		result["format"] = format;
		if (text != null) result["text"] = text;
		if (formatting != null) result["formatting"] = formatting;
		if (data != null) result["data"] = data;
		return result;
	}

	static JsonObject TooBig(JsonObject result, string format) {
		result["kind"] = "too-big";
		result["format"] = format;
		return result;
	}
}
